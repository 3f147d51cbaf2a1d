/*
 * Checks a user-chosen source of original game files against a game's source rule. Any file-access
 * or validation failure becomes an OriginalFilesRequiredException that keeps the device and entry
 * ids and adds a user-facing explanation. Cancellation is checked first and passes through
 * unwrapped. The rest of the file declares step and action enums and the interfaces for Pico
 * BOOTSEL volumes and Atari USB firmware hosts, defining only their shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GameFiles = JalveTo.GameFiles;

namespace RenvoNor
{
    /// <summary>
    /// Carries Device and EntryId so a handler can tell which device and entry still need files.
    /// Because it derives from IOException, catch blocks written for IOException also receive it.
    /// </summary>
    internal sealed class OriginalFilesRequiredException : IOException
    {
        internal readonly string Device;
        internal readonly string EntryId;
        internal OriginalFilesRequiredException(string device, string entry, string message, Exception inner) : base(message, inner) { Device = device; EntryId = entry; }
    }
    internal static class OriginalFilesPreflight
    {
        /// <summary>
        /// Returns whatever ValidateSelectedPath returns for an accepted source. A null rule throws
        /// InvalidDataException before the try block, so that case is never wrapped.
        /// </summary>
        internal static string Validate(string device, string entry, string source, GameFiles.SourceRule rule, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (rule == null) throw new InvalidDataException("Original-file rules are missing for the selected game. Refresh the application components.");
            try
            {
                // Blank, missing and nonexistent paths all throw FileNotFoundException inside the
                // try block. Since that is an IOException, the filter below wraps it into the same
                // guided message as any other failure.
                if (string.IsNullOrWhiteSpace(source) || (!File.Exists(source) && !Directory.Exists(source))) throw new FileNotFoundException("Choose the folder or supported original file for this game.");
                return GameFiles.GameSourceSearch.ValidateSelectedPath(source, rule, cancel);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                // One matching file name in any edition is enough, compared case-insensitively.
                // For example, an edition that lists only MT32_PCM.ROM still selects the MT-32
                // wording.
                bool mt32Pair = rule.Editions.Any(edition => edition.Any(file => string.Equals(file.Name, "MT32_CONTROL.ROM", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(file.Name, "MT32_PCM.ROM", StringComparison.OrdinalIgnoreCase)));
                string requirement = mt32Pair
                    ? "This edition needs your MT-32 ROM pair: MT32_CONTROL.ROM and MT32_PCM.ROM. Put your supported pair beside the original Atlantis game files."
                    : "Provide the supported original game files listed in the game's description.";
                // The message joins the rule title, the underlying error text, the requirement and
                // the next-step hint, separated by blank lines. The original exception is kept as
                // the inner exception.
                throw new OriginalFilesRequiredException(device, entry, "Please provide the required files for " + rule.Title + ".\n\n" + ex.Message + "\n\n" + requirement + "\n\nChoose Locate files or Change game files, then Check files before preparing again.", ex);
            }
        }
    }
    internal enum PicoFactoryStep
    {
        ChooseBoard,
        Erasing,
        AwaitingEraseReturn,
        ChooseErasedBoard,
        Installing,
        Complete
    }
    internal interface IPicoFactoryUidToolRunner
    {
        Task<string> ReadUidAsync(PicoDuoPeerCheckedTool tool, CancellationToken cancel);
    }
    internal interface IPicoFactoryUidReader
    {
        Task<PicoBootselVolume> BindAsync(IPicoBootselHost host, PicoBootselVolume selected, CancellationToken cancel);
    }
    internal interface IPicoDuoPeerReadback { Task<byte[]> ReadAsync(PicoBootselVolume selected, CancellationToken cancel); }
    internal interface IPicoDuoPeerToolRunner { Task RunReadAsync(PicoDuoPeerCheckedTool tool, string outputFile, CancellationToken cancel); }
    internal interface IPicoBootselHost
    {
        IReadOnlyList<PicoBootselVolume> List();
        PicoBootselVolume Inspect(string root);
        bool Present(PicoBootselVolume volume);
        void Copy(PicoBootselVolume volume, byte[] uf2, string destination);
    }
    internal interface IPicoBootselBoundCopyHost { void CopyBound(PicoBootselVolume volume, byte[] uf2, string destination, Action beforeFirstByte); }
    internal enum AtariPreparationAction
    {
        Continue,
        LibraryOnly,
        ConfirmBootsel,
        Stop
    }
    internal interface IAtariUsbConnection : IDisposable
    {
        string Query(string command, int timeoutMs, CancellationToken cancel);
        void Send(string command);
        string AwaitUpdateReply(int timeoutMs);
    }
    internal interface IAtariFirmwareUsbHost
    {
        void Verify(string root, string identity, string device);
        AtariUsbEndpoint Resolve(string root, CancellationToken cancel);
        AtariUsbEndpoint Reconnect(string usbIdentity, CancellationToken cancel);
        IAtariUsbConnection Open(AtariUsbEndpoint endpoint);
        void Eject(AtariUsbEndpoint endpoint, CancellationToken cancel);
        CardTarget FindVolume(string identity, string usbIdentity, CancellationToken cancel);
    }
}
