/*
 * Builds the list of SourceRule records that describe which original files a user must supply for
 * each catalog title on each device. LoadAll runs Load once per device and prefixes each rule id
 * with the device. Load first removes the Teensy Atlantis Basic and Sidewinder titles from its
 * working list. It then sends the rest to LoadCartridge for cartridge runtimes, or to
 * LoadExisting, which branches into LoadC128, LoadAtari or the general library/runtime manifests.
 * Afterwards it appends the rules for the titles it set aside. Every rule comes from JSON read
 * through GameSourceSearch.ReadJson, and malformed or missing metadata stops the load with
 * InvalidDataException, or with a cast or KeyNotFoundException where the code indexes directly.
 */
using System.Collections;
using JalveTo.GameFiles;

namespace RenvoNor;

static class GameSearchCatalog
{
    /// <summary>
    /// The only installed path a Sidewinder conversion may use on any device; the next constant is
    /// a second path accepted only when the device is "rad".
    /// </summary>
    internal const string SidewinderDestination = "Games/Sidewinder/SIDEWIND.MPE";
    internal const string SidewinderRadColorDestination = "Games/Arcade/SidewinderColor+.mpe";
    /// <summary>
    /// Size and SHA-256 of the single acceptable ADF. SidewinderOriginalRule uses the size both as
    /// the rule's byte cap and as the qualified file's length.
    /// </summary>
    internal const long SidewinderAdfBytes = 901_120;
    internal const string SidewinderAdfSha256 =
        "e27fcaeb51a2d333d5de183a8758a1c776177c096d8abb415b604bb8a7494e2d";

    /// <summary>
    /// Forms the device-qualified id that LoadAll gives each rule, e.g. ("teensy", "atlantis")
    /// gives "teensy|atlantis"; SplitGlobalRuleId reverses it.
    /// </summary>
    internal static string GlobalRuleId(string device, string entry)
    {
        return device + "|" + entry;
    }

    /// <summary>
    /// Splits at the first '|', so an entry may itself contain '|'. Returns true only for a known
    /// device and a non-empty entry.
    /// </summary>
    internal static bool SplitGlobalRuleId(string id, out string device, out string entry)
    {
        // A null id is treated as empty. No separator, or one at index 0 (as in "|x"), leaves both
        // outputs empty, so the method returns false.
        int separator = (id ?? "").IndexOf('|');
        device = separator > 0 ? id[..separator] : "";
        entry = separator > 0 ? id[(separator + 1)..] : "";
        return ((ReadOnlySpan<string>)DeviceBackends.Devices).Contains(device) &&
            entry.Length > 0;
    }

    /// <summary>
    /// Walks DeviceBackends.Devices in order and concatenates each device's rules.
    /// </summary>
    internal static List<SourceRule> LoadAll(
        string root, IEnumerable<TitleDefinition> catalog)
    {
        // Materialised once so every device pass sees the same titles, even if the caller's
        // sequence is lazy.
        List<TitleDefinition> titles = catalog.ToList();
        List<SourceRule> rules = [];
        foreach (string device in DeviceBackends.Devices)
        {
            foreach (SourceRule rule in Load(root, titles, device))
            {
                // Load returns plain title ids, so this rewrite is what keeps ids unique when one
                // title is supported by several devices.
                rule.Id = GlobalRuleId(device, rule.Id);
                rules.Add(rule);
            }
        }
        return rules;
    }

    /// <summary>
    /// Only two pairings count as the Sidewinder conversion: "rad-sidewinder" on rad and
    /// "sidewinder" on teensy, and in both cases the title must support the device.
    /// </summary>
    internal static bool IsSidewinderConversion(
        TitleDefinition title, string device)
    {
        return title.Supports(device) && (
            (device == "rad" && title.Id == "rad-sidewinder") ||
            (device == "teensy" && title.Id == "sidewinder"));
    }

    /// <summary>
    /// Accepts exactly one installed path for the device. That path must be SidewinderDestination,
    /// or the color path when the device is rad. OutputName must equal its file name, e.g.
    /// "Games/Sidewinder/SIDEWIND.MPE" requires OutputName "SIDEWIND.MPE". Anything else throws.
    /// </summary>
    internal static string SidewinderOutputPath(
        TitleDefinition title, string device)
    {
        if (!title.InstalledPaths.TryGetValue(device, out string[]? paths) ||
            paths.Length != 1 ||
            (paths[0] != SidewinderDestination &&
                (device != "rad" || paths[0] != SidewinderRadColorDestination)) ||
            title.OutputName != Path.GetFileName(paths[0]))
        {
            throw new InvalidDataException(
                "The Sidewinder conversion destination is invalid.");
        }
        return paths[0];
    }

