namespace RenvoNor;

/// <summary>One file of the checked repair tool inventory.</summary>
internal sealed class PicoDuoPeerToolFile
{
	internal string? Path { get; init; }
	internal long Bytes { get; init; }
	internal string? Sha256 { get; init; }
}

/// <summary>The exact read-only tool being executed and its inventory.</summary>
internal sealed class PicoDuoPeerCheckedTool
{
	/// <summary>
	/// Must be fully qualified and listed among Files, or LockTool refuses to run it.
	/// </summary>
	internal string? Executable { get; init; }
	internal IReadOnlyList<PicoDuoPeerToolFile>? Files { get; init; }
}

/// <summary>Live normal-mode identity.</summary>
internal sealed class PicoDuoPeerRepairNormalProof
{
	/// <summary>
	/// Holds a 16-digit hex identity that is not all zeros, as checked by ValidateNormal and
	/// ValidateProof.
	/// </summary>
	internal string DeviceId { get; }
	internal string FirmwareBuild { get; }
	internal string PeerBuild { get; }
	internal string Version { get; }
	internal PicoDuoPeerRepairNormalProof(string deviceId, string firmware, string peer, string version)
	{
		DeviceId = deviceId;
		FirmwareBuild = firmware;
		PeerBuild = peer;
		Version = version;
	}
}

/// <summary>A checked U2 board and the bounded UF2 submission it accepted.</summary>
internal sealed class PicoDuoPeerRepairSubmission
{
	/// <summary>
	/// These three flags are fixed rather than measured; a submission object only exists once the
	/// copy path has returned.
	/// </summary>
	internal bool Uf2Submitted => true;
	internal bool BootselDisappearanceObserved => true;
	/// <summary>No live firmware commit is observed, so it is never claimed.</summary>
	internal bool FirmwareVerified => false;
	internal string? BootselIdentity { get; init; }
	internal string? ReadbackSha256 { get; init; }
	/// <summary>
	/// Fixed to the same value as PicoDuoPeerRepairGuard.TargetUf2, so a submission always names
	/// the only UF2 the guard accepts.
	/// </summary>
	internal string FirmwareSha256 => "94e7820a504ffebb4935f236d8b134d47b9f681ce636b617b5aea2bc63cd72df";
}

/// <summary>The pinned repair firmware file.</summary>
internal sealed class PicoDuoPeerRepairFirmware
{
	public string? Path { get; set; }
	public long Bytes { get; set; }
	public string? Sha256 { get; set; }
	public string? ProtectedCodeSha256 { get; set; }
}

/// <summary>One pinned member of the repair tool archive.</summary>
internal sealed class PicoDuoPeerRepairToolMember
{
	public string? Path { get; set; }
	public long Bytes { get; set; }
	public string? Sha256 { get; set; }
}

/// <summary>The pinned download and member inventory of the read-only repair tool.</summary>
internal sealed class PicoDuoPeerRepairToolRecipe
{
	public string? Runtime { get; set; }
	public string? Url { get; set; }
	public long ZipBytes { get; set; }
	public string? ZipSha256 { get; set; }
	public List<PicoDuoPeerRepairToolMember>? Members { get; set; }
	public string? Executable { get; set; }
	public string? LicenseUrl { get; set; }
	public string? SourceUrl { get; set; }
}
