/*
 * Builds title definitions and firmware options from JSON resources embedded in the running
 * assembly, using Json.Parse. A missing resource reads as an empty dictionary, so its list comes
 * back empty. Rows that are not JSON objects are skipped, while bad notice sections, empty or
 * duplicate title ids and inconsistent Atari firmware bundles throw InvalidDataException. Optional
 * fields get defaults: the source kind and category are derived from "kind", and the working size
 * has a 64 KiB floor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

namespace RenvoNor;

static class EmbeddedCatalog {
    /// <summary>
    /// A missing key returns null, meaning the file has no notice selection, whereas an empty or
    /// non-array value throws. Firmware relies on that null for Atari package and root-update
    /// files.
    /// </summary>
    internal static List<NoticeSection> ReadNoticeSections(Dictionary<string, object> record) {
        object raw;
        if (!record.TryGetValue("noticeSections", out raw)) return null;
        object[] values = raw as object[];
        if (values == null || values.Length == 0) throw new InvalidDataException("The bundled notice selection is invalid.");
        List<NoticeSection> sections = new List<NoticeSection>();
        foreach (object value in values) {
            Dictionary<string, object> row = value as Dictionary<string, object>;
            if (row == null) throw new InvalidDataException("The bundled notice section is invalid.");
            sections.Add(new NoticeSection { Offset = NoticeNumber(row, "offset"), Bytes = NoticeNumber(row, "bytes"), Sha256 = Json.Text(row, "sha256") });
        }
        return sections;
    }
    /// <summary>
    /// Accepts only int, long, decimal or double values that are whole, non-negative and fit in a
    /// long. For example, 12.0 gives 12, while 12.5 and -1 throw. A double too large for decimal
    /// raises OverflowException, which is rethrown as the same InvalidDataException.
    /// </summary>
    private static long NoticeNumber(Dictionary<string, object> row, string key) {
        object raw;
        if (!row.TryGetValue(key, out raw) || raw == null || (!(raw is int) && !(raw is long) && !(raw is decimal) && !(raw is double))) throw new InvalidDataException("The bundled notice section has an invalid size or offset.");
        try {
            decimal value = Convert.ToDecimal(raw);
            if (value < 0 || value > long.MaxValue || decimal.Truncate(value) != value) throw new InvalidDataException("The bundled notice section has an invalid size or offset.");
            return Convert.ToInt64(value);
        } catch (OverflowException error) { throw new InvalidDataException("The bundled notice section has an invalid size or offset.", error); }
    }

    internal static Dictionary<string, object> Read(string name) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
            // The name is used unchanged as the manifest resource name. If no resource has that
            // name, the caller gets an empty dictionary instead of an exception.
            if (stream == null) return new Dictionary<string, object>();
            using (StreamReader reader = new StreamReader(stream)) return Json.Parse(reader.ReadToEnd());
        }
    }
    internal static List<TitleDefinition> Titles() {
        List<TitleDefinition> titles = new List<TitleDefinition>();
        Dictionary<string, object> root = Read("library-catalog.json");
        object rawTitles;
        if (root.TryGetValue("entries", out rawTitles) && rawTitles is object[]) {
            foreach (object raw in (object[])rawTitles) {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null) continue;
                TitleDefinition title = new TitleDefinition {
                    Id = Json.Text(row, "id"), Title = Json.Text(row, "title"), Category = Json.Text(row, "category"), Description = Json.Text(row, "description"),
                    SourceKind = Json.Text(row, "sourceKind"), OutputName = Json.Text(row, "outputName"), BackendId = Json.Text(row, "backendId"), BackendRoot = Json.Text(row, "backendRoot"), Profile = Json.Text(row, "profile")
                };
                title.AdventureEdition = Json.Text(row, "adventureEdition");
                object targets;
                if (row.TryGetValue("targets", out targets) && targets is object[]) title.Targets = ((object[])targets).Select(Convert.ToString).ToArray();
                // A row without sourceKind gets "none" when its kind is "vm" and "folder"
                // otherwise. A "none" source is then always optional.
                if (title.SourceKind.Length == 0) title.SourceKind = Json.Text(row, "kind") == "vm" ? "none" : "folder";
                title.SourceOptional = title.SourceKind == "none" || (row.ContainsKey("sourceOptional") && Convert.ToBoolean(row["sourceOptional"]));
                title.AcceptsSourceFolder = row.ContainsKey("acceptsSourceFolder") && Convert.ToBoolean(row["acceptsSourceFolder"]);
                title.RequiresDesktop = row.ContainsKey("requiresDesktop") && Convert.ToBoolean(row["requiresDesktop"]);
                title.BuildIds = StringMap(row, "buildIds");
                title.KnownPackageHashes = StringMap(row, "knownPackageHashes");
                object rawBytes;
                if (row.TryGetValue("installedBytes", out rawBytes) && rawBytes is Dictionary<string, object>) {
                    foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)rawBytes) title.InstalledBytes[pair.Key] = Convert.ToInt64(pair.Value);
                }
                object rawPaths;
                if (row.TryGetValue("installedPaths", out rawPaths) && rawPaths is Dictionary<string, object>) {
                    foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)rawPaths) {
                        if (pair.Value is object[]) title.InstalledPaths[pair.Key] = ((object[])pair.Value).Select(Convert.ToString).ToArray();
                    }
                }
                object rawExtensions;
                // Each extension is given a single leading dot, so "zip", ".zip" and "..zip" all
                // become ".zip".
                if (row.TryGetValue("extensions", out rawExtensions) && rawExtensions is object[]) title.Extensions = ((object[])rawExtensions).Select(value => "." + Convert.ToString(value).TrimStart('.')).ToArray();
                if (title.Category.Length == 0) title.Category = Json.Text(row, "kind") == "vm" ? "Emulators" : "Games";
                // The duplicate check scans the titles already added, so the first repeated id
                // stops the whole catalog load.
                if (title.Id.Length == 0 || titles.Any(x => x.Id == title.Id)) throw new InvalidDataException("The application library has an invalid entry.");
                titles.Add(title);
            }
        }
        return titles;
    }
    internal static List<FirmwareOption> Firmware() {
        List<FirmwareOption> options = new List<FirmwareOption>();
        Dictionary<string, object> root = Read("device-bundles.json");
        object rawOptions;
        if (root.TryGetValue("firmwares", out rawOptions) && rawOptions is object[]) {
            foreach (object raw in (object[])rawOptions) {
                Dictionary<string, object> row = raw as Dictionary<string, object>;
                if (row == null) continue;
                FirmwareOption option = new FirmwareOption {
                    Id = Json.Text(row, "id"), Title = Json.Text(row, "title"), Description = Json.Text(row, "description"), Target = Json.Text(row, "target"), Available = true,
                    SupportsDesktop = row.ContainsKey("supportsDesktop") && Convert.ToBoolean(row["supportsDesktop"]), RequiresDesktop = row.ContainsKey("requiresDesktop") && Convert.ToBoolean(row["requiresDesktop"])
                };
                option.FirmwareVersion = Json.Text(row, "firmwareVersion");
                option.FirmwareBuild = Json.Text(row, "firmwareBuild");
                option.PeerBuild = Json.Text(row, "peerBuild");
                if (row.TryGetValue("peerRelease", out object rawPeer) && rawPeer is Dictionary<string, object> peer) option.PeerRelease = new PeerFirmwareRelease { SourceSha256 = Json.Text(peer, "sourceSha256") };
                option.DesktopVersion = Json.Text(row, "desktopVersion");
                option.DesktopBuild = Json.Text(row, "desktopBuild");
                option.DesktopArchitecture = Json.Text(row, "desktopArchitecture");
                option.AtariUpdatePackage = Json.Text(row, "atariUpdatePackage");
                option.HostVersion = Json.Text(row, "hostVersion");
                option.HostBuild = Json.Text(row, "hostBuild");
                object workingBytes;
                // "workingBytes" wins over "workingReserveBytes" when both exist. Values below 64
                // KiB are raised to it, so 4096 becomes 65536.
                if (row.TryGetValue("workingBytes", out workingBytes) || row.TryGetValue("workingReserveBytes", out workingBytes)) option.WorkingBytes = Math.Max(64*1024, Convert.ToInt64(workingBytes));
                object rawEntries;
                if (row.TryGetValue("entries", out rawEntries) && rawEntries is object[]) option.Entries = ((object[])rawEntries).Select(Convert.ToString).ToArray();
                option.BuiltInEntries = Strings(row, "builtInEntries");
                object rawRetired;
                if (row.TryGetValue("retiredFiles", out rawRetired) && rawRetired is object[]) {
                    // Retired files are always marked desktop-only, and each must carry a "bytes"
                    // value or the indexer throws.
                    foreach (object retire in (object[])rawRetired) if (retire is Dictionary<string, object> spec) option.RetiredFiles.Add(new BundleFile { Destination = Json.Text(spec, "destination"), Sha256 = Json.Text(spec, "sha256"), Bytes = Convert.ToInt64(spec["bytes"]), DesktopOnly = true });
                }
                object rawFiles;
                if (row.TryGetValue("files", out rawFiles) && rawFiles is object[]) {
                    foreach (object fileObject in (object[])rawFiles) {
                        Dictionary<string, object> spec = fileObject as Dictionary<string, object>;
                        option.Files.Add(new BundleFile { Source = Json.Text(spec, "source"), Destination = Json.Text(spec, "destination"), Sha256 = Json.Text(spec, "sha256"), Bytes = Convert.ToInt64(spec["bytes"]), DesktopOnly = spec.ContainsKey("desktopOnly") && Convert.ToBoolean(spec["desktopOnly"]), NoticeSections = ReadNoticeSections(spec), PreviousHashes = Strings(spec, "previousHashes") });
                    }
                }
                // An option with an Atari update package must target an Atari device, support the
                // desktop and name a desktop build. It must hold exactly one HAMSTEROS.MPE,
                // matched case-insensitively, that is desktop-only, has no notice sections and
                // whose hash equals DesktopBuild. It must also hold exactly one root update that
                // is not desktop-only and has no notice sections. Anything else throws.
                if (option.AtariUpdatePackage.Length != 0) {
                    BundleFile[] packages = option.Files.Where(file => string.Equals(file.Destination, "HAMSTEROS.MPE", StringComparison.OrdinalIgnoreCase)).ToArray();
                    BundleFile[] rootUpdates = option.Files.Where(file => FirmwareOption.IsAtariRootUpdate(file.Destination)).ToArray();
                    if (!DeviceBackends.IsAtari(option.Target) || !option.SupportsDesktop || string.IsNullOrEmpty(option.DesktopBuild) || packages.Length != 1 || !packages[0].DesktopOnly || packages[0].NoticeSections != null ||
                        packages[0].Sha256 != option.DesktopBuild || rootUpdates.Length != 1 || rootUpdates[0].DesktopOnly || rootUpdates[0].NoticeSections != null) throw new InvalidDataException("The bundled Atari firmware and HamsterOS selection is invalid.");
                }
                options.Add(option);
            }
        }
        return options;
    }
    /// <summary>
    /// A missing or non-array value gives an empty array rather than null.
    /// </summary>
    private static string[] Strings(Dictionary<string, object> row, string key) {
        object raw;
        if (!row.TryGetValue(key, out raw) || !(raw is object[])) return new string[0];
        return ((object[])raw).Select(Convert.ToString).ToArray();
    }
    /// <summary>
    /// Non-object values give an empty map, and each value is converted with Convert.ToString.
    /// </summary>
    private static Dictionary<string, string> StringMap(Dictionary<string, object> row, string key) {
        Dictionary<string, string> values = new Dictionary<string, string>();
        object raw;
        if (row.TryGetValue(key, out raw) && raw is Dictionary<string, object>) {
            foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)raw) values[pair.Key] = Convert.ToString(pair.Value);
        }
        return values;
    }
}