    internal static SourceRule SidewinderOriginalRule(
        TitleDefinition title, string device)
    {
        // Called before the other checks, so a bad destination is reported with the destination
        // message. Its result also forms the package-hash key below.
        string destination = SidewinderOutputPath(title, device);
        // Each check must hold: the pairing test, one target, entry id "sidewinder", a mandatory
        // single-file source, extensions exactly [".adf"], a positive installed size, and a known
        // package hash under "device:destination" that is 64 hex digits and equals
        // BuildFor(device).
        if (!IsSidewinderConversion(title, device) ||
            title.Targets.Length != 1 ||
            DeviceBackends.EntryId(title, device) != "sidewinder" ||
            title.SourceKind != "file" || title.SourceOptional ||
            title.AcceptsSourceFolder ||
            !((ReadOnlySpan<string>)title.Extensions)
                .SequenceEqual((ReadOnlySpan<string>)[".adf"]) ||
            !title.InstalledBytes.TryGetValue(device, out long expectedPackedBytes) ||
            expectedPackedBytes <= 0 ||
            !title.KnownPackageHashes.TryGetValue(
                device + ":" + destination, out string? expectedPackageHash) ||
            expectedPackageHash.Length != 64 ||
            !expectedPackageHash.All(Uri.IsHexDigit) ||
            title.BuildFor(device) != expectedPackageHash)
        {
            throw new InvalidDataException(
                "The Sidewinder conversion entry is invalid.");
        }
        // The rule accepts only the one ADF defined by the constants, whatever the title's own
        // size data says. The extension is stored without the dot, as the other rules here do.
        return new()
        {
            Id = title.Id,
            Title = title.Title,
            Extensions = ["adf"],
            FileType = "sidewinder-adf",
            MaximumBytes = SidewinderAdfBytes,
            QualifiedFiles =
            [
                new SourceFile
                {
                    Bytes = SidewinderAdfBytes,
                    Hash = SidewinderAdfSha256
                }
            ]
        };
    }

    internal static List<SourceRule> Load(
        string root, IEnumerable<TitleDefinition> catalog, string device)
    {
        // A private copy, so the Remove calls below do not touch the caller's catalog.
        List<TitleDefinition> titles = catalog.ToList();
        // SingleOrDefault throws if two titles match, so at most one such title is allowed per
        // device; the same holds for the Sidewinder lookup.
        TitleDefinition? teensyAtlantisBasic = titles.SingleOrDefault(title =>
            TeensyAtlantisBasic.IsEntry(title.Id, device) && title.Supports(device));
        if (teensyAtlantisBasic is not null)
        {
            // Removed so the generic loaders never see it; its rule is appended separately further
            // down.
            titles.Remove(teensyAtlantisBasic);
        }
        TitleDefinition? sidewinder = titles.SingleOrDefault(
            title => IsSidewinderConversion(title, device));
        if (sidewinder is not null)
        {
            titles.Remove(sidewinder);
        }
        // On a5200pico, a catalog with no title that needs a source returns no rules before any
        // backend file is read.
        if (device == "a5200pico" && !titles.Any(title =>
            title.Supports(device) && title.SourceKind != "none"))
        {
            return [];
        }
        if (DeviceBackends.IsCartridgeRuntime(device))
        {
            // Cartridge devices take all remaining rules from source-rules.json; the Sidewinder
            // rule, if any, goes at the end.
            var cartridgeRules = LoadCartridge(root, titles, device);
            if (sidewinder is not null)
            {
                cartridgeRules.Add(SidewinderOriginalRule(sidewinder, device));
            }
            return cartridgeRules;
        }
        // The next three lookups run only on teensy; on other devices they stay null and exclude
        // nothing from LoadExisting.
        TitleDefinition? teensySpaceAce = device == "teensy"
            ? titles.SingleOrDefault(title =>
                title.Id == "teensy-space-ace" && title.Supports(device))
            : null;
        TitleDefinition? teensyMonkey2 = device == "teensy"
            ? titles.SingleOrDefault(title =>
                title.Id == "monkey2" && title.Supports(device))
            : null;
        // Only the Atlantis build whose teensy install includes the PCM music file takes the
        // originals path below.
        TitleDefinition? teensyAtlantis = device == "teensy"
            ? titles.SingleOrDefault(title =>
                title.Id == "atlantis" && title.Supports(device) &&
                title.InstalledPaths.TryGetValue(device, out string[]? paths) &&
                paths.Contains("Games/Atlantis PCM/MUSIC.PCM"))
            : null;
        // The generic loader gets every title except kungfu-backend titles and the three Teensy
        // specials, because each of those gets a hand-built rule further down.
        List<SourceRule> rules = LoadExisting(
            root,
            titles.Where(title => title.BackendRoot != "platforms/kungfu" &&
                title != teensySpaceAce && title != teensyMonkey2 &&
                title != teensyAtlantis),
            device);
        if (teensyAtlantisBasic is not null)
        {
            rules.Add(TeensyAtlantisBasic.OriginalRule(teensyAtlantisBasic.Title));
        }
        if (sidewinder is not null)
        {
            rules.Add(SidewinderOriginalRule(sidewinder, device));
        }
        // Handles Monkey 2 and Atlantis. Each reads the same metadata file under the device root,
        // checks its format, and takes its "files" list keyed by the title id.
        foreach (TitleDefinition original in new[] { teensyMonkey2, teensyAtlantis }
            .Where(title => title is not null))
        {
            Dictionary<string, object?> metadata = GameSourceSearch.ReadJson(
                Path.Combine(DeviceBackends.Root(root, device),
                    "next-teensy-source-rules.json"));
            if (GameSourceSearch.Text(metadata, "format") !=
                "mpe-next-teensy-originals-1")
            {
                throw new InvalidDataException(
                    "The Teensy original-file rules are invalid.");
            }
            SourceRule rule = new()
            {
                Id = original!.Id,
                Title = original.Title
            };
            // Passing false means these rows must not carry a "path". A missing id key or "files"
            // key throws from the dictionary indexer.
            rule.Editions.Add(QualifiedFiles(
                ((Dictionary<string, object?>)metadata[original.Id]!)["files"]!,
                original.Id, false));
            rules.Add(rule);
        }
        if (teensySpaceAce is not null)
        {
            // Teensy Space Ace takes its originals rule from the rad cartridge metadata for
            // "rad-space-ace" in the embedded catalog. Only the id and title are swapped, so the
            // file requirements are identical.
            TitleDefinition radSpaceAce = EmbeddedCatalog.Titles()
                .Single(title => title.Id == "rad-space-ace" &&
                    title.Supports("rad"));
            SourceRule rule = LoadCartridge(root, [radSpaceAce], "rad").Single();
            rule.Id = teensySpaceAce.Id;
            rule.Title = teensySpaceAce.Title;
            rules.Add(rule);
        }
        // Kungfu-backend titles get an archive rule capped at 4 MiB and 128 members, with
        // ArchiveMembersByName off.
        foreach (TitleDefinition title in titles.Where(title =>
            title.Supports(device) && title.BackendRoot == "platforms/kungfu"))
        {
            DeviceBackends.EntryId(title, device);
            Dictionary<string, object?> metadata = GameSourceSearch.ReadJson(
                Path.Combine(root, "kungfu-originals.json"));
            SourceRule rule = new()
            {
                Id = title.Id,
                Title = title.Title,
                Archive = true,
                ArchiveMembersByName = false,
                MaximumBytes = 4 * 1024 * 1024,
                MaximumMembers = 128
            };
            // Only rows flagged "required" become part of the single edition, each matched by
            // SHA-1 of the stated name and size.
            rule.Editions.Add(((IList)metadata["roms"]!)
                .Cast<Dictionary<string, object?>>()
                .Where(row => Convert.ToBoolean(row["required"]))
                .Select(row => new SourceFile
                {
                    Name = GameSourceSearch.Text(row, "name"),
                    Bytes = Convert.ToInt64(row["bytes"]),
                    Hash = GameSourceSearch.Text(row, "sha1"),
                    Algorithm = "SHA1"
                }).ToArray());
            rules.Add(rule);
        }
        return rules;
    }

