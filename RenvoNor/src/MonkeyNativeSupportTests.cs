/*
 * Self-checks for native Monkey Island support on two targets. Originals writes a fixture profile
 * of ten original files, then checks that source validation accepts the complete set, names any
 * missing or altered file, and routes the native and legacy titles to different converters. Cards
 * builds image files on fixture card folders and runs repeated plan, apply and scan cycles. These
 * check that an owner save disk present on the card stays out of every change list, and that
 * duplicate, truncated, corrupt or wrong-type cartridges are not reported current. Run redirects
 * the recovery directory while these run and returns the number of checks made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JalveTo.GameFiles;

namespace RenvoNor
{
    internal static class MonkeyNativeSupportTests
    {
        /// <summary>
        /// A fixed free-space figure of 128 MiB, used by every scan, plan and apply callback in
        /// these checks.
        /// </summary>
        const long Free = 134217728;
        static int checks;

        /// <summary>
        /// The counter is incremented before the test. Since a false value throws, the count Run
        /// returns equals the number of checks evaluated, all of which passed.
        /// </summary>
        static void Check(bool value, string message)
        {
            checks++;
            if (!value)
            {
                throw new Exception("Native Monkey: " + message);
            }
        }

        /// <summary>
        /// Resolves the relative path under root, creates the parent folders so nested fixture
        /// paths can be written directly, and returns the full path.
        /// </summary>
        static string Put(string root, string relative, byte[] bytes)
        {
            string path = FileIntegrity.ChildPath(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// A new title is built on each call so checks can change its ids or known hashes without
        /// affecting one another. Each target gets the same build id and three candidate install
        /// paths, from the organized folder down to the card root.
        /// </summary>
        static TitleDefinition Title(string build)
        {
            var title = new TitleDefinition
            {
                Id = "a8-monkey-native", BackendId = "monkey-native", BackendRoot = "platforms/a8pico",
                Title = "Monkey Island - Atari 8-bit Native", Category = "Lucas Arts Games", SourceKind = "folder",
                Profile = "native-monkey/profile.json", OutputName = "MONKEY-NATIVE-128K.CAR",
                Targets = new[] { "a8pico", "a8duo" }
            };
            foreach (string target in title.Targets)
            {
                title.BuildIds[target] = build;
                title.InstalledPaths[target] = new[]
                {
                    "GAMES/LucasArts/MONKEY-NATIVE-128K.CAR",
                    "GAMES/MONKEY-NATIVE-128K.CAR",
                    "MONKEY-NATIVE-128K.CAR"
                };
            }
            return title;
        }

        /// <summary>
        /// Hash and length are taken from the file as it is at the moment of the call, so an input
        /// built after the file changes describes the new bytes.
        /// </summary>
        static CardFile Input(string file, string relative, string build)
        {
            return new CardFile
            {
                Source = file, Path = relative, EntryId = "a8-monkey-native",
                ComponentBuild = build, Bytes = new FileInfo(file).Length,
                Sha256 = FileIntegrity.Sha256(file)
            };
        }

        static ScannedEntry Scan(string card, string device, TitleDefinition title)
        {
            return CardScanner.Scan(new CardTarget
            {
                Root = card, Identity = "fixture", FreeBytes = Free
            }, device, new[] { title }, CancellationToken.None, false).Entries[title.Id];
        }

        /// <summary>
        /// The installation record is re-read from the card on every call, so each plan reflects
        /// the previous Apply. A null remove list becomes empty.
        /// </summary>
        static ManagedPlan Plan(string card, string device, IList<CardFile> inputs, string[] remove = null)
        {
            return ManagedInstaller.Plan(card, device, "fixture", false, inputs,
                remove ?? new string[0], null, CardInstaller.ReadRecord(card, device),
                Free, 4096, 65536, null, false);
        }

        static void Apply(string card, ManagedPlan plan)
        {
            // Progress is a no-op and the free-space callback always reports the fixed figure.
            ManagedInstaller.Apply(card, "fixture", plan, () => { }, CancellationToken.None,
                null, null, () => Free);
        }

        static void Originals(string area)
        {
            string payload = Path.Combine(area, "payload");
            string source = Path.Combine(area, "originals");
            Directory.CreateDirectory(source);
            var names = new[] { "000.LFL", "901.LFL", "902.LFL", "903.LFL", "904.LFL",
                "DISK01.LEC", "DISK02.LEC", "DISK03.LEC", "DISK04.LEC", "MONKEY.EXE" };
            // Each original gets three bytes beginning with its index, so all ten hashes differ.
            // Files are written in lower case while the profile lists upper-case names, which the
            // validation check then relies on matching without regard to case.
            var editions = names.Select((name, index) =>
            {
                string file = Put(source, name.ToLowerInvariant(), new[] { (byte)index, (byte)53, (byte)92 });
                return new { path = name, minimum = 3, sha256 = FileIntegrity.Sha256(file) };
            }).ToArray();
            // Serializing the anonymous object yields JSON shaped like
            // {"editions":[{"path":...,"minimum":3,"sha256":...}]} at the profile path the title
            // names.
            Put(payload, "platforms/a8pico/native-monkey/profile.json",
                Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Serialize(new { editions })));

            foreach (string target in new[] { "a8pico", "a8duo" })
            {
                var catalog = GameSearchCatalog.Load(payload, new[] { Title("build") }, target);
                var rule = catalog.Single();
                Check(rule.Editions.Single().Length == 10 && !rule.ExactAgiSet,
                    "native profile loads exact folder originals without AGI fallback " + target);
                Check(GameSourceSearch.ValidateSelectedPath(source, rule, CancellationToken.None) == source,
                    "case-insensitive complete original edition recognized " + target);
                // Each original in turn is first deleted and then replaced with three zero bytes.
                // Both must make validation throw InvalidDataException whose message names that
                // file. The original bytes are restored after each step, so every name is tested
                // against an otherwise complete set.
                foreach (string name in names)
                {
                    string file = Path.Combine(source, name.ToLowerInvariant());
                    byte[] old = File.ReadAllBytes(file);
                    File.Delete(file);
                    Check(Throws(() => GameSourceSearch.ValidateSelectedPath(source, rule,
                        CancellationToken.None), name), "missing original is explained " + target + " " + name);
                    File.WriteAllBytes(file, old);
                    File.WriteAllBytes(file, new byte[3]);
                    Check(Throws(() => GameSourceSearch.ValidateSelectedPath(source, rule,
                        CancellationToken.None), name), "changed original is rejected and explained " + target + " " + name);
                    File.WriteAllBytes(file, old);
                }
                // Both target tabs must resolve to the monkey-native entry and the a8pico backend
                // root.
                Check(DeviceBackends.EntryId(Title("build"), target) == "monkey-native"
                    && DeviceBackends.BackendTarget(Title("build"), target) == "a8pico",
                    "both tabs select the shared native route " + target);
                Check(DeviceBackends.Converter(payload, Title("build"), target)
                    == FileIntegrity.ChildPath(payload, "platforms/a8pico/native-monkey/MPE-Converter.exe"),
                    "only native title selects dedicated converter " + target);
            }

            // A legacy variant with a different id, backend and output name must select the
            // general converter and carry the experimental note.
            TitleDefinition legacy = Title("build");
            legacy.Id = "a8-monkey";
            legacy.BackendId = "monkey";
            legacy.OutputName = "MONKEY.MPE";
            Check(DeviceBackends.Converter(payload, legacy, "a8pico")
                == FileIntegrity.ChildPath(payload, "platforms/a8pico/MPE-Converter.exe")
                && LibrarySummary.ExperimentalNoteFor(legacy).Contains("Highly experimental"),
                "existing MPE Monkey converter and warning stay distinct");
        }

        /// <summary>
        /// True only when the action throws InvalidDataException whose message contains the
        /// expected text, ignoring case. If nothing is thrown the result is false. Other exception
        /// types propagate and fail the run.
        /// </summary>
        static bool Throws(Action action, string expected)
        {
            try
            {
                action();
                return false;
            }
            catch (InvalidDataException error)
            {
                return error.Message.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        static void Cards(string area)
        {
            // The cartridge image is 4 MiB plus 16 bytes with a few header bytes set. Byte 7 is
            // the one the wrong-type check later alters.
            byte[] game = new byte[4 * 1024 * 1024 + 16];
            game[0] = 67; game[1] = 65; game[2] = 82; game[3] = 84; game[7] = 63;
            string gameInput = Put(area, "inputs/game.car", game);
            // Two changed bytes give the update image the same length but a different hash. Game
            // and update are written before the loop and shared by both targets.
            game[16] = 1; game[11] = 1;
            string update = Put(area, "inputs/update.car", game);
            // A 128-byte blank image serves as the fresh save disk input.
            string blank = Put(area, "inputs/blank.atr", new byte[128]);

            foreach (string target in new[] { "a8pico", "a8duo" })
            {
                string card = Path.Combine(area, target);
                Directory.CreateDirectory(card);
                var title = Title("native-1");
                string car = AppController.InstallPath(target, title, "MONKEY-NATIVE-128K.CAR");
                string save = AppController.InstallPath(target, title, "MONKEY-NATIVE-128K-SAVES.ATR");
                // Registers the game image's hash for this target and output name as a known
                // package.
                title.KnownPackageHashes[target + ":MONKEY-NATIVE-128K.CAR"] = FileIntegrity.Sha256(gameInput);
                Check(car == "GAMES/LucasArts/MONKEY-NATIVE-128K.CAR"
                    && save == "GAMES/LucasArts/MONKEY-NATIVE-128K-SAVES.ATR",
                    "native CAR and ATR retain organized game placement " + target);

                // A save disk placed before any install stands in for an owner's existing disk. On
                // its own it must not make the title count as installed.
                Put(card, save, new byte[] { 44, 55 });
                Check(!Scan(card, target, title).Installed,
                    "save ATR alone never counts as an installed native game " + target);
                string firstSave = FileIntegrity.Sha256(FileIntegrity.ChildPath(card, save));
                var plan = Plan(card, target, new[] { Input(gameInput, car, "native-1"),
                    Input(blank, save, "native-1") });
                Check(plan.Changes.All(row => row.Path != save),
                    "existing untracked save is not scheduled for replacement " + target);
                Apply(card, plan);
                Check(FileIntegrity.Sha256(FileIntegrity.ChildPath(card, save)) == firstSave
                    && Scan(card, target, title).Status == "Current",
                    "first installation preserves untracked owner disk and detects CAR " + target);

                // Editing the save and planning the same build again must yield an empty change
                // list. Otherwise the live save would be overwritten.
                Put(card, save, new byte[] { 83, 65, 86, 69 });
                string modified = FileIntegrity.Sha256(FileIntegrity.ChildPath(card, save));
                plan = Plan(card, target, new[] { Input(gameInput, car, "native-1"),
                    Input(blank, save, "native-1") });
                Check(plan.Changes.Count == 0, "repeat install preserves a modified live save " + target);
                Apply(card, plan);
                Check(Scan(card, target, title).Status == "Current",
                    "changed owner ATR never reports CAR corruption " + target);

                // A new build with a changed cartridge must update the cartridge but keep the
                // edited save byte for byte.
                plan = Plan(card, target, new[] { Input(update, car, "native-2"),
                    Input(blank, save, "native-2") });
                Check(plan.Changes.All(row => row.Path != save),
                    "CAR update never schedules blank save replacement " + target);
                Apply(card, plan);
                Check(FileIntegrity.Sha256(FileIntegrity.ChildPath(card, save)) == modified,
                    "CAR update retains exact live save bytes " + target);

                // Removal passes no inputs and lists the title id. The cartridge must go while the
                // save stays.
                plan = Plan(card, target, new CardFile[0], new[] { title.Id });
                Check(plan.Changes.All(row => row.Path != save),
                    "deselect/removal excludes owner disk " + target);
                Apply(card, plan);
                Check(!File.Exists(FileIntegrity.ChildPath(card, car))
                    && FileIntegrity.Sha256(FileIntegrity.ChildPath(card, save)) == modified,
                    "removal keeps actual owner save " + target);

                // Only after the save is deleted may the blank save be scheduled, which shows the
                // save is skipped because it exists, not always.
                File.Delete(FileIntegrity.ChildPath(card, save));
                plan = Plan(card, target, new[] { Input(gameInput, car, "native-1"),
                    Input(blank, save, "native-1") });
                Check(plan.Changes.Any(row => row.Path == save),
                    "missing save is initialized and counted " + target);
                Apply(card, plan);
                Check(Scan(card, target, title).Status == "Current",
                    "fresh managed native CAR is current " + target);

                // A one-byte file in place of the cartridge no longer matches, so the scan must
                // ask for an update.
                Put(card, car, new byte[] { 9 });
                Check(Scan(card, target, title).Status == "Needs Update",
                    "corrupt native CAR requires repair " + target);

                // A separate folder with no installation record checks discovery of a cartridge in
                // an owner-chosen Games subfolder. A second copy elsewhere must then be reported
                // as ambiguous.
                string external = Path.Combine(area, target + "-untracked");
                Directory.CreateDirectory(external);
                Put(external, "GAMES/OwnerFolder/MONKEY-NATIVE-128K.CAR", File.ReadAllBytes(gameInput));
                Check(Scan(external, target, title).Installed
                    && Scan(external, target, title).PrimaryPath.StartsWith("GAMES/OwnerFolder/"),
                    "untracked CAR recognized in its real Games folder " + target);
                Put(external, "GAMES/Second/MONKEY-NATIVE-128K.CAR", File.ReadAllBytes(gameInput));
                Check(Scan(external, target, title).AmbiguousLocations,
                    "duplicate native CAR requires choosing the intended copy " + target);

                // A standalone card with the cartridge and save at the root checks that the known
                // root file name is found and reported current.
                string standalone = Path.Combine(area, target + "-standalone");
                Directory.CreateDirectory(standalone);
                Put(standalone, "MONKEY-NATIVE-128K.CAR", File.ReadAllBytes(gameInput));
                Put(standalone, "MONKEY-NATIVE-128K-SAVES.ATR", new byte[] { 17, 41, 99 });
                ScannedEntry rootScan = Scan(standalone, target, title);
                Check(rootScan.Status == "Current"
                    && rootScan.PrimaryPath == "MONKEY-NATIVE-128K.CAR",
                    "the exact known standalone root CAR is discovered without scanning arbitrary root ROMs " + target);

                string owner = FileIntegrity.Sha256(FileIntegrity.ChildPath(standalone,
                    "MONKEY-NATIVE-128K-SAVES.ATR"));
                // Passing the root scan makes InstallPath keep the root location instead of the
                // organized folder checked earlier.
                string rootCar = AppController.InstallPath(target, title,
                    "MONKEY-NATIVE-128K.CAR", rootScan);
                string rootSave = AppController.InstallPath(target, title,
                    "MONKEY-NATIVE-128K-SAVES.ATR", rootScan);
                Check(rootCar == "MONKEY-NATIVE-128K.CAR"
                    && rootSave == "MONKEY-NATIVE-128K-SAVES.ATR",
                    "adopting standalone output retains its actual root directory " + target);
                plan = Plan(standalone, target, new[] { Input(gameInput, rootCar, "native-1"),
                    Input(blank, rootSave, "native-1") });
                Check(plan.Changes.All(row => row.Path != "MONKEY-NATIVE-128K-SAVES.ATR"),
                    "root owner save is not replaced during adoption " + target);
                Apply(standalone, plan);
                plan = Plan(standalone, target, new CardFile[0], new[] { title.Id });
                Apply(standalone, plan);
                Check(!File.Exists(FileIntegrity.ChildPath(standalone, rootCar))
                    && FileIntegrity.Sha256(FileIntegrity.ChildPath(standalone, rootSave)) == owner,
                    "standalone removal preserves the exact live root ATR " + target);

                // Copies at the root and in the organized folder together must also be reported as
                // ambiguous.
                Put(standalone, "MONKEY-NATIVE-128K.CAR", File.ReadAllBytes(gameInput));
                Put(standalone, "GAMES/LucasArts/MONKEY-NATIVE-128K.CAR", File.ReadAllBytes(gameInput));
                Check(Scan(standalone, target, title).AmbiguousLocations,
                    "root and organized duplicates require choosing the intended copy " + target);

                string invalid = Path.Combine(area, target + "-invalid");
                Directory.CreateDirectory(invalid);
                string relative = "GAMES/LucasArts/MONKEY-NATIVE-128K.CAR";
                // A four-byte file whose own hash is registered as known must still not be
                // current. A matching hash alone is not enough.
                string file = Put(invalid, relative, new byte[] { 67, 65, 82, 84 });
                title.KnownPackageHashes[target + ":MONKEY-NATIVE-128K.CAR"] = FileIntegrity.Sha256(file);
                Check(Scan(invalid, target, title).Status != "Current",
                    "a matching stored hash cannot admit a truncated CAR " + target);

                byte[] native = File.ReadAllBytes(gameInput);
                // The full-length image with byte 7 changed is written to the same path, and its
                // hash is registered. It must still be rejected as another cartridge type.
                native[7] = 1;
                Put(invalid, relative, native);
                title.KnownPackageHashes[target + ":MONKEY-NATIVE-128K.CAR"] = FileIntegrity.Sha256(file);
                Check(Scan(invalid, target, title).Status != "Current",
                    "a matching stored hash cannot admit another CAR type " + target);
            }

            // VmOwnerData must reject a different file name, a different entry id and a path with
            // a parent-directory step.
            Check(!CardInstaller.VmOwnerData("GAMES/LucasArts/OTHER.ATR", "a8-monkey-native")
                && !CardInstaller.VmOwnerData("GAMES/LucasArts/MONKEY-NATIVE-128K-SAVES.ATR", "a8-monkey")
                && !CardInstaller.VmOwnerData("GAMES/../MONKEY-NATIVE-128K-SAVES.ATR", "a8-monkey-native"),
                "owner exception is exact entry/filename and rejects traversal");
            Check(!CardInstaller.VmOwnerData("VMS/OTHER/MONKEY-NATIVE-128K-SAVES.ATR", "a8-monkey-native"),
                "native save exception does not broaden other VM paths");
        }

        /// <summary>
        /// The recovery directory is pointed under root for the run and restored in finally even
        /// when a check throws. The return value is the number of checks made, all of which passed.
        /// </summary>
        internal static int Run(string root)
        {
            checks = 0;
            Directory.CreateDirectory(root);
            string originalRecovery = CardInstaller.RecoveryDirectory;
            CardInstaller.RecoveryDirectory = Path.Combine(root, "recovery");
            try
            {
                Originals(root);
                Cards(root);
                return checks;
            }
            finally
            {
                CardInstaller.RecoveryDirectory = originalRecovery;
            }
        }
    }
}
