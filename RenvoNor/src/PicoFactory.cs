/*
 * Runs a BOOTSEL factory install as a step-by-step session, and checks that session, the transfer,
 * the manifest loading and the A5200 write path through self-contained scenarios.
 * PicoFactorySession takes each board of a recipe through consent, erase, the erased board's
 * return, the firmware copy and the disconnect, and throws InvalidOperationException for a call
 * made in the wrong step or for a different board. PicoFactoryInstallChecks.Run drives that
 * session and the transfer and manifest code with fake hosts, in-memory streams and a temporary
 * package folder. It counts every check and throws InvalidDataException at the first one that
 * fails. The fake hosts block or fail on cue, so the checks decide when a write finishes and when
 * a presence query answers.
 */
namespace RenvoNor;

/// <summary>
/// A state machine for one recipe. Each public step checks Step first and throws before changing
/// anything, so a rejected call leaves the session as it was.
/// </summary>
internal sealed class PicoFactorySession {
	internal readonly PicoFactoryRecipe Recipe;
	/// <summary>
	/// Never set before the first BeginErase, so the session starts in the enum's default value;
	/// the checks expect that value to be ChooseBoard.
	/// </summary>
	internal PicoFactoryStep Step { get; private set; }
	internal int BoardIndex { get; private set; }
	/// <summary>
	/// After the last board, FirmwareDisconnected sets Complete without advancing BoardIndex, so
	/// Board still returns the last board.
	/// </summary>
	internal PicoFactoryBoard Board => Recipe.Boards[BoardIndex];
	/// <summary>
	/// Set by BeginErase and cleared to null when moving to the next board. RequireCurrentBoard
	/// compares against it with ordinal, case-sensitive ==.
	/// </summary>
	internal string CurrentIdentity { get; private set; }
	/// <summary>
	/// Unlike the == comparison with CurrentIdentity, this set ignores case, so two identities that
	/// differ only in case count as one board here.
	/// </summary>
	internal readonly System.Collections.Generic.HashSet<string> CompletedBoards =
		new(System.StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// True only for the exact device string "a8duo". Identities then come from PhysicalIdentity,
	/// which is how the checks tell two Duo boards apart.
	/// </summary>
	internal bool RequiresPhysicalIdentity => Recipe.Device == "a8duo";
	/// <summary>
	/// Becomes true only when the erase return went through the timeout recovery path, so callers
	/// can tell how completion was confirmed.
	/// </summary>
	internal bool ManualEraseConfirmation { get; private set; }
	/// <summary>
	/// Guards the erase return: neither a timeout nor a return is accepted until the eraser's drive
	/// has been seen to disappear.
	/// </summary>
	private bool eraseDisconnected;
	internal PicoFactorySession(PicoFactoryRecipe recipe) { Recipe = recipe; }
	/// <summary>
	/// Rejects a null volume or a blank Identity even on Duo, where Identity itself is not used.
	/// PicoFactoryFlashIdentity.Require supplies the Duo identity.
	/// </summary>
	internal string BoardIdentity(PicoBootselVolume volume) {
		if (volume == null || string.IsNullOrWhiteSpace(volume.Identity))
			throw new System.InvalidOperationException("Select the intended BOOTSEL board first."); if (!RequiresPhysicalIdentity) return volume.Identity; return PicoFactoryFlashIdentity.Require(volume.PhysicalIdentity); }
	/// <summary>
	/// Goes through BoardIdentity, so the same identity rule and null checks apply. A remounted
	/// drive with the same identities but a different Root still matches.
	/// </summary>
	internal void RequireCurrentBoard(PicoBootselVolume volume) {
		if (BoardIdentity(volume) != CurrentIdentity)
			throw new System.InvalidOperationException("The board changed. Select the same erased board; nothing further was sent."); }
	/// <summary>
	/// Accepted only in ChooseBoard, with consent and a named volume. Everything is checked before
	/// CurrentIdentity or Step changes.
	/// </summary>
	internal void BeginErase(PicoBootselVolume volume, bool consent) {
		if (Step != PicoFactoryStep.ChooseBoard || !consent || volume == null ||
			string.IsNullOrWhiteSpace(volume.Identity))
			throw new System.InvalidOperationException("Confirm the erase warning and select the correct BOOTSEL board first.");
		// A board already installed in this session is refused. For example, after A finishes,
		// trying to erase A again as the Duo B board fails here.
		string identity = BoardIdentity(volume); if (CompletedBoards.Contains(identity)) throw new System.InvalidOperationException(
				RequiresPhysicalIdentity
				? "This flash identity was already installed. Connect the other Duo board. If both boards report the same identity, stop and use manual support."
				: "This board is already installed. Connect the other Duo board.");
		// Clears the flags left by a previous board, so a disconnect or manual confirmation from
		// the first board cannot carry over to the second.
		CurrentIdentity = identity; eraseDisconnected = false; ManualEraseConfirmation = false;
		Step = PicoFactoryStep.Erasing;
	}
	internal void EraserDisconnected() {
		// Throws in AwaitingEraseReturn as well, so it must be called while still in Erasing.
		if (Step != PicoFactoryStep.Erasing) throw new System.InvalidOperationException("The eraser has not started."); eraseDisconnected = true; }
	/// <summary>
	/// RequireEraseReturn(false) lets this through only from Erasing after a disconnect; a second
	/// timeout in AwaitingEraseReturn throws.
	/// </summary>
	internal void EraseReturnTimedOut() {
		RequireEraseReturn(false);
		Step = PicoFactoryStep.AwaitingEraseReturn;
	}
	/// <summary>
	/// Both erase-return paths share this guard. In AwaitingEraseReturn the caller must pass
	/// confirmed = true, so a plain replug of the board is not taken as proof that the erase
	/// completed.
	/// </summary>
	internal void RequireEraseReturn(bool confirmed) {
		if ((Step is not PicoFactoryStep.Erasing and not PicoFactoryStep.AwaitingEraseReturn) || !eraseDisconnected)
			throw new System.InvalidOperationException("Wait for the same board to return after erasing. Keep USB connected.");
		if (Step == PicoFactoryStep.AwaitingEraseReturn && !confirmed)
			throw new System.InvalidOperationException("Confirm that the eraser reported completion before continuing.");
	}
	/// <summary>
	/// The step check runs before the identity check, so a return before the disconnect fails on
	/// the step even when the board is the right one.
	/// </summary>
	internal void EraserReturned(PicoBootselVolume volume, bool confirmed = false) {
		RequireEraseReturn(confirmed);
		RequireCurrentBoard(volume);
		// Recorded before Step is overwritten, because the step is the only trace of which path
		// was taken.
		ManualEraseConfirmation = Step == PicoFactoryStep.AwaitingEraseReturn;
		Step = PicoFactoryStep.ChooseErasedBoard;
	}
	internal void BeginFirmware(PicoBootselVolume volume) {
		// Needs the erase-return step and the same board again; a drive remounted at another root
		// passes.
		if (Step != PicoFactoryStep.ChooseErasedBoard) throw new System.InvalidOperationException("Select the same erased board's RPI-RP2 drive again."); RequireCurrentBoard(volume); Step = PicoFactoryStep.Installing; }
	/// <summary>
	/// Marks the current board as complete. With two boards, finishing index 0 leads to index 1 and
	/// back to ChooseBoard; finishing index 1 leads to Complete.
	/// </summary>
	internal void FirmwareDisconnected() {
		if (Step != PicoFactoryStep.Installing) throw new System.InvalidOperationException("The firmware has not been sent.");
		CompletedBoards.Add(CurrentIdentity);
		if (BoardIndex + 1 == Recipe.Boards.Count) Step = PicoFactoryStep.Complete;
		else { BoardIndex++; CurrentIdentity = null; Step = PicoFactoryStep.ChooseBoard; }
	}
}

/// <summary>
/// Self-checks for the factory install; Run returns the number of checks that ran.
/// </summary>
internal static class PicoFactoryInstallChecks {
	/// <summary>
	/// Each scenario depends on the one before it: the session walk runs as a single sequence, and
	/// the A5200 checks reuse the error produced by an earlier case.
	/// </summary>
	internal static int Run() {
		int checks = 0;
		// a and movedA share every identity and differ only in Root, standing for one board
		// remounted. b differs in both Identity and PhysicalIdentity.
		PicoBootselVolume a = new() {
			Root = "first", Identity = "RP2040:0123456789ABCDEF",
			BoardId = "RPI-RP2", PhysicalIdentity = "50436360607d561c"
		};
		PicoBootselVolume movedA = new() {
			Root = "remounted", Identity = a.Identity,
			BoardId = a.BoardId, PhysicalIdentity = a.PhysicalIdentity
		};
		PicoBootselVolume b = new() {
			Root = "other", Identity = "RP2040:FEDCBA9876543210",
			BoardId = a.BoardId, PhysicalIdentity = "1023456789abcdef"
		};
		PicoFactoryRecipe duo = new() {
			Device = "a8duo",
			Boards = [new PicoFactoryBoard { Role = "DuoA" }, new PicoFactoryBoard { Role = "DuoB" }]
		};
		var session = new PicoFactorySession(duo);
		reject(() => session.BeginErase(a, false), "An erase was admitted without consent.");
		check(session.Step == PicoFactoryStep.ChooseBoard, "Declining must leave the board untouched.");
		reject(() => session.BeginFirmware(a), "Firmware was admitted before erase.");
		session.BeginErase(a, true);
		reject(() => session.EraserReturned(a), "A still-mounted drive was mistaken for a completed erase.");
		session.EraserDisconnected();
		// After the disconnect, only the identity check can fail here, because b's
		// PhysicalIdentity differs from a's.
		reject(() => session.EraserReturned(b), "Another board completed this board's erase.");
		session.EraserReturned(movedA);
		check(!session.ManualEraseConfirmation, "The normal BOOTSEL return was logged as a manual confirmation.");
		reject(() => session.BeginFirmware(b), "The firmware could be sent to a different board after erasing.");
		session.BeginFirmware(movedA); session.FirmwareDisconnected();
		check(session.BoardIndex == 1 && session.Step == PicoFactoryStep.ChooseBoard &&
			session.CompletedBoards.Count == 1, "A Duo must not finish after only A is installed.");
		reject(() => session.BeginErase(movedA, true), "Duo B could erase the already-installed A board.");
		session.BeginErase(b, true);
		// b has not disconnected yet, so the timeout is refused while still in Erasing.
		reject(() => session.EraseReturnTimedOut(), "A failed eraser transfer entered return recovery.");
		session.EraserDisconnected(); session.EraseReturnTimedOut();
		check(session.Step == PicoFactoryStep.AwaitingEraseReturn,
			"A BOOTSEL return timeout must keep this board's setup open.");
		// In recovery, b is the right board but is not confirmed; movedA on the next line is
		// confirmed but is the wrong board. Both must fail.
		reject(() => session.EraserReturned(b), "A manual BOOTSEL replug was mistaken for erase confirmation.");
		reject(() => session.EraserReturned(movedA, true), "Manual confirmation accepted the other Pico.");
		reject(() => session.BeginErase(b, true), "Return recovery started a second erase.");
		reject(() => session.BeginFirmware(b), "Return recovery admitted firmware before confirmation.");
		session.EraserReturned(b, true);
		check(session.ManualEraseConfirmation, "The recovery path must record how completion was confirmed.");
		session.BeginFirmware(b); session.FirmwareDisconnected();
		check(session.Step == PicoFactoryStep.Complete && session.CompletedBoards.Count == 2,
			"Both distinct Duo boards must complete.");
		reject(() => session.BeginErase(a, true), "Completed setup admitted another erase.");
		FirmwareOption firstInstall = new() {
			Target = "a8pico", DesktopArchitecture = "pico-arm",
			FirmwareVersion = "1.6.38",
			FirmwareBuild = "b60c6137619714ab04661bca95c84d47dfec2483e1f9e4487ef08d594f582a99",
			Files = [new BundleFile {
				Destination = "Firmware/A8PicoCart-MPE.uf2", Bytes = 535552,
				Sha256 = "3c3dbde36d9bd839ba08a67ef4e912c4bbdfa9a3b453d73f7c74e1b6ec2de0a8"
			}]
		};
		// With a fresh FirmwareReport, the call must refuse to return files for this a8pico
		// option.
		reject(() => AppController.FirmwareInstallFiles("a8pico", firstInstall,
				new FirmwareReport()), "An unconfirmed first installation could copy firmware to normal cartridge storage.");
		FirmwareOption pebSetup = new() {
			Target = "ti99", Files = [new BundleFile { Destination = "AGI-PICO/PICOPEB-INSTALL.uf2" },
				new BundleFile { Destination = "AGI-PICO/PICOPEB-UPDATE.MHU" }]
		};
		// Install files for the PicoPEB option must drop the BOOTSEL .uf2 handoff and keep the
		// .MHU update file.
		System.Collections.Generic.List<BundleFile> pebFiles =
			AppController.FirmwareInstallFiles(pebSetup.Target, pebSetup, new FirmwareReport());
		check(System.Linq.Enumerable.All(pebFiles, static file => !file.Destination.EndsWith(".uf2",
			System.StringComparison.OrdinalIgnoreCase)) && System.Linq.Enumerable.Any(pebFiles,
			static file => file.Destination.EndsWith(".MHU")),
			"PicoPEB normal SD preparation must retain its update file while excluding the BOOTSEL handoff.");
		// Present throws while Copy is still blocked. The transfer must stay incomplete until the
		// write is released, then fail instead of reporting success.
		using (PausedWriteHost host = new()) {
			var transfer = PicoFactoryTransfer.SendAsync(host, a,
				new byte[512], "MPE-INSTALL.uf2", null, false);
			// Waits for the presence query to start while Copy is blocked, which shows the query
			// runs alongside the write.
			check(host.QueryStarted.Wait(System.TimeSpan.FromSeconds(5)),
				"The presence-query failure case did not execute.");
			check(!transfer.IsCompleted,
				"A monitoring error unlocked setup during the UF2 write.");
			host.FinishWrite.Set();
			reject(() => transfer.GetAwaiter().GetResult(),
				"An unconfirmed BOOTSEL transition was reported as success.");
			check(host.WriteFinished,
				"The failed transfer returned before its write finished.");
		}
		var stalledHost = new StalledPresenceHost();
		var timeout = System.TimeSpan.FromSeconds(5);
		// The 100 ms argument bounds the presence query. Present here never returns until
		// ReleaseQuery is set.
		var stalledTransfer = PicoFactoryTransfer.SendAsync(stalledHost, a,
			new byte[512], "MPE-INSTALL.uf2",
			System.TimeSpan.FromMilliseconds(100), false);
		try {
			// The write is released only after the query has started, so the transfer ends while
			// Present is still blocked.
			stalledHost.QueryStarted.Task.WaitAsync(timeout)
				.GetAwaiter().GetResult();
			stalledHost.FinishWrite.TrySetResult();
			System.IO.IOException stalledFailure = null;
			try {
				stalledTransfer.WaitAsync(timeout).GetAwaiter().GetResult();
			} catch (System.IO.IOException error) {
				stalledFailure = error;
			}
			// The failure must be an IOException whose inner exception is TimeoutException; the
			// transfer itself is given 5 s.
			check(stalledFailure?.InnerException is
					System.TimeoutException,
				"A stuck presence query must report that BOOTSEL removal is unconfirmed.");
			check(stalledHost.WriteFinished,
				"A stuck presence query unlocked setup before its UF2 write finished.");
		} finally {
			// Releases both waits even after a failure, so the thread blocked in Present or Copy
			// can return.
			stalledHost.FinishWrite.TrySetResult();
			stalledHost.ReleaseQuery.TrySetResult();
		}
		checks += CheckA5200FactoryReboot(a);
		string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
			"mpe-pico-factory-check-" + System.Guid.NewGuid().ToString("N"));
		// The checks write installer assets under a BootselInstaller folder in a fresh temporary
		// root; the finally block deletes the whole tree.
		System.IO.Directory.CreateDirectory(System.IO.Path.Combine(root, "BootselInstaller"));
		try {
			checks += AtariPreparationChecks.Run(root);
			var option = new FirmwareOption {
				Id = "solo", Target = "a8pico",
				Title = "A8PicoCart shared MPE firmware 1.6.39",
				FirmwareVersion = "1.6.46", FirmwareBuild = new string('a', 64)
			};
			// The expected label ignores Title and uses the target and FirmwareVersion.
			check(option.ToString() == "A8PicoCart (Solo) — MPE firmware 1.6.46",
				"The option label must show the version of the selected factory firmware.");
			FirmwareOption duoOption = new() {
				Target = "a8duo", Title = "Old Duo title",
				FirmwareVersion = "1.6.67"
			};
			check(duoOption.ToString() == "PicoDuo (32 MB) — MPE firmware 1.6.67",
				"The Duo label must show the selected version and storage format.");
			var manifest = new PicoFactoryRecipe.Manifest {
				Format = "mpe-pico-factory-1", Devices = [new PicoFactoryRecipe {
					Device = option.Target, FirmwareId = option.Id, Version = option.FirmwareVersion,
					FirmwareBuild = option.FirmwareBuild,
					Eraser = Asset(root, "erase.uf2", 1),
					Boards = [new PicoFactoryBoard {
						Role = "Solo", Label = "Solo", Firmware = Asset(root, "factory.uf2", 2)
					}]
				}]
			};
			string manifestFile = System.IO.Path.Combine(root,
				"BootselInstaller", "manifest.json");
			// The manifest is serialized to disk, so Load reads it back the same way a real
			// package would be read.
			System.IO.File.WriteAllText(manifestFile, System.Text.Json.JsonSerializer.Serialize(manifest));
			check(System.Linq.Enumerable.Single(PicoFactoryRecipe.Load(root, option.Target,
				option).Boards).Role == "Solo", "A complete matching installer must load.");
			// The requested version 1.2.4 differs from the manifest's 1.6.46, so Load must throw.
			reject(() => PicoFactoryRecipe.Load(root, option.Target, new FirmwareOption {
				Id = option.Id, Target = option.Target, FirmwareVersion = "1.2.4",
				FirmwareBuild = option.FirmwareBuild
			}), "An older factory image was admitted for newer firmware.");
			// The file stays one byte long, so only the SHA-256 check can catch the change.
			System.IO.File.WriteAllBytes(System.IO.Path.Combine(root, "BootselInstaller", "factory.uf2"), [3]);
			reject(() => PicoFactoryRecipe.Load(root, option.Target, option), "A modified factory image was admitted.");
			// A relative path that climbs out of BootselInstaller must be refused, even though its
			// hash is not what is being tested.
			manifest.Devices[0].Eraser.Source = "BootselInstaller/../outside.uf2";
			System.IO.File.WriteAllText(manifestFile, System.Text.Json.JsonSerializer.Serialize(manifest));
			reject(() => PicoFactoryRecipe.Load(root, option.Target, option), "A factory file escaped its verified payload.");
		} finally {
			System.IO.Directory.Delete(root, true);
		}
		return checks + PicoFactoryUidChecks.Run();
		// Counts the check before testing it, so the count includes a check that fails.
		void check(bool ok, string message) {
			checks++;
			if (!ok) throw new System.IO.InvalidDataException(message);
		}
		// Only these three exception types count as a rejection. Any other exception, such as
		// NotSupportedException, passes through and ends Run.
		void reject(System.Action action, string message) {
			checks++;
			try { action(); }
			catch (System.Exception error) when (error is System.InvalidOperationException ||
				error is System.IO.IOException || error is System.IO.InvalidDataException) { return; }
			throw new System.IO.InvalidDataException(message);
		}
		// Writes a one-byte asset whose value is the given byte and returns a manifest entry with
		// a forward-slash relative source, a size of 1 and the file's real hash.
		PicoFactoryAsset Asset(string packageRoot, string name, byte value) {
			string file = System.IO.Path.Combine(packageRoot, "BootselInstaller", name);
			System.IO.File.WriteAllBytes(file, [value]);
			return new PicoFactoryAsset {
				Source = "BootselInstaller/" + name, Bytes = 1, Sha256 = FileIntegrity.Sha256(file)
			};
		}
	}
	private static int CheckA5200FactoryReboot(PicoBootselVolume volume) {
		int checks = 0;
		// 1024 bytes make two 512-byte blocks. The traces below treat the first block as the
		// prefix and the second as the final block.
		byte[] image = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat<byte>(0xA5, 1024));
		var fileInvalid = new System.IO.IOException("Synthetic Windows volume change",
			unchecked((int)0x800703EE));
		// The first write fails, so the error must come back as the same instance, not wrapped.
		using (var failedWrite = new FinalBlockStream(1, fileInvalid))
			check(writeFailure(failedWrite, static () => {}) == fileInvalid, "An early write error must stay a failed transfer.");
		// Writes never fail here; the prefix flush throws. Length 512 shows the prefix had been
		// written, and the error must stay unwrapped.
		using (var lostPrefix = new FinalBlockStream(0, fileInvalid))
			check(writeFailure(lostPrefix, () => {
				throw fileInvalid;
			}) == fileInvalid && lostPrefix.Length == 512,
				"A volume change while flushing the UF2 prefix must not qualify as a possible restart.");
		// The second write, the final block, fails. The error must be wrapped as unconfirmed, with
		// exactly one prefix flush before it and only 512 bytes stored.
		using (var rejectedFinal = new FinalBlockStream(2, fileInvalid)) {
			int prefixFlushes = 0;
			var error = writeFailure(rejectedFinal, () => prefixFlushes++);
			check(error is PicoBootselFinalWriteUnconfirmedException && error.InnerException == fileInvalid &&
				prefixFlushes == 1 && rejectedFinal.Length == 512,
				"The last UF2 block must have a separate write after the prefix flush.");
			// Both writes succeed and the second flush, the one after the final block, throws. All
			// 1024 bytes must be stored and the result must still be unconfirmed.
			using (var racedFlush = new FinalBlockStream(0, fileInvalid)) {
				int finalFlushes = 0;
				check(writeFailure(racedFlush, () => {
					if (++finalFlushes == 2) throw fileInvalid;
				}) is PicoBootselFinalWriteUnconfirmedException && System.Linq.Enumerable.SequenceEqual(racedFlush.ToArray(), image),
					"A final flush racing the reboot must preserve the exact UF2 bytes and remain unconfirmed.");
				// The same failure position with a different HResult must stay a plain failure;
				// only the HResult given to fileInvalid leads to the unconfirmed path.
				var unrelated = new System.IO.IOException("Synthetic unrelated error", unchecked((int)0x80070070));
				using (var rejected = new FinalBlockStream(2, unrelated))
					check(writeFailure(rejected, static () => {}) == unrelated,
						"Unrelated final-write errors must stay failures.");
				// error is the unconfirmed exception from the rejectedFinal case. With the board
				// gone and reboot allowed, the outcome must be VerifyRunningFirmware.
				check(send(error, false, true).GetAwaiter().GetResult() ==
					PicoFactoryTransferResult.VerifyRunningFirmware,
					"BOOTSEL removal after a final A5200 write error must lead only to normal-storage verification.");
				check(send(null, false, true).GetAwaiter().GetResult() == PicoFactoryTransferResult.Sent,
					"A clean A5200 write and disconnect must retain the ordinary sent outcome.");
				check(PicoFactoryWizard.CompletionInstructions("a5200pico").Contains(
						"select it in Power Engine and choose Review & Prepare") &&
					"Reconnect this cartridge without holding BOOTSEL. If TRITARI5200 appears, select it in Power Engine and choose Review & Prepare to verify the firmware. Check this before repeating first-time setup."
						.Contains("TRITARI5200"),
					"A5200 setup must direct the user to check the normal storage.");
				// The board is still present, reboot is not allowed, or the error is the plain
				// unwrapped one. Each of these must end in IOException.
				foreach (var rejectedTransfer in new[] { send(error, true, true), send(error, false, false), send(fileInvalid, false, true) }) {
					bool failed = false;
					try { rejectedTransfer.GetAwaiter().GetResult(); }
					catch (System.IO.IOException) { failed = true; }
					check(failed,
						"A still-present board, other setup flow, or early write error must not advance to verification.");
				}
			}
		}
		return checks;
		void check(bool ok, string message) {
			checks++;
			if (!ok) throw new System.IO.InvalidDataException(message);
		}
		// Returns the IOException thrown by the native writer. If the writer returns normally, the
		// simulation counts as failed.
		System.IO.IOException writeFailure(FinalBlockStream output, System.Action flush) {
			try { NativePicoBootselHost.WriteA5200FactoryFirmware(output, image, flush); }
			catch (System.IO.IOException error) { return error; }
			throw new System.IO.InvalidDataException("The simulated UF2 write unexpectedly succeeded.");
		}
		// Uses a 200 ms presence timeout. The reused volume only needs to identify the board; the
		// host never lists or inspects volumes.
		System.Threading.Tasks.Task<PicoFactoryTransferResult> send(System.Exception error, bool present, bool allowReboot)
		{
			return PicoFactoryTransfer.SendAsync(new InterruptedFinalWriteHost(error, present), volume,
				image, "MPE-INSTALL.uf2", System.TimeSpan.FromMilliseconds(200), allowReboot);
		}
	}

		/// <summary>
		/// Stores writes in memory but throws the given error on the Nth call that reaches this
		/// span overload; with 0 it never throws, because the counter is incremented before the
		/// comparison.
		/// </summary>
		private sealed class FinalBlockStream : System.IO.MemoryStream {
		private readonly int failingWrite;
		private readonly System.IO.IOException error;
		private int writes;
		public FinalBlockStream(int failingWrite, System.IO.IOException error) {
			this.failingWrite = failingWrite;
			this.error = error;
		}
		public override void Write(System.ReadOnlySpan<byte> buffer) {
			if (++writes == failingWrite) throw error;
			base.Write(buffer);
		}
	}
	/// <summary>
	/// A fake host whose Copy fails with a fixed error, or succeeds when the error is null, and
	/// whose Present always gives a fixed answer. List and Inspect throw, so any call to them ends
	/// the checks.
	/// </summary>
	private sealed class InterruptedFinalWriteHost : IPicoBootselHost {
		private readonly System.Exception error;
		private readonly bool present;
		public InterruptedFinalWriteHost(System.Exception error, bool present) {
			this.error = error; this.present = present;
		}
		public System.Collections.Generic.IReadOnlyList<PicoBootselVolume> List() => throw new System.NotSupportedException();
		public PicoBootselVolume Inspect(string root) => throw new System.NotSupportedException();
		public bool Present(PicoBootselVolume volume) => present;
		public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) {
			if (error != null) throw error;
		}
	}
	/// <summary>
	/// ManualResetEventSlim gates let the test hold Copy open while Present fails.
	/// </summary>
	private sealed class PausedWriteHost : IPicoBootselHost, System.IDisposable {
		internal readonly System.Threading.ManualResetEventSlim FinishWrite = new(false);
		internal readonly System.Threading.ManualResetEventSlim QueryStarted = new(false);
		internal bool WriteFinished;
		public System.Collections.Generic.IReadOnlyList<PicoBootselVolume> List() =>
			throw new System.NotSupportedException();
		public PicoBootselVolume Inspect(string root) =>
			throw new System.NotSupportedException();
		public bool Present(PicoBootselVolume volume) {
			QueryStarted.Set();
			throw new System.IO.IOException("Synthetic native query failure");
		}
		public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) {
			FinishWrite.Wait();
			WriteFinished = true;
		}
		/// <summary>
		/// Sets FinishWrite before disposing, so a Copy still waiting is released first.
		/// </summary>
		public void Dispose() {
			FinishWrite.Set();
			FinishWrite.Dispose();
			QueryStarted.Dispose();
		}
	}
	/// <summary>
	/// Present blocks synchronously until ReleaseQuery is set, to simulate a stuck native query;
	/// Copy blocks until FinishWrite.
	/// </summary>
	private sealed class StalledPresenceHost : IPicoBootselHost {
		/// <summary>
		/// RunContinuationsAsynchronously keeps the code awaiting these tasks from running inline
		/// on the thread that sets them.
		/// </summary>
		internal readonly System.Threading.Tasks.TaskCompletionSource QueryStarted = new(
			System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
		internal readonly System.Threading.Tasks.TaskCompletionSource ReleaseQuery = new(
			System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
		internal readonly System.Threading.Tasks.TaskCompletionSource FinishWrite = new(
			System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
		internal bool WriteFinished;
		public System.Collections.Generic.IReadOnlyList<PicoBootselVolume> List() =>
			throw new System.NotSupportedException();
		public PicoBootselVolume Inspect(string root) =>
			throw new System.NotSupportedException();
		public bool Present(PicoBootselVolume volume) {
			QueryStarted.TrySetResult();
			ReleaseQuery.Task.GetAwaiter().GetResult();
			// Reports the board as still present if the query is ever released; the check has
			// finished judging the transfer by then.
			return true;
		}
		public void Copy(PicoBootselVolume volume, byte[] bytes, string destination) {
			FinishWrite.Task.GetAwaiter().GetResult();
			WriteFinished = true;
		}
	}
}