    static List<SourceRule> LoadCartridge(
        string payload, IEnumerable<TitleDefinition> catalog, string device)
    {
        // The parameter is the payload root. The device backend folder derived from it is where
        // source-rules.json and any AGI profile path are resolved.
        string root = DeviceBackends.Root(payload, device);
        Dictionary<string, object?> metadata = GameSourceSearch.ReadJson(
            Path.Combine(root, "source-rules.json"));
        // The document must declare the cartridge format and name this device as its target, so
        // one device's rules cannot be loaded for another.
        if (GameSourceSearch.Text(metadata, "format") !=
                "mpe-cartridge-originals-1" ||
            GameSourceSearch.Text(metadata, "target") != device)
        {
            throw new InvalidDataException(
                "The selected cartridge's original-file rules are invalid.");
        }
        Dictionary<string, object?> entries =
            (Dictionary<string, object?>)metadata["entries"]!;
        List<SourceRule> rules = [];
        foreach (TitleDefinition title in catalog.Where(item =>
            item.Supports(device) && item.SourceKind != "none"))
        {
            // Rules are looked up by the title's entry id for this device, not by title id. Every
            // supported title that needs a source must have one.
            string entry = DeviceBackends.EntryId(title, device);
            if (!entries.TryGetValue(entry, out object? value))
            {
                throw new InvalidDataException(
                    "Original-file rules are missing for " + title.Title + ".");
            }
            Dictionary<string, object?> rule = (Dictionary<string, object?>)value!;
            SourceRule source;
            switch (GameSourceSearch.Text(rule, "kind"))
            {
                // "file": any one listed edition (size plus SHA-256) qualifies. At least one
                // extension and one edition are required.
                case "file":
                    source = new()
                    {
                        Extensions = ((IList)rule["extensions"]!)
                            .Cast<string>().ToArray(),
                        MaximumBytes = Convert.ToInt64(rule["maximumBytes"])
                    };
                    source.QualifiedFiles = ((IList)rule["editions"]!)
                        .Cast<Dictionary<string, object?>>()
                        .Select(edition => new SourceFile
                        {
                            Bytes = Convert.ToInt64(edition["bytes"]),
                            Hash = GameSourceSearch.Text(edition, "sha256")
                        })
                        .ToArray();
                    if (source.Extensions.Length == 0 || source.QualifiedFiles.Length == 0)
                    {
                        throw new InvalidDataException(
                            "A supported original file is required.");
                    }
                    break;
                // "inherit": reuses the rule of another title on teensy or a8pico by running Load
                // for just that title. Both Single calls require exactly one match and exactly one
                // resulting rule.
                case "inherit":
                    string sourceDevice = GameSourceSearch.Text(rule, "device");
                    if (sourceDevice is not "teensy" and not "a8pico")
                    {
                        throw new InvalidDataException(
                            "Invalid original-edition mapping.");
                    }
                    string sourceId = GameSourceSearch.Text(rule, "entry");
                    TitleDefinition originalTitle = EmbeddedCatalog.Titles().Single(
                        item => item.Id == sourceId && item.Supports(sourceDevice));
                    source = Load(payload, [originalTitle], sourceDevice).Single();
                    break;
                // "agi": the profile path is resolved under the device root through
                // FileIntegrity.ChildPath.
                case "agi":
                    source = GameSourceSearch.AgiRule(
                        title.Id,
                        title.Title,
                        GameSourceSearch.ReadJson(
                            FileIntegrity.ChildPath(
                                root, GameSourceSearch.Text(rule, "profile"))),
                        false);
                    break;
                // "folder": every edition is a set of 1 to 64 named files. Names must be bare,
                // with no '/', '\\' or ':', and unique ignoring case. Sizes must be non-negative,
                // and each hash must be 64 hex digits in either case.
                case "folder":
                    source = new SourceRule();
                    foreach (object? edition in (IList)rule["editions"]!)
                    {
                        SourceFile[] files = ((IList)((Dictionary<string, object?>)edition!)["files"]!)
                            .Cast<Dictionary<string, object?>>()
                            .Select(file => new SourceFile
                            {
                                Name = GameSourceSearch.Text(file, "name"),
                                Bytes = Convert.ToInt64(file["bytes"]),
                                Hash = GameSourceSearch.Text(file, "sha256")
                            })
                            .ToArray();
                        if (files.Length == 0 || files.Length > 64 ||
                            files.Any(file => string.IsNullOrWhiteSpace(file.Name) ||
                                Path.GetFileName(file.Name) != file.Name ||
                                file.Name.IndexOfAny(['/', '\\', ':']) >= 0 ||
                                file.Bytes < 0 || file.Hash.Length != 64 ||
                                file.Hash.Any(c => !Uri.IsHexDigit(c))) ||
                            files.Select(file => file.Name)
                                .Distinct(StringComparer.OrdinalIgnoreCase).Count()
                                != files.Length)
                        {
                            throw new InvalidDataException(
                                "The supported original-folder specification is invalid.");
                        }
                        source.Editions.Add(files);
                    }
                    // Between one and eight folder editions are allowed.
                    if (source.Editions.Count == 0 || source.Editions.Count > 8)
                    {
                        throw new InvalidDataException(
                            "A supported original folder is required.");
                    }
                    break;
                default:
                    throw new InvalidDataException(
                        "The selected original-file rule is unsupported.");
            }
            // Set last so an inherited rule carries this title's id and title rather than the
            // source title's.
            source.Id = title.Id;
            source.Title = title.Title;
            rules.Add(source);
        }
        return rules;
    }

