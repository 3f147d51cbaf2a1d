/*
 * Models the disk-space picture for a chosen set of titles in bytes and turns it into status text.
 * Callers fill the public fields, and the derived properties work out the space left, any
 * shortfall against RequiredBytes, and whether the set fits.
 */
using System;

namespace RenvoNor
{
    // Byte-denominated space model for a selected title set. Binary megabytes are
    // shown consistently: name says MB but the conversion is 1,048,576 bytes.
    internal sealed class InstallSpace
    {
        internal long FreeBytes;
        internal long WriteBytes;
        internal long RemoveBytes;
        internal long GrowthBytes;
        internal long RequiredBytes;
        internal long WorkingBytes;
        internal int Installs; internal int Updates; internal int Removals;
        /// <summary>
        /// Space freed by removals is counted before writes. RequiredBytes and WorkingBytes play no
        /// part here, so this figure can disagree with Fits.
        /// </summary>
        internal long RemainingBytes { get { return FreeBytes + RemoveBytes - WriteBytes; } }
        /// <summary>
        /// For example, RequiredBytes 5,000,000 against FreeBytes 4,000,000 gives 1,000,000. A
        /// negative difference clamps to 0, which makes Fits true.
        /// </summary>
        internal long ShortfallBytes { get { return Math.Max(0, RequiredBytes - FreeBytes); } }
        internal bool Fits { get { return ShortfallBytes == 0; } }
        internal string Summary
        {
            get { return Installs + " installs · " + Updates + " updates · " + Removals + " removals"; }
        }
        internal string Text { get { return Format(Mb(FreeBytes) + " MB", (Installs + Updates).ToString(),
            Mb(WriteBytes) + " MB", Mb(RemoveBytes) + " MB", Mb(RemainingBytes) + " MB"); } }
        internal static string PendingText(string free) { return Format(free, "—", "—", "—", "—"); }
        private static string Format(string free, string titles, string installing, string remove, string remaining)
        {
            // The singular "title" is used only when the count is exactly "1".
            return "Free: " + free + "  *  Installing (" + titles + (titles == "1" ? " title) " : " titles) ")
                + installing + "  *  Remove: " + remove + "  *  Post Install Free Space: " + remaining;
        }
        internal string Detail
        {
            get
            {
                if (!Fits)
                {
                    // Dividing by 10485.76 gives hundredths of a megabyte, and Ceiling rounds up
                    // so the shown amount is never below the real shortfall. For example,
                    // 1,000,000 bytes is 95.37 hundredths, which rounds to 96 and shows as 0.96
                    // MB.
                    return "Clear " + (Math.Ceiling(ShortfallBytes / 10485.76) / 100).ToString("0.00") + " MB more before installing.";
                }
                return "Includes " + Mb(WorkingBytes) + " MB working space.";
            }
        }
        private static string Mb(long bytes) { return (bytes / 1048576.0).ToString("0.00"); }
    }
}
