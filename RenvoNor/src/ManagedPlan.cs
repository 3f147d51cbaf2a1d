/*
 * Holds one computed installation plan: the file changes, case-insensitive file and path sets, the
 * installation record, the space model and firmware details. The two flags below derive whether
 * the plan does anything and whether the card must be written.
 */
using System.Collections.Generic;

namespace RenvoNor
{
    internal sealed class ManagedPlan
    {
        internal readonly List<CardChange> Changes = new List<CardChange>();
        /// <summary>
        /// Keys ignore letter case, so two paths that differ only in case are one entry.
        /// </summary>
        internal readonly Dictionary<string, CardFile> Files = new Dictionary<string, CardFile>(global::System.StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> PreservedPaths = new HashSet<string>(global::System.StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> RemovalEntries = new List<string>();
        internal readonly List<InstalledFile> SavedData = new List<InstalledFile>();
        internal readonly Dictionary<string, string> RecordVerificationHashes = new Dictionary<string, string>(global::System.StringComparer.OrdinalIgnoreCase);
        internal InstallationRecord Record; internal InstallSpace Space; internal string CardRoot; internal string CardIdentity;
        internal string SelectionSignature; internal string FirmwareTraceSha256; internal string PreviousRecordSha256; internal bool RecordChanged;
        internal bool RecordVerification;
        internal bool LibraryOnly;
        internal FirmwareUsbPlan FirmwareUsb; internal CardFile FirmwareUpdate;
        internal CardFile MatchedAtariDesktop;
        internal bool AtariDesktopOptOut;
        internal bool HasFileChanges { get { return Changes.Count > 0; } }
        internal bool HasActions
        {
            get
            {
                // && binds tighter than ||. Firmware therefore counts only when a USB plan exists
                // and it either can update, or needs Atari startup with a FirmwareUpdate file set.
                return HasFileChanges || RecordVerification || FirmwareUsb != null && (FirmwareUsb.CanUpdate
                    || FirmwareUsb.RequiresAtariStartup && FirmwareUpdate != null);
            }
        }
        /// <summary>
        /// Unlike HasActions, firmware and verification are ignored here. A changed record alone
        /// still forces a write.
        /// </summary>
        internal bool NeedsWrite { get { return Changes.Count > 0 || RecordChanged; } }
    }
}