    static List<SourceRule> LoadExisting(
        string root, IEnumerable<TitleDefinition> catalog, string device)
    {
        // teensy128 and Atari devices use their own metadata layouts; every other device continues
        // below.
        if (device == "teensy128")
        {
            return LoadC128(
                DeviceBackends.Root(root, device), catalog, device);
        }
        if (DeviceBackends.IsAtari(device))
        {
            List<SourceRule> atariRules = [];
            // Atari titles are grouped by backend folder, and each group reads its profiles from
            // its own subfolder of the payload root.
            foreach (IGrouping<string, TitleDefinition> group in catalog
                .Where(item => item.Supports(device))
                .GroupBy(item => item.BackendRoot))
            {
                atariRules.AddRange(LoadAtari(
                    FileIntegrity.ChildPath(root, group.Key), group, device));
            }
            return atariRules;
        }
        // Read from the payload root before root is reassigned below. The file is optional; when
        // it is absent, editions stays null and the runtime or fingerprint data is used instead.
        string editionMetadataPath = Path.Combine(
            root, "qualified-game-search-editions.json");
        Dictionary<string, object?>? editions = null;
        if (File.Exists(editionMetadataPath))
        {
            Dictionary<string, object?> editionDocument = GameSourceSearch.ReadJson(
                editionMetadataPath);
            if (GameSourceSearch.Text(editionDocument, "format") !=
                "qualified-game-search-editions-1")
            {
                throw new InvalidDataException(
                    "Game search edition metadata is unsupported.");
            }
            editions = (Dictionary<string, object?>)editionDocument["entries"]!;
        }
        // From here on, root is the device backend folder, and the later library, runtime and
        // fingerprint paths are relative to it.
        root = DeviceBackends.Root(root, device);
        // Keyed by "id"; a duplicate id makes ToDictionary throw.
        Dictionary<string, Dictionary<string, object?>> library = ((IList)
            GameSourceSearch.ReadJson(Path.Combine(root, "library-catalog.json"))
            ["entries"]!).Cast<Dictionary<string, object?>>()
            .ToDictionary(row => GameSourceSearch.Text(row, "id"));
        Dictionary<string, object?> runtime = (Dictionary<string, object?>)
            GameSourceSearch.ReadJson(
                Path.Combine(root, "games/runtime/manifest.json"))["games"]!;
        List<SourceRule> rules = [];
        foreach (TitleDefinition title in catalog.Where(
            item => item.Supports(device) && item.SourceKind != "none"))
        {
            // Each supported title that needs a source must have a library row, or the indexer
            // throws.
            Dictionary<string, object?> row = library[title.Id];
            // A row with a "profile" becomes an AGI rule and skips all other handling.
            if (row.ContainsKey("profile"))
            {
                rules.Add(GameSourceSearch.AgiRule(
                    title.Id,
                    title.Title,
                    GameSourceSearch.ReadJson(
                        FileIntegrity.ChildPath(
                            root, GameSourceSearch.Text(row, "profile"))),
                    false));
                continue;
            }
            SourceRule rule = new()
            {
                Id = title.Id,
                Title = title.Title
            };
            // These arcade titles are matched by ROM list from the runtime manifest. The cap is 32
            // MiB for Street Fighter 2 and 16 MiB for the rest, and ROM names are enforced only
            // for Gauntlet.
            if (title.Id is "gauntlet" or "double-dragon" or
                "cannonball" or "space-harrier" or "street-fighter-2")
            {
                Dictionary<string, object?> arcadeRow =
                    (Dictionary<string, object?>)runtime[title.Id]!;
                rule.MaximumBytes = title.Id == "street-fighter-2"
                    ? 32 * 1024 * 1024 : 16 * 1024 * 1024;
                rule.ArcadeRequireNames = title.Id == "gauntlet";
                rule.ArcadeRoms = ((IList)arcadeRow["arcadeRomFiles"]!)
                    .Cast<Dictionary<string, object?>>()
                    .Select(file => new SourceFile
                    {
                        Name = GameSourceSearch.Text(file, "name"),
                        Hash = GameSourceSearch.Text(file, "sha256"),
                        Bytes = Convert.ToInt64(file["bytes"])
                    })
                    .ToArray();
                rules.Add(rule);
                continue;
            }
            // Titles with extensions get an extension-and-size rule. Extensions are stored without
            // the dot and lowercased, e.g. ".SMS" becomes "sms".
            if (title.Extensions.Length != 0)
            {
                rule.Extensions = title.Extensions
                    .Select(value => value.TrimStart('.').ToLowerInvariant())
                    .ToArray();
                // zipzork reads its cap from "maximumStoryBytes"; other titles use
                // "maximumRomBytes". A per-target entry for this device below replaces either.
                if (row.TryGetValue(title.Id == "zipzork"
                    ? "maximumStoryBytes" : "maximumRomBytes", out object? value))
                {
                    rule.MaximumBytes = Convert.ToInt64(value!);
                }
                if (row.TryGetValue("maximumRomBytesByTarget", out value))
                {
                    Dictionary<string, object?> limits =
                        (Dictionary<string, object?>)value!;
                    if (limits.ContainsKey(device))
                    {
                        rule.MaximumBytes = Convert.ToInt64(limits[device]);
                    }
                }
                if (title.Id == "zipzork")
                {
                    rule.FileType = "story";
                }
                if (rule.Editions.Count > 0 || rule.Extensions.Length != 0)
                {
                    rules.Add(rule);
                }
                continue;
            }
            // Titles missing from the runtime manifest get no rule.
            if (!runtime.ContainsKey(title.Id))
            {
                continue;
            }
            Dictionary<string, object?> runtimeRow =
                (Dictionary<string, object?>)runtime[title.Id]!;
            // Edition sources in priority order: the qualified-editions file, then the manifest's
            // "sourceFiles", then the fingerprint file.
            if (editions is not null &&
                editions.TryGetValue(title.Id, out object? qualifiedEditions))
            {
                Dictionary<string, object?> metadata =
                    (Dictionary<string, object?>)qualifiedEditions!;
                // An entry that does not list this device among its targets yields no rule for the
                // title.
                if (!((IList)metadata["targets"]!).Cast<string>().Contains(device))
                {
                    continue;
                }
                if (title.Id == "wing-commander")
                {
                    // Must run before the editions are parsed, because it sets
                    // WingCommanderLayout, which makes QualifiedFiles require and check relative
                    // paths.
                    ConfigureWingCommander(rule, metadata);
                }
                foreach (Dictionary<string, object?> edition in
                    (IList)metadata["editions"]!)
                {
                    rule.Editions.Add(QualifiedFiles(
                        edition["files"]!, title.Id, rule.WingCommanderLayout));
                }
                if (rule.Editions.Count == 0)
                {
                    throw new InvalidDataException(
                        "Game search requires a qualified original edition: " +
                        title.Title);
                }
            }
            else if (runtimeRow.TryGetValue("sourceFiles", out object? original))
            {
                if (title.Id == "wing-commander")
                {
                    ConfigureWingCommander(rule, runtimeRow);
                    rule.Editions.Add(QualifiedFiles(original!, title.Id, true));
                }
                else
                {
                    // For Another World, the file named "another" (any case) is matched by name
                    // only, with an empty hash and size -1. Other rows get size -1 when "bytes" is
                    // absent.
                    rule.Editions.Add(((IList)original!)
                        .Cast<Dictionary<string, object?>>()
                        .Select(file =>
                        {
                            string name = GameSourceSearch.Text(file, "name");
                            bool another = title.Id == "another-world" &&
                                name.Equals("another", StringComparison.OrdinalIgnoreCase);
                            return new SourceFile
                            {
                                Name = name,
                                Hash = another ? "" : GameSourceSearch.Text(file, "sha256"),
                                Bytes = !another && file.ContainsKey("bytes")
                                    ? Convert.ToInt64(file["bytes"]) : -1
                            };
                        }).ToArray());
                }
            }
            else
            {
                // The fingerprint file must have an entry for the title, but an edition is added
                // only when that entry lists "files".
                Dictionary<string, object?> fingerprint = (Dictionary<string, object?>)
                    GameSourceSearch.ReadJson(Path.Combine(
                        root, "game-search-fingerprints.json"))[title.Id]!;
                if (fingerprint.ContainsKey("files"))
                {
                    rule.Editions.Add(GameSourceSearch.HashFiles(
                        fingerprint["files"]!,
                        GameSourceSearch.Text(fingerprint, "algorithm")));
                }
            }
            if (title.Id == "kyrandia" || title.Id == "another-world")
            {
                // Adds a further single-file edition matched by the manifest's reference content
                // hash under a fixed name.
                rule.Editions.Add(
                [
                    new SourceFile
                    {
                        Name = title.Id == "kyrandia" ? "KYRANDIA.KYR" : "ANOTHER.AWP",
                        Hash = GameSourceSearch.Text(
                            runtimeRow, "referenceContentSha256")
                    }
                ]);
            }
            if (title.Id == "loom")
            {
                AddLoomEditions(rule, runtimeRow);
            }
            if (title.Id == "another-world")
            {
                // Each variant adds two editions. The first is a copy of edition 0 with same-named
                // files replaced by the variant's hashes and sizes (case-sensitive name lookup).
                // The second is a single ANOTHER.AWP matched by the variant's content hash.
                foreach (Dictionary<string, object?> edition in (IList)
                    GameSourceSearch.ReadJson(Path.Combine(
                        root, "backend/another-world-editions.json"))["variants"]!)
                {
                    Dictionary<string, Dictionary<string, object?>> overrides =
                        ((IList)edition["sourceFiles"]!)
                        .Cast<Dictionary<string, object?>>()
                        .ToDictionary(row => GameSourceSearch.Text(row, "name"));
                    rule.Editions.Add(rule.Editions[0]
                        .Select(file => overrides.TryGetValue(
                            file.Name, out Dictionary<string, object?>? replacement)
                            ? new SourceFile
                            {
                                Name = file.Name,
                                Hash = GameSourceSearch.Text(replacement, "sha256"),
                                Bytes = Convert.ToInt64(replacement["bytes"])
                            } : file).ToArray());
                    rule.Editions.Add(
                    [
                        new SourceFile
                        {
                            Name = "ANOTHER.AWP",
                            Hash = GameSourceSearch.Text(edition, "contentSha256")
                        }
                    ]);
                }
            }
            // A rule with neither editions nor extensions would match nothing, so it is dropped.
            if (rule.Editions.Count > 0 || rule.Extensions.Length != 0)
            {
                rules.Add(rule);
            }
        }
        return rules;
    }

