/*
 * Runs a chain of self-checks over the Pico factory install flow and returns how many assertions
 * ran, throwing InvalidDataException at the first one that fails. It walks a two-board Duo
 * PicoFactorySession through the allowed and refused step orders and board swaps, then checks
 * which files AppController.FirmwareInstallFiles admits. It drives PicoFactoryTransfer.SendAsync
 * against a host whose presence query always fails. Last, it writes a manifest and payload into a
 * temporary folder and checks that PicoFactoryRecipe.Load refuses a version mismatch, a changed
 * file and a source path that leaves the folder. The counts from AtariPreparationChecks and
 * PicoFactoryUidChecks are added to the total.
 */
using System.Text.Json;

namespace RenvoNor;

// Permission denial, device ambiguity, order/repetition enforcement, and the
// first-install firmware guard.
internal static class PicoFactoryInstallChecks
{
    internal static int Run()
    {
        // Shared by True, Rejects and the Atari check total, so every assertion adds one to the
        // returned count.
        int checks = 0;
        void True(bool ok, string message)
        {
            checks++;
            if (!ok) throw new InvalidDataException(message);
        }
        // Passes only when the action throws InvalidOperationException, IOException or
        // InvalidDataException; any other exception propagates and fails the run, and finishing
        // without an exception throws the given message.
        void Rejects(Action action, string message)
        {
            checks++;
            try
            {
                action();
            }
            catch (Exception error) when (error is InvalidOperationException ||
                error is IOException || error is InvalidDataException)
            {
                return;
            }
            throw new InvalidDataException(message);
        }

        PicoBootselVolume a = new()
        {
            Root = "first", Identity = "RP2040:0123456789ABCDEF",
            BoardId = "RPI-RP2", PhysicalIdentity = "50436360607d561c"
        };
        // Same Identity and PhysicalIdentity as a but a different Root, like a drive mounted again
        // at a new path after the erase reset; the session must accept it as the same board.
        PicoBootselVolume movedA = new()
        {
            Root = "remounted", Identity = a.Identity,
            BoardId = a.BoardId, PhysicalIdentity = a.PhysicalIdentity
        };
        // Shares a's BoardId but not its Identity or PhysicalIdentity, so refusing b shows that
        // boards are told apart by identity rather than by board id.
        PicoBootselVolume b = new()
        {
            Root = "other", Identity = "RP2040:FEDCBA9876543210",
            BoardId = a.BoardId, PhysicalIdentity = "1023456789abcdef"
        };
        PicoFactoryRecipe recipe = new()
        {
            Device = "a8duo",
            Boards =
            [
                new PicoFactoryBoard { Role = "DuoA" },
                new PicoFactoryBoard { Role = "DuoB" }
            ]
        };
        // Per board the session expects BeginErase with consent, then EraserDisconnected,
        // EraserReturned, BeginFirmware and FirmwareDisconnected, in that order.
        PicoFactorySession session = new(recipe);
        Rejects(() => session.BeginErase(a, false),
            "An erase was admitted without consent.");
        True(session.Step == PicoFactoryStep.ChooseBoard,
            "Declining must leave the board untouched.");
        Rejects(() => session.BeginFirmware(a),
            "Firmware was admitted before erase.");
        session.BeginErase(a, true);
        // EraserReturned before EraserDisconnected must fail while the drive is still mounted.
        Rejects(() => session.EraserReturned(a),
            "A still-mounted drive was mistaken for a completed erase.");
        session.EraserDisconnected();
        Rejects(() => session.EraserReturned(b),
            "Another board completed this board's erase.");
        session.EraserReturned(movedA);
        Rejects(() => session.BeginFirmware(b),
            "The firmware could be sent to a different board after erasing.");
        session.BeginFirmware(movedA);
        session.FirmwareDisconnected();
        // After the first board finishes, the session moves to index 1 and back to the Erase step
        // with one completed board, rather than finishing.
        True(session.BoardIndex == 1 && session.Step == PicoFactoryStep.Erase &&
            session.CompletedBoards.Count == 1,
            "A Duo must not finish after only A is installed.");
        // movedA is the board already installed as DuoA, so reusing it for DuoB must be refused
        // even with consent.
        Rejects(() => session.BeginErase(movedA, true),
            "Duo B could erase the already-installed A board.");
        session.BeginErase(b, true);
        session.EraserDisconnected();
        session.EraserReturned(b);
        session.BeginFirmware(b);
        session.FirmwareDisconnected();
        True(session.Step == PicoFactoryStep.Complete &&
            session.CompletedBoards.Count == 2,
            "Both distinct Duo boards must complete.");
        Rejects(() => session.BeginErase(a, true),
            "Completed setup admitted another erase.");

        // First installation must be explicitly confirmed before firmware
        // reaches the erased storage.
        FirmwareOption firstInstall = new()
        {
            Target = "a8pico", DesktopArchitecture = "pico-arm",
            FirmwareVersion = "1.6.38",
            FirmwareBuild = "b60c6137619714ab04661bca95c84d47dfec2483e1f9e4487ef08d594f582a99",
            Files =
            [
                new BundleFile
                {
                    Destination = "Firmware/A8PicoCart-MPE.uf2",
                    Bytes = 535_552,
                    Sha256 = "3c3dbde36d9bd839ba08a67ef4e912c4bbdfa9a3b453d73f7c74e1b6ec2de0a8"
                }
            ]
        };
        // An a8pico option whose only file is a UF2, with both trailing arguments null, must be
        // refused rather than returned as a file list.
        Rejects(() => AppController.FirmwareInstallFiles("a8pico", firstInstall,
                new FirmwareReport(), null, null),
            "An unconfirmed first installation could copy firmware to normal cartridge storage.");
        FirmwareOption normalSd = new()
        {
            Target = "ti99",
            Files =
            [
                new BundleFile { Destination = "AGI-PICO/PICOPEB-INSTALL.uf2" },
                new BundleFile { Destination = "AGI-PICO/PICOPEB-UPDATE.MHU" }
            ]
        };
        // For the ti99 target, the UF2 entry must be dropped and the MHU entry kept.
        List<BundleFile> normalSdFiles = AppController.FirmwareInstallFiles(
            normalSd.Target, normalSd, new FirmwareReport(), null, null);
        True(normalSdFiles.All(file =>
                !file.Destination.EndsWith(".uf2", StringComparison.OrdinalIgnoreCase)) &&
            normalSdFiles.Any(file => file.Destination.EndsWith(".MHU")),
            "PicoPEB normal SD preparation must retain its update file while excluding the BOOTSEL handoff.");

        // Detecting every confirmed BOOTSEL disconnection is mandatory; a
        // native query failure during the write must not unlock setup.
        using (PausedWriteHost pausedHost = new())
        {
            // Copy blocks until FinishWrite is set and Present throws, so SendAsync has to keep
            // waiting for the write even though monitoring has already failed.
            Task transfer = PicoFactoryTransfer.SendAsync(pausedHost, a, new byte[512], "MPE-INSTALL.uf2");
            // The wait is capped at five seconds so the run cannot hang if Present is never
            // called.
            True(pausedHost.QueryStarted.Wait(TimeSpan.FromSeconds(5)),
                "The presence-query failure case did not execute.");
            True(!transfer.IsCompleted, "A monitoring error unlocked setup during the UF2 write.");
            // Releasing the write lets SendAsync leave its loop; it must then throw IOException,
            // because the query error means the drive was never seen to disconnect.
            pausedHost.FinishWrite.Set();
            Rejects(() => transfer.GetAwaiter().GetResult(),
                "An unconfirmed BOOTSEL transition was reported as success.");
            True(pausedHost.WriteFinished, "The failed transfer returned before its write finished.");
        }

        // A fresh GUID in "N" form keeps each run's temporary folder unique.
        string root = Path.Combine(Path.GetTempPath(),
            "mpe-pico-factory-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "BootselInstaller"));
        try
        {
            checks += AtariPreparationChecks.Run(root);
            FirmwareOption option = new()
            {
                Id = "solo", Target = "a8pico",
                FirmwareVersion = "1.2.3",
                FirmwareBuild = new string('a', 64)
            };
            // Recipe values are copied from option so the first Load sees a fully matching
            // manifest; Asset writes each payload file and records its size and hash.
            PicoFactoryRecipe.Manifest source = new()
            {
                Format = "mpe-pico-factory-1",
                Devices =
                [
                    new PicoFactoryRecipe
                    {
                        Device = option.Target,
                        FirmwareId = option.Id,
                        Version = option.FirmwareVersion,
                        FirmwareBuild = option.FirmwareBuild,
                        Eraser = Asset("erase.uf2", 1),
                        Boards =
                        [
                            new PicoFactoryBoard
                            {
                                Role = "Solo", Label = "Solo",
                                Firmware = Asset("factory.uf2", 2)
                            }
                        ]
                    }
                ]
            };
            string manifestPath = Path.Combine(root, "BootselInstaller", "manifest.json");
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(source));
            True(PicoFactoryRecipe.Load(root, option.Target, option)
                .Boards.Single().Role == "Solo", "A complete matching installer must load.");
            // Differs from option only in FirmwareVersion, 1.2.4 against the recipe's 1.2.3.
            FirmwareOption other = new()
            {
                Id = option.Id, Target = option.Target,
                FirmwareVersion = "1.2.4",
                FirmwareBuild = option.FirmwareBuild
            };
            Rejects(() => PicoFactoryRecipe.Load(root, option.Target, other),
                "An older factory image was admitted for newer firmware.");
            // The new content is still one byte long, matching the recorded size, so only the hash
            // Asset stored for the byte 2 can reveal the change.
            File.WriteAllBytes(Path.Combine(root, "BootselInstaller", "factory.uf2"), [3]);
            Rejects(() => PicoFactoryRecipe.Load(root, option.Target, option),
                "A modified factory image was admitted.");
            // The eraser source is rewritten to climb out of BootselInstaller through "..", and
            // the manifest is saved again before loading.
            source.Devices[0].Eraser.Source = "BootselInstaller/../outside.uf2";
            File.WriteAllText(manifestPath, JsonSerializer.Serialize(source));
            Rejects(() => PicoFactoryRecipe.Load(root, option.Target, option),
                "A factory file escaped its verified payload.");
        }
        finally
        {
            // Runs even when a check throws, so the temporary folder and its payload files are
            // removed in every case.
            Directory.Delete(root, true);
        }
        // Writes a one-byte file holding value under BootselInstaller and returns an asset with a
        // relative forward-slash Source, Bytes of 1 and the hash of that file.
        PicoFactoryAsset Asset(string name, byte value)
        {
            string path = Path.Combine(root, "BootselInstaller", name);
            File.WriteAllBytes(path, [value]);
            return new PicoFactoryAsset
            {
                Source = "BootselInstaller/" + name,
                Bytes = 1,
                Sha256 = FileIntegrity.Sha256(path)
            };
        }
        return checks + PicoFactoryUidChecks.Run();
    }

    /// <summary>
    /// Serves the transfer check only, so List and Inspect throw; SendAsync calls only Present and
    /// Copy.
    /// </summary>
    private sealed class PausedWriteHost : IPicoBootselHost, IDisposable
    {
        internal readonly ManualResetEventSlim FinishWrite = new(false);
        internal readonly ManualResetEventSlim QueryStarted = new(false);
        internal bool WriteFinished;

        public IReadOnlyList<PicoBootselVolume> List() => throw new NotSupportedException();
        public PicoBootselVolume Inspect(string root) => throw new NotSupportedException();

        public bool Present(PicoBootselVolume volume)
        {
            QueryStarted.Set();
            throw new IOException("Synthetic native query failure");
        }

        public void Copy(PicoBootselVolume volume, byte[] bytes, string destination)
        {
            FinishWrite.Wait();
            WriteFinished = true;
        }

        public void Dispose()
        {
            // Setting FinishWrite first releases a Copy still blocked on the thread pool if the
            // using block exits early on a failed check, before the events are disposed.
            FinishWrite.Set();
            FinishWrite.Dispose();
            QueryStarted.Dispose();
        }
    }
}
