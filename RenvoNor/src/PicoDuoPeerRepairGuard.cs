/*
 * Holds the pinned values and checks behind the repair: live status proof, UF2 firmware, raw
 * readbacks, board identity, tool arguments and the tool's file inventory. Readbacks and the image
 * rebuilt from the UF2 share one layout check: a hashed 24,576-byte protected prefix, two
 * 4096-byte journal slots at 0x6000 and 0x7000, and a 401,408-byte application from offset 32,768.
 * Readbacks may carry either prefix and must hold the older Library B application, while the
 * firmware must rebuild the target prefix and application.
 */
namespace RenvoNor;

/// <summary>Policy and validation for the narrow Library B repair.</summary>
internal static class PicoDuoPeerRepairGuard
{
	/// <summary>
	/// Lowercase hex SHA-256 digests, matching Digest output, plus the version both boards report
	/// and the firmware journal must carry.
	/// </summary>
	internal const string Version = "1.6.65", RequiredA = "f9d5a54ceb1bf3e718711e64c365b5d92f22da2dbc0b1264eab000a684219b2b", LegacyB = "08e7499d9d5ac8db56ed01433e7634c9f542da0b42be19ad18470f788d3cad58", TargetB = "12adb20db3ebb27bf5e7c4e132b65c4495a6ed77ce1133cdc6832a9c3eb26b8f", TargetUf2 = "94e7820a504ffebb4935f236d8b134d47b9f681ce636b617b5aea2bc63cd72df", TargetPrefix = "a93d2ca7a842f15c3cef007c5fea51d768ac946d17297ed0a06dddb8fac40742", OriginalPrefix = "a4df87bba867c2bd0e298c46d0e8bb5d3de86de13a9ce59d867d6d9c4cf4634f";
	/// <summary>
	/// ReadbackBytes = ApplicationOffset + ApplicationBytes (32,768 + 401,408 = 434,176);
	/// FirmwareBytes is 1696 blocks of 512 bytes whose 256-byte payloads fill exactly
	/// ReadbackBytes.
	/// </summary>
	internal const int ReadbackBytes = 434_176, ApplicationOffset = 32_768, ApplicationBytes = 401_408, FirmwareBytes = 868_352;
	internal static string Digest(ReadOnlySpan<byte> bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
	private static void Require(bool condition, string message) { if (!condition) throw new IOException(message); }
	private static uint Word(ReadOnlySpan<byte> bytes, int at) => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(at, 4));
	/// <summary>
	/// Bitwise reflected CRC-32 (polynomial 0xEDB88320, all-ones start, final inversion); with
	/// journal set, bytes 52–55 count as zero so a record's CRC can cover all 4096 bytes, including
	/// the slot that stores it.
	/// </summary>
	internal static uint Crc32(ReadOnlySpan<byte> bytes, bool journal = false)
	{
		uint crc = uint.MaxValue;
		for (int i = 0; i < bytes.Length; i++)
		{
			int b = journal && i >= 52 && i < 56 ? 0 : bytes[i];
			crc ^= (uint)b;
			for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) != 0 ? 0xedb88320u : 0u);
		}
		return ~crc;
	}
	internal static PicoDuoPeerRepairNormalProof ValidateNormal(FirmwareReport? report)
	{
		Require(report != null && report.Live && report.HasFirmwareIdentity && report.Get("Schema") == "1" && report.Get("Platform") == "a8duo",
			"Read the connected Duo's live firmware status before repairing Library B.");
		Require(report!.Get("FirmwareVersion") == Version && report.Get("PeerVersion") == Version && report.Get("FirmwareBuild") == RequiredA && report.Get("PeerBuild") == LegacyB && report.Get("BootloaderAbi") == "1",
			"This repair requires the checked A65 firmware and the known older Library B application.");
		// PeerStateNumber may be empty, 0 or 6.
		Require(report.Get("RecoveryState") == "ready" && report.Get("PeerState") == "ready" && (report.Get("PeerStateNumber") == "" || report.Get("PeerStateNumber") == "0" || report.Get("PeerStateNumber") == "6"), "Both Duo boards must be ready before Library B repair.");
		string deviceId = report.Get("DeviceId");
		// Exactly 16 hex digits, not all zero; \A and \z also reject a trailing newline.
		Require(System.Text.RegularExpressions.Regex.IsMatch(deviceId, @"\A[0-9a-fA-F]{16}\z") && deviceId.Any(c => c != '0'), "The connected Duo identity could not be verified.");
		return new PicoDuoPeerRepairNormalProof(deviceId, RequiredA, LegacyB, Version);
	}
	/// <summary>
	/// RepairAsync receives only this object, so its fields are rechecked against the pinned builds
	/// and the DeviceId rule.
	/// </summary>
	internal static void ValidateProof(PicoDuoPeerRepairNormalProof? proof)
	{
		Require(proof != null && proof.FirmwareBuild == RequiredA && proof.PeerBuild == LegacyB && proof.Version == Version && System.Text.RegularExpressions.Regex.IsMatch(proof.DeviceId ?? "", @"\A[0-9a-fA-F]{16}\z") && proof.DeviceId!.Any(c => c != '0'), "A checked live Duo status is required before Library B repair.");
	}
	/// <summary>
	/// A slot is skipped unless its header words, nonzero sequence at 8 and CRC at 52 check out; a
	/// valid slot whose word 12 is not 2 aborts. The higher sequence wins; two valid slots both at
	/// sequence 5 must be byte-identical. No valid slot throws.
	/// </summary>
	private static int LatestJournal(ReadOnlySpan<byte> image)
	{
		int selected = -1;
		uint sequence = 0;
		foreach (int at in new[] { 0x6000, 0x7000 })
		{
			var record = image.Slice(at, 4096);
			if (Word(record, 0) != 0x314a5544u || Word(record, 4) != 1 || Word(record, 8) == 0 || Crc32(record, true) != Word(record, 52)) continue;
			Require(Word(record, 12) == 2, "The selected BOOTSEL board contains an A or foreign update journal. Nothing was sent.");
			if (selected < 0 || Word(record, 8) > sequence) { selected = at; sequence = Word(record, 8); }
			else if (Word(record, 8) == sequence) Require(image.Slice(selected, 4096).SequenceEqual(record), "The board's update journals disagree. Nothing was sent.");
		}
		Require(selected >= 0, "Library B could not be confirmed from a valid update journal. Nothing was sent.");
		return selected;
	}
	private static void ValidateImage(ReadOnlySpan<byte> image, string application, uint crc, bool legacy)
	{
		Require(image.Length == ReadbackBytes, "The board readback has an unexpected length. Nothing was sent.");
		string protectedDigest = Digest(image.Slice(0, 24_576));
		Require(protectedDigest == TargetPrefix || (legacy && protectedDigest == OriginalPrefix), "The selected board's protected firmware is not a supported Library B profile. Nothing was sent.");
		var app = image.Slice(ApplicationOffset);
		Require(app.Length == ApplicationBytes && Digest(app) == application && Crc32(app) == crc, "The selected BOOTSEL board is not the checked Library B application. Nothing was sent.");
		var journal = image.Slice(LatestJournal(image), 4096);
		uint recoveryState = Word(journal, 16);
		// State 0 or 6 with matching size and CRC; state 6 also needs word 20 nonzero and a second
		// matching size/CRC pair.
		Require((recoveryState == 0 || recoveryState == 6) && Word(journal, 24) == ApplicationBytes && Word(journal, 28) == crc, "Library B has pending or inconsistent recovery state. Nothing was sent.");
		if (recoveryState == 6) Require(Word(journal, 20) != 0 && Word(journal, 32) == ApplicationBytes && Word(journal, 36) == crc, "Library B's committed journal is inconsistent. Nothing was sent.");
		// Stack value must be 8-byte aligned in 0x20000000–0x20042000, and the entry value odd and
		// within 0x10008000–0x1006a000, the application's part of the read range (0x10000000 +
		// 32,768 up to its end).
		uint stackTop = Word(app, 0x100), initialPc = Word(app, 0x104);
		Require(stackTop >= 0x20000000 && stackTop <= 0x20042000 && (stackTop & 7) == 0 && (initialPc & 1) == 1 &&
			initialPc >= 0x10008000 && initialPc < 0x1006a000, "Library B's application vectors are invalid. Nothing was sent.");
	}
	internal static void ValidateReadback(byte[] bytes)
	{
		Require(bytes != null, "Library B readback is missing. Nothing was sent.");
		ValidateImage(bytes!, LegacyB, 0x7c4a8933, true);
	}
	internal static byte[] ValidateFirmware(byte[]? bytes)
	{
		// The whole-file hash is checked before parsing, then the flash image is rebuilt and must
		// carry the target prefix only.
		Require(bytes != null && bytes.Length == FirmwareBytes && Digest(bytes) == TargetUf2, "The exact preserving B65 firmware is missing or changed. Nothing was sent.");
		byte[] image = new byte[ReadbackBytes];
		int blocks = bytes!.Length / 512;
		for (int i = 0; i < blocks; i++)
		{
			var block = bytes.AsSpan(i * 512, 512);
			// Each block needs the fixed header and trailer words, a 256-byte payload, its own
			// index and the total count, and a contiguous address, e.g. block 2 → 0x10000200;
			// comparing in long keeps the uint word and computed address exact.
			Require(Word(block, 0) == 0x0a324655 && Word(block, 4) == 0x9e5d5157 && Word(block, 508) == 0x0ab16f30 && Word(block, 8) == 8192 && Word(block, 16) == 256 && Word(block, 20) == i && Word(block, 24) == blocks && Word(block, 28) == 0xe48bff56 && Word(block, 12) == 0x10000000L + i * 256L, "The preserving B65 UF2 has an invalid block or address. Nothing was sent.");
			block.Slice(32, 256).CopyTo(image.AsSpan(i * 256));
		}
		ValidateImage(image, TargetB, 0x4ec8cba4, false);
		int journal = LatestJournal(image);
		// The 32-byte ASCII field at journal offset 56 is NUL-padded; only trailing NULs are
		// trimmed before comparing.
		Require(System.Text.Encoding.ASCII.GetString(image, journal + 56, 32).TrimEnd('\0') == Version, "The preserving Library B image has a different version. Nothing was sent.");
		// A copy is returned, so later changes to the caller's array do not change what is sent.
		return (byte[])bytes.Clone();
	}
	internal static PicoBootselVolume BindSole(IPicoBootselHost host, PicoBootselVolume? selected)
	{
		// Identity is RP2040: plus 8–64 uppercase letters or digits, not all zero (Substring(7)
		// skips the prefix).
		Require(host != null && selected != null && selected.BoardId == "RPI-RP2" && !string.IsNullOrEmpty(selected.Root) && System.Text.RegularExpressions.Regex.IsMatch(selected.Identity ?? "", @"\ARP2040:[A-Z0-9]{8,64}\z") && selected.Identity!.Substring(7).Any(c => c != '0'), "Choose the confirmed U2 / Library B BOOTSEL board.");
		// The host must list exactly this one volume, and inspecting its root must return the same
		// three fields; the returned copy is what later calls rebind against.
		var now = host!.List(); Require(now != null && now.Count == 1 && Same(selected!, now[0]), "Connect only the selected U2 BOOTSEL board. Nothing was sent.");
		var inspected = host.Inspect(selected!.Root!); Require(Same(selected, inspected), "The selected BOOTSEL board changed. Nothing was sent.");
		return new PicoBootselVolume { Root = selected.Root, Identity = selected.Identity, BoardId = selected.BoardId };
	}
	private static bool Same(PicoBootselVolume a, PicoBootselVolume? b) => b != null && a.Root == b.Root && a.Identity == b.Identity && a.BoardId == b.BoardId;
	internal static IReadOnlyList<string> ReadArguments(string? output)
	{
		// The output must be absolute, free of control characters, not yet existing and without
		// linked components.
		Require(Path.IsPathFullyQualified(output ?? "") && !output!.Any(char.IsControl) && !File.Exists(output) && !Directory.Exists(output), "A fresh absolute readback output path is required.");
		RejectLinks(output!);
		// The saved range 0x10000000–0x1006a000 spans 0x6a000 = 434,176 bytes, matching
		// ReadbackBytes.
		return Array.AsReadOnly(new[]{"save","-r","0x10000000","0x1006a000",output!,"-t","bin","--vid","0x2e8a","--pid","0x0003"});
	}
	internal static void RejectLinks(string name)
	{
		// Also check the leaf itself.  A final symbolic link would otherwise be opened or overwritten by a process path without appearing to its parent.
		for (string? p = Path.GetFullPath(name); p != null; p = Path.GetDirectoryName(p))
		{
			// Components that do not exist yet are skipped, so a fresh path passes when its
			// existing ancestors are not links.
			if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked paths cannot be used for the checked repair tool or readback.");
		}
	}
	/// <summary>
	/// Returns open streams over every inventory file, which the caller must dispose. Paths must be
	/// absolute, unique (case-insensitive on Windows) and in the executable's folder, and must
	/// include the executable.
	/// </summary>
	internal static List<FileStream> LockTool(PicoDuoPeerCheckedTool? tool)
	{
		var locks = new List<FileStream>();
		try
		{
			Require(tool != null && Path.IsPathFullyQualified(tool.Executable ?? "") && tool.Files != null && tool.Files.Count > 0, "The checked read-only repair tool is unavailable.");
			string executable = Path.GetFullPath(tool!.Executable!), executableDirectory = Path.GetDirectoryName(executable)!;
			var paths = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
			bool foundExecutable = false;
			foreach (var file in tool.Files!)
			{
				Require(file != null && Path.IsPathFullyQualified(file.Path ?? "") && file.Bytes > 0 && System.Text.RegularExpressions.Regex.IsMatch(file.Sha256 ?? "", @"\A[a-f0-9]{64}\z"), "The checked repair tool inventory is invalid.");
				string path = Path.GetFullPath(file!.Path!);
				Require(Path.GetDirectoryName(path) == executableDirectory && paths.Add(path), "The checked repair tool has an unexpected or duplicate member.");
				RejectLinks(path);
				var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
				locks.Add(stream);
				// Length and hash are read through the same handle that stays open.
				Require(stream.Length == file.Bytes && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant() == file.Sha256, "The repair tool or its library changed. Nothing was sent.");
				foundExecutable |= path == executable;
			}
			Require(foundExecutable, "The executable is not in the checked repair tool inventory.");
			return locks;
		}
		catch
		{
			// On any failure the streams opened so far are closed before rethrowing.
			foreach (var stream in locks) stream.Dispose();
			throw;
		}
	}
}