    static List<SourceRule> LoadC128(
        string root, IEnumerable<TitleDefinition> catalog, string device)
    {
        // Reads c128-runtime.json from the device root and requires the expected format string.
        Dictionary<string, object?> document = GameSourceSearch.ReadJson(
            Path.Combine(root, "c128-runtime.json"));
        if (GameSourceSearch.Text(document, "format") !=
            "mpe.teensy-c128-runtime-inputs.v1")
        {
            throw new InvalidDataException(
                "The C128 library metadata is unsupported.");
        }
        Dictionary<string, object?> entries = (Dictionary<string, object?>)
            document["entries"]!;
        List<SourceRule> rules = [];
        foreach (TitleDefinition title in catalog.Where(
            item => item.Supports(device) && item.SourceKind != "none"))
        {
            // Every supported title that needs a source must have an entry, or the indexer throws.
            Dictionary<string, object?> row =
                (Dictionary<string, object?>)entries[title.Id]!;
            string profile = GameSourceSearch.Text(row, "profile");
            // A non-empty profile makes an AGI rule, resolved under the device root.
            if (!string.IsNullOrEmpty(profile))
            {
                rules.Add(GameSourceSearch.AgiRule(
                    title.Id,
                    title.Title,
                    GameSourceSearch.ReadJson(
                        FileIntegrity.ChildPath(root, profile)),
                    false));
                continue;
            }
            SourceRule rule = new()
            {
                Id = title.Id,
                Title = title.Title
            };
            // c128-outrun is matched by arcade ROM list with a 16 MiB cap. Every other title gets
            // one edition from "originalFiles", and the rule is added even when that list is
            // empty.
            if (title.Id == "c128-outrun")
            {
                rule.MaximumBytes = 16 * 1024 * 1024;
                rule.ArcadeRoms = ((IList)row["arcadeRomFiles"]!)
                    .Cast<Dictionary<string, object?>>()
                    .Select(row => new SourceFile
                    {
                        Name = GameSourceSearch.Text(row, "name"),
                        Hash = GameSourceSearch.Text(row, "sha256"),
                        Bytes = Convert.ToInt64(row["bytes"])
                    }).ToArray();
            }
            else
            {
                rule.Editions.Add(((IList)row["originalFiles"]!)
                    .Cast<Dictionary<string, object?>>()
                    .Select(row => new SourceFile
                    {
                        Name = GameSourceSearch.Text(row, "name"),
                        Hash = GameSourceSearch.Text(row, "sha256"),
                        Bytes = Convert.ToInt64(row["bytes"])
                    }).ToArray());
            }
            rules.Add(rule);
        }
        return rules;
    }

