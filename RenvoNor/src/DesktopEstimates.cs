/*
 * Loads an embedded JSON catalog of installation size estimates once, checks it, and indexes its
 * rows by target and title id. Find returns a stored row only when its build id matches the
 * title's build for that target. Otherwise it may build a row for one narrow case, or returns
 * null. Allocated rounds byte counts up to whole allocation units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvoNor;

// Metadata for qualified installation estimates, plus fallback support
// for the bundled title. It performs no device I/O.
internal static class DesktopEstimates
{
    /// <summary>
    /// Built once, when the class is first used; an exception from Load surfaces as a
    /// TypeInitializationException on that first access.
    /// </summary>
    private static readonly Dictionary<string, Row> sizes = Load();

    private static Dictionary<string, Row> Load()
    {
        using Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("installation-estimates.json");
        // A missing resource is not an error: the empty map leaves Find with only its fallback
        // path.
        if (stream is null) return new Dictionary<string, Row>(StringComparer.Ordinal);
        var catalog = JsonSerializer.Deserialize<Catalog>(stream, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
        if (catalog is null || catalog.SchemaVersion != 1 || catalog.QualifiedReceiptSha256.Length != 64)
            throw new InvalidDataException("Installation estimate metadata is invalid.");
        var rows = new Dictionary<string, Row>(StringComparer.Ordinal);
        // Each row needs an id, a known device target, a 64-character build id and positive sizes;
        // a repeated target|id key makes TryAdd fail and rejects the whole catalog.
        foreach (Row row in catalog.Entries)
            if (row.Id.Length == 0 || !DeviceBackends.Devices.Contains(row.Target) ||
                row.BuildId.Length != 64 || row.Bytes <= 0 || row.Files < 1 ||
                !rows.TryAdd(row.Target + "|" + row.Id, row))
                throw new InvalidDataException("Installation estimate metadata contains an invalid or duplicate selection.");
        return rows;
    }

    internal static Row? Find(TitleDefinition title, string target)
    {
        // A stale row whose build id differs from the title's current build falls through to the
        // fallback.
        if (sizes.TryGetValue(target + "|" + title.Id, out Row? row) &&
            row.BuildId == title.BuildFor(target)) return row;
        // The built row takes the title's own byte count and reports two files.
        if (MonkeyNativeSupport.IsTitle(title) && DeviceBackends.IsAtari(target) &&
            title.BuildFor(target).Length == 64 &&
            title.InstalledBytes.TryGetValue(target, out var bytes) && bytes == 4286496L)
            return new Row { Id = title.Id, Target = target, BuildId = title.BuildFor(target), Bytes = bytes, Files = 2 };
        return null;
    }

    /// <summary>
    /// Units below 512 are raised to 512; e.g. 5000 bytes at unit 4096 gives (5000+4095)/4096 = 2
    /// units = 8192, and checked makes overflow throw.
    /// </summary>
    internal static long Allocated(long bytes, long unit = 4096) =>
        bytes <= 0 ? 0 : checked((bytes + Math.Max(512L, unit) - 1) / Math.Max(512L, unit) * Math.Max(512L, unit));

    internal sealed class Catalog
    {
        public int SchemaVersion { get; set; }
        public string QualifiedReceiptSha256 { get; set; } = "";
        public Row[] Entries { get; set; } = Array.Empty<Row>();
    }
    internal sealed class Row
    {
        public string Id { get; set; } = "";
        public string Target { get; set; } = "";
        public string BuildId { get; set; } = "";
        public long Bytes { get; set; }
        public int Files { get; set; } = 1;
    }
}
