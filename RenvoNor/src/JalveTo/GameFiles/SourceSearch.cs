/*
 * Provides a path test for macOS metadata entries, plus plain data classes for source rules, their
 * expected files, matches and search totals. The classes carry only fields and defaults, and their
 * only behaviour is SourceMatch showing its path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.Linq;
using IOPath=System.IO.Path;

namespace JalveTo.GameFiles
{
    internal static class MacMetadataPaths
    {
        internal static bool IsMetadata(string path)
        {
            // Null becomes empty, backslashes become slashes, and the path is split into segments.
            // It counts as metadata when any segment starts with "._" (case-sensitive) or equals
            // .DS_Store, __MACOSX or .AppleDouble in any case. For example, "Disk\__MACOSX\x.bin"
            // gives true, while "Disk/a._b" gives false because the prefix must start the segment.
            return (path??"").Replace('\\','/').Split('/').Any(part =>
                part.StartsWith("._",StringComparison.Ordinal) ||
                part.Equals(".DS_Store",StringComparison.OrdinalIgnoreCase) ||
                part.Equals("__MACOSX",StringComparison.OrdinalIgnoreCase) ||
                part.Equals(".AppleDouble",StringComparison.OrdinalIgnoreCase));
        }
    }
}
namespace JalveTo.GameFiles
{
    internal sealed class SourceFile { public string Name; public string Hash=""; public string Algorithm="SHA256"; public string RelativePath=""; public long Bytes=-1; }
    internal sealed class SourceRule
    {
        public string Id;
        public string Title;
        public bool ExactAgiSet;
        public bool Archive;
        public bool ArchiveMembersByName;
        public bool WingCommanderLayout;
        public bool ArcadeRequireNames;
        public string[] Extensions=new string[0];
        /// <summary>
        /// Defaults to long.MaxValue, so no size cap applies unless a rule sets one.
        /// </summary>
        public long MaximumBytes=long.MaxValue;
        public string FileType="";
        public SourceFile[] QualifiedArchives=new SourceFile[0];
        public SourceFile[] QualifiedFiles=new SourceFile[0];
        public int MaximumMembers=1024;
        public readonly List<SourceFile[]> Editions=new List<SourceFile[]>();
        public SourceFile[] ArcadeRoms=new SourceFile[0];
    }
    internal sealed class SourceMatch
    {
        public string Id,Title,Path;
        /// <summary>
        /// Returns only the path, so a list that shows matches displays the path text.
        /// </summary>
        public override string ToString() { return Path; }
    }
    internal sealed class SourceSearchResult
    {
        public int FoldersScanned,FoldersSkipped;
        public readonly List<SourceMatch> Matches=new List<SourceMatch>();
        public readonly List<SourceMatch> RejectedRemembered=new List<SourceMatch>();
    }
}