    static void ConfigureWingCommander(
        SourceRule rule, Dictionary<string, object?> metadata)
    {
        // Only the DOS folder layout is accepted.
        if (GameSourceSearch.Text(metadata, "layout") != "wing-commander-dos")
        {
            throw new InvalidDataException(
                "Wing Commander requires its qualified DOS folder layout.");
        }
        // Set before the early return, so QualifiedFiles still enforces Wing Commander paths when
        // no archive list exists.
        rule.WingCommanderLayout = true;
        // The archive list is read from "archives", or from "sourceArchives" when that key is
        // absent.
        object? archiveRows = metadata.TryGetValue("archives", out object? current)
            ? current : metadata.TryGetValue("sourceArchives", out object? compatibility)
                ? compatibility : null;
        if (archiveRows is null)
        {
            return;
        }
        rule.QualifiedArchives = ((IList)archiveRows)
            .Cast<Dictionary<string, object?>>()
            .Select(row =>
            {
                string hash = GameSourceSearch.Text(row, "sha256");
                long bytes = Convert.ToInt64(row["bytes"]);
                // Each archive must be 22 bytes to 64 MiB and carry a lowercase 64-digit SHA-256.
                if (bytes < 22 || bytes > 64L * 1024 * 1024 ||
                    !System.Text.RegularExpressions.Regex.IsMatch(
                        hash, "^[a-f0-9]{64}$"))
                {
                    throw new InvalidDataException(
                        "Wing Commander original ZIP fingerprints are invalid.");
                }
                return new SourceFile { Hash = hash, Bytes = bytes };
            })
            .ToArray();
        // Checked after every row has been parsed, so a bad row is reported before an overlong
        // list.
        if (rule.QualifiedArchives.Length > 8)
        {
            throw new InvalidDataException(
                "Too many Wing Commander original ZIP editions.");
        }
    }

