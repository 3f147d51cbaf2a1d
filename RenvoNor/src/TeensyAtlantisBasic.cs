/*
 * Prepares the teensy atlantis-source input and checks the converter's output. MatchedOriginals
 * validates the chosen folder, then picks the first edition whose files are all present with
 * matching names, sizes and SHA-256 hashes. StageOriginals copies that edition into a new
 * workspace before conversion. FinishOutput then checks that the output folder holds one accepted
 * package and moves it to Destination.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using JalveTo.GameFiles;

namespace RenvoNor {
static class TeensyAtlantisBasic {
    internal const string Entry = "atlantis-source";
    internal const string Destination = "Games/Atlantis Basic/ATLBASIC.MPE";
    /// <summary>
    /// There are two accepted outputs, each a size and hash pair. FinishOutput accepts either pair
    /// but not the size of one with the hash of the other.
    /// </summary>
    internal const long OutputBytes = 12594569;
    internal const string OutputHash = "804709f010231387b6f02a32709b006832c7bcb2615a399e68ec3fbcc263873d";
    internal const long FloppyOutputBytes = 12511543;
    internal const string FloppyOutputHash = "9f3c6607cfd6efaef6f5378c0b83517fa8431408bf71edf9f9712b45193a6e74";
    internal static bool IsEntry(string entry, string target) { return entry == Entry && target == "teensy"; }
    /// <summary>
    /// Three accepted editions are tried in list order: two pairs of resource files and one set of
    /// six disk images.
    /// </summary>
    internal static SourceRule OriginalRule(string title) {
        SourceRule rule = new SourceRule { Id = Entry, Title = title };
        rule.Editions.Add(new[] { new SourceFile { Name = "ATLANTIS.000", Bytes = 12035, Hash = "72913003d61fffaa614795f12b33d9f2ef3bdcebb155cc5a53fc93b88e57c3bb" }, new SourceFile { Name = "ATLANTIS.001", Bytes = 9823920, Hash = "8381ba5a2eee3ed887a42d63794f7c6f1b4bbf809c928a4223f95ee3646a7baf" } });
        rule.Editions.Add(new[] { new SourceFile { Name = "ATLANTIS.000", Bytes = 12030, Hash = "4982ecb2a727eb4cad1fb86e0ad63bb8517bc65e37e7c6f645260443e5c08be5" }, new SourceFile { Name = "ATLANTIS.001", Bytes = 9679627, Hash = "fc5d9145109cf4c2c6c1c200fb6c2085ff471825d7dc92e7fd2262eb9f8864fa" } });
        rule.Editions.Add(new[] { new SourceFile { Name = "disk1.img", Bytes = 1228800, Hash = "0ed5bc5635729b85675301581c614a4caa13fc534aaaf4aeb851e2d495441ed0" }, new SourceFile { Name = "disk2.img", Bytes = 1228800, Hash = "d7c0143fea76af1ee2b53a5196431aaddd9bbfe289f8f71fd63ed1321f452e28" }, new SourceFile { Name = "disk3.img", Bytes = 1228800, Hash = "e0b33ec6cd2b3f66243e25d6a180ad7bb7cb2a22ace17e72a0ba59881bc012b5" }, new SourceFile { Name = "disk4.img", Bytes = 1228800, Hash = "badf22f17831aa30d8e1db307f9791438198d985b47aac567af1ae32f4bdb07f" }, new SourceFile { Name = "disk5.img", Bytes = 1228800, Hash = "ee99f961d76df82e056bc66e44fabeeb52d5e01512f774ab708cc247b63353be" }, new SourceFile { Name = "disk6.img", Bytes = 1228800, Hash = "1ba4f109800549cf8c772b9abdb3e7703f114547a2bdf21c9b0ead480dcec153" } });
        return rule;
    }
    /// <summary>
    /// Gives a lowercase hex digest without dashes, the same form as the stored hashes.
    /// </summary>
    static string Hash(string file) { using (FileStream input = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant(); }
    internal static OriginalInput[] MatchedOriginals(string source, CancellationToken cancel) {
        SourceRule rule = OriginalRule("Indiana Jones and the Fate of Atlantis — Basic");
        source = GameSourceSearch.ValidateSelectedPath(source, rule, cancel); string[] originals = Directory.EnumerateFiles(source).ToArray();
        // Only top-level files are considered. First throws InvalidOperationException when no
        // edition fully matches, and Single throws if two files share a name ignoring case.
        return rule.Editions.First(files => files.All(file => originals.Any(original => Path.GetFileName(original).Equals(file.Name, StringComparison.OrdinalIgnoreCase) && new FileInfo(original).Length == file.Bytes && Hash(original) == file.Hash))).Select(file => new OriginalInput { Profile = file, Path = originals.Single(original => Path.GetFileName(original).Equals(file.Name, StringComparison.OrdinalIgnoreCase)) }).ToArray();
    }
    internal static void StageOriginals(string source, string destination, CancellationToken cancel) {
        OriginalInput[] copies = MatchedOriginals(source, cancel);
        // The converter deliberately receives an empty disposable workspace.
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new IOException("Choose a new Basic source workspace.");
        // Created only after matching has succeeded and the path has been found absent, so a
        // failed match leaves nothing on disk.
        Directory.CreateDirectory(destination);
        foreach (OriginalInput item in copies) {
            cancel.ThrowIfCancellationRequested();
            string original = item.Path; SourceFile expected = item.Profile;
            string copy = Path.Combine(destination, expected.Name);
            // With overwrite set to false, a name that already exists throws instead of being
            // replaced.
            File.Copy(original, copy, false);
            // The workspace copy is made writable even if the original was read-only.
            File.SetAttributes(copy, File.GetAttributes(copy) & ~FileAttributes.ReadOnly);
            // Both the copy and the original are hashed again, so a source that changed after
            // matching stops staging. Files already copied remain in the workspace.
            if (new FileInfo(copy).Length != expected.Bytes || Hash(copy) != expected.Hash || Hash(original) != expected.Hash)
                throw new IOException("Original Atlantis files changed during preparation: " + expected.Name);
        }
    }
    internal static void FinishOutput(string output) {
        string[] produced = Directory.EnumerateFiles(output, "*", SearchOption.AllDirectories).ToArray();
        string source = Path.Combine(output, "ATLANTIS.MPE");
        // The output must hold exactly one file, ATLANTIS.MPE at the top level; any extra file in
        // any subfolder fails this check.
        if (produced.Length != 1 || !produced.Contains(source)) throw new InvalidDataException("The Basic Atlantis converter did not produce the qualified non-speech package.");
        long size = new FileInfo(source).Length; string hash = Hash(source);
        if ((size != OutputBytes || hash != OutputHash) && (size != FloppyOutputBytes || hash != FloppyOutputHash)) throw new InvalidDataException("The Basic Atlantis converter did not produce the qualified non-speech package.");
        string payload = Path.Combine(output, Destination.Replace('/', Path.DirectorySeparatorChar));
        // The file moves inside output to the nested Destination, for example
        // output/Games/Atlantis Basic/ATLBASIC.MPE. File.Move throws if that file already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(payload)); File.Move(source, payload);
    }
    internal sealed class OriginalInput { internal string Path; internal SourceFile Profile; }
}}