    static SourceFile[] QualifiedFiles(
        object rows, string id, bool wingCommander = false)
    {
        // Shared by every row of this call, so duplicate names within one edition (ignoring case)
        // are rejected. Separate calls do not share it.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        SourceFile[] files = ((IList)rows).Cast<Dictionary<string, object?>>()
            .Select(row => new
            {
                Name = GameSourceSearch.Text(row, "name"),
                Hash = GameSourceSearch.Text(row, "sha256"),
                Path = GameSourceSearch.Text(row, "path"),
                HasBytes = row.ContainsKey("bytes"),
                Bytes = row.ContainsKey("bytes") ? Convert.ToInt64(row["bytes"]) : -1
            })
            .Select(file =>
            {
                // A name must be non-empty, not "." or "..", and free of '/', '\\' and NUL. Any
                // stated size must be non-negative, and the hash must be a lowercase 64-digit
                // SHA-256.
                if (string.IsNullOrEmpty(file.Name) || file.Name == "." ||
                    file.Name == ".." || file.Name.IndexOfAny(['/', '\\', '\0']) >= 0 ||
                    !seen.Add(file.Name) ||
                    (file.HasBytes && file.Bytes < 0 ||
                    !System.Text.RegularExpressions.Regex.IsMatch(
                        file.Hash, "^[a-f0-9]{64}$")))
                {
                    throw new InvalidDataException(
                        "Game search original-file fingerprints are invalid: " + id);
                }
                // In Wing Commander mode, a size is required and the name and path must pass
                // ValidWingCommanderPath. Otherwise any path at all is rejected.
                if (wingCommander
                    ? file.Bytes < 0 ||
                        !GameSourceSearch.ValidWingCommanderPath(file.Name, file.Path)
                    : file.Path.Length > 0)
                {
                    throw new InvalidDataException(
                        "Game search original-file paths are invalid: " + id);
                }
                // Another World's "another" file keeps only its name: an empty hash and size -1,
                // the same as in LoadExisting.
                bool another = id == "another-world" &&
                    file.Name.Equals("another", StringComparison.OrdinalIgnoreCase);
                return new SourceFile
                {
                    Name = file.Name,
                    Hash = another ? "" : file.Hash,
                    Bytes = !another && file.HasBytes
                        ? file.Bytes : -1,
                    RelativePath = file.Path
                };
            }).ToArray();
        // The lazy Select runs inside ToArray, so validation errors surface there; this check
        // follows it.
        if (files.Length == 0)
        {
            throw new InvalidDataException(
                "Game search requires original-file fingerprints: " + id);
        }
        // A Wing Commander edition must include the WC.EXE path and at least one path under
        // "GAMEDAT/" (case-sensitive).
        if (wingCommander &&
            (!files.Any(file => file.RelativePath == "WC.EXE") ||
             !files.Any(file => file.RelativePath.StartsWith(
                "GAMEDAT/", StringComparison.Ordinal))))
        {
            throw new InvalidDataException(
                "Wing Commander requires WC.EXE and GAMEDAT fingerprints.");
        }
        return files;
    }

    static List<SourceRule> LoadAtari(
        string root, IEnumerable<TitleDefinition> catalog, string device)
    {
        List<SourceRule> rules = [];
        foreach (TitleDefinition title in catalog.Where(
            item => item.Supports(device) && item.SourceKind != "none"))
        {
            string entry = DeviceBackends.EntryId(title, device);
            // The profile path is the title's own Profile, or "profiles/<entry>.json", resolved
            // under this backend folder.
            string path = FileIntegrity.ChildPath(
                root,
                string.IsNullOrEmpty(title.Profile)
                    ? "profiles/" + entry + ".json" : title.Profile);
            // Game Gear gets a fixed .gg rule capped at 1 MiB, whether or not a profile exists.
            if (entry == "gamegear")
            {
                rules.Add(new()
                {
                    Id = title.Id,
                    Title = title.Title,
                    Extensions = ["gg"],
                    MaximumBytes = 1024 * 1024,
                    FileType = "gamegear"
                });
                continue;
            }
            // These arcade entries use an archive rule only when their profile file exists. Member
            // matching, size and member caps come from the profile, and each "romEditions" list
            // becomes one edition.
            if (entry is "gauntlet" or "double-dragon" or "cannonball" &&
                File.Exists(path))
            {
                Dictionary<string, object?> metadata = GameSourceSearch.ReadJson(path);
                SourceRule rule = new()
                {
                    Id = title.Id,
                    Title = title.Title,
                    Archive = true,
                    ArchiveMembersByName = Convert.ToBoolean(
                        metadata["archiveMembersByName"]),
                    MaximumBytes = Convert.ToInt64(
                        metadata["maximumArchiveBytes"]),
                    MaximumMembers = Convert.ToInt32(metadata["maximumMembers"])
                };
                foreach (IList edition in (IList)metadata["romEditions"]!)
                {
                    rule.Editions.Add(edition.Cast<Dictionary<string, object?>>()
                        .Select(file => new SourceFile
                        {
                            Name = Convert.ToString(file["name"])!,
                            Bytes = Convert.ToInt64(file["bytes"]),
                            Hash = Convert.ToString(file["sha256"])!
                        }).ToArray());
                }
                rules.Add(rule);
                continue;
            }
            // These named entries, or any title whose profile is under "profiles/agi-plus-", take
            // a single SHA-256 edition from "sourceFiles" when the profile exists. Loom then adds
            // its extra editions.
            if ((entry is "loom" or "sq3" or "monkey" or "sq3-sci" or
                "monkey-native" ||
                (title.Profile ?? "").StartsWith(
                    "profiles/agi-plus-", StringComparison.Ordinal)) &&
                File.Exists(path))
            {
                Dictionary<string, object?> metadata = GameSourceSearch.ReadJson(path);
                SourceRule rule = new()
                {
                    Id = title.Id,
                    Title = title.Title
                };
                rule.Editions.Add(((IList)metadata["sourceFiles"]!)
                    .Cast<Dictionary<string, object?>>()
                    .Select(file => new SourceFile
                    {
                        Name = Convert.ToString(file["name"])!,
                        Bytes = Convert.ToInt64(file["bytes"]),
                        Hash = Convert.ToString(file["sha256"])!,
                        Algorithm = "SHA256"
                    }).ToArray());
                if (entry == "loom")
                {
                    AddLoomEditions(rule, metadata);
                }
                rules.Add(rule);
                continue;
            }
            // Any other existing profile is read as an AGI profile.
            if (File.Exists(path))
            {
                rules.Add(GameSourceSearch.AgiRule(
                    title.Id, title.Title, GameSourceSearch.ReadJson(path), false));
            }
            else if (entry == "atari7800")
            {
                // Without a profile, atari7800 accepts a78 and rom, plus a52 only if the title
                // lists it. The cap is 128 + 512 × 1024 = 524,416 bytes. Any other entry without a
                // profile gets no rule.
                rules.Add(new()
                {
                    Id = title.Id,
                    Title = title.Title,
                    Extensions = title.Extensions.Select(value => value.TrimStart('.'))
                        .Contains("a52")
                        ? ["a78", "rom", "a52"]
                        : ["a78", "rom"],
                    MaximumBytes = 128 + 512 * 1024,
                    FileType = "7800"
                });
            }
        }
        return rules;
    }

    /// <summary>
    /// Appends one edition per element of the profile's "editions", taken from each element's
    /// "sourceFiles", after any editions already present. With no "editions" key, nothing changes.
    /// LoadExisting and LoadAtari both call it.
    /// </summary>
    static void AddLoomEditions(SourceRule rule, Dictionary<string, object?> profile)
    {
        if (!profile.TryGetValue("editions", out object? value))
        {
            return;
        }
        foreach (Dictionary<string, object?> edition in (IList)value!)
        {
            rule.Editions.Add(((IList)edition["sourceFiles"]!)
                .Cast<Dictionary<string, object?>>()
                .Select(file => new SourceFile
                {
                    Name = GameSourceSearch.Text(file, "name"),
                    Hash = GameSourceSearch.Text(file, "sha256"),
                    Bytes = Convert.ToInt64(file["bytes"])
                }).ToArray());
        }
    }
}
