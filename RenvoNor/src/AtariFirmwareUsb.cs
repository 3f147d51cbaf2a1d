/*
 * Works out whether a connected cartridge can take a firmware update over its USB serial link, and
 * then carries that update out. Read and Prepare resolve the serial endpoint for a selected
 * storage root through the shared Host, send INFO, and parse the reply into a FirmwareReport.
 * Prepare turns that report into a FirmwareUsbPlan whose Reason explains any refusal. Apply needs
 * a plan with CanUpdate set: it re-verifies the copied FIRMWARE.UPD and the running device, ejects
 * storage and sends UPDATE. It then polls reconnects until CompletedIdentity confirms the new
 * version, and removes the update file. SerialAtariUsbConnection supplies line-based query, send
 * and reply-wait operations over a serial port.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

namespace RenvoNor;

/// <summary>
/// Result of Prepare, consumed by Apply. Apply refuses unless CanUpdate is true and Endpoint is
/// set, and it compares Report, BeforeReply and Endpoint.UsbIdentity against the device it finds
/// later.
/// </summary>
internal sealed class FirmwareUsbPlan
{
    /// <summary>
    /// NeedsBootstrap marks cases that must go through startup or BOOTSEL instead of a USB update.
    /// RequiresAtariStartup is set only together with it, for Duo builds without a qualified
    /// receiver.
    /// </summary>
    internal bool CanUpdate, NeedsBootstrap, NeedsProtectedStartupConfirmation, RequiresAtariStartup;
    internal string Reason = "", Root, CardIdentity, Device; internal FirmwareReport Report; internal FirmwareOption Option;
    /// <summary>
    /// Raw INFO text captured in Prepare. For a legacy Duo reply without identity fields,
    /// SameRunningDevice compares it verbatim after trimming.
    /// </summary>
    internal AtariUsbEndpoint Endpoint; internal string BeforeReply;
    /// <summary>
    /// Confirmations passed into Prepare. They are handed to ProtectedStartupMigration.IsConfirmed
    /// both during Prepare and again in Apply.
    /// </summary>
    internal List<BootselAttestation> BootselAttestations=new();
}
internal sealed class FirmwareUsbResult
{
    internal bool Updated; internal FirmwareReport Report; internal CardTarget Target; internal string Message;
}
internal sealed class AtariUsbEndpoint
{
    internal string PortName, UsbIdentity;
    internal readonly List<string> Disks=new();
    internal readonly List<CardTarget> Volumes=new();
    /// <summary>
    /// Keys compare case-insensitively, so lookups succeed regardless of letter case.
    /// </summary>
    internal readonly Dictionary<string,string> VolumeDisks=new(StringComparer.OrdinalIgnoreCase);
}
internal static class AtariFirmwareUsb
{
    internal const int InfoTimeoutMilliseconds=5000;
    /// <summary>
    /// A recovery or peer state counts as settled only for these three exact lowercase values; an
    /// empty or missing field counts as pending.
    /// </summary>
    static bool Ready(string value){return value=="ready"||value=="normal"||value=="committed";}
    const string RequiredDuoUpdateCapability="usb-update-dma-rx";
    const string UnqualifiedDuoBuild60="c8b26549da2bd66c64b76a74aa43c461c670fd4170e191c7ee729a21adf46f5d";
    const string UnqualifiedDuoBuild61="ed5701f9e299ceae266e91b7b773252685deac6f96d4143dd977112e050c6b4d";
    const string UnqualifiedDuoBuild62="ffa30d7bb6082f0ef6233a42da6a9eba1956a9a28b97f355559f13714be4f889";
    const string UnqualifiedDuoBuild63="a8ceb1a9ffbc5a21c8f426946bf78f7d05b01086a4edda959351333889e2f7e0";
    /// <summary>
    /// A Duo qualifies only when it advertises the usb-update-dma-rx capability and its
    /// FirmwareBuild is not one of the four listed builds. The comparison ignores case, so an
    /// uppercase rendering of a listed build is still rejected.
    /// </summary>
    static bool HasQualifiedDuoReceiver(FirmwareReport report)
    {
        var build=report.Get("FirmwareBuild");
        return report.Has(RequiredDuoUpdateCapability)
            &&!string.Equals(build,UnqualifiedDuoBuild60,StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(build,UnqualifiedDuoBuild61,StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(build,UnqualifiedDuoBuild62,StringComparison.OrdinalIgnoreCase)
            &&!string.Equals(build,UnqualifiedDuoBuild63,StringComparison.OrdinalIgnoreCase);
    }
    const string DuoStartupUpdateReason=
        "This Duo needs firmware updating through Atari startup until it has the repaired USB updater. Safely eject USB, start the Atari, then open FIRMWARE.UPD if it does not start automatically.";
    /// <summary>
    /// Recognises the older Duo status line that carries no identity fields, with status 0 or 6 for
    /// both A and B. The pattern already limits each number to 100..999999 with no leading zero,
    /// and the range check narrows it to 264..483328. For example, "A8DUO INFO A=0,1024,0123abcd
    /// B=6,2048,89abcdef" passes, while A=0,200,... matches the pattern but fails the lower bound.
    /// </summary>
    internal static bool LegacyDuoReady(string reply)
    {
        var match=Regex.Match((reply??"").Trim(),"^A8DUO (?:INFO|STATUS) A=(?:0|6),([1-9][0-9]{2,5}),[0-9a-fA-F]{8} B=(?:0|6),([1-9][0-9]{2,5}),[0-9a-fA-F]{8}$");
        return match.Success&&int.Parse(match.Groups[1].Value)>=264&&
            int.Parse(match.Groups[1].Value)<=483328&&
            int.Parse(match.Groups[2].Value)>=264&&
            int.Parse(match.Groups[2].Value)<=483328;
    }
    /// <summary>
    /// The port name is stored on the report because AtariUsbStatus.Reclaim reopens that port from
    /// it.
    /// </summary>
    internal static FirmwareReport ParseReply(string reply,string port)
    {
        var report=FirmwareReport.Parse(reply,true); report.PortName=port??""; return report;
    }
    /// <summary>
    /// Returns a report whenever INFO got any answer, even an unrecognised one, with diagnostic
    /// explaining how far the exchange got. Returns null when no endpoint resolves or one of the
    /// caught exceptions occurs. Cancellation always propagates.
    /// </summary>
    internal static FirmwareReport Read(string root,CancellationToken cancel,out string diagnostic)
    {
        diagnostic="USB endpoint";
        try
        {
            cancel.ThrowIfCancellationRequested();
            var host=Host;
            // Only the native host offers the overload that fills in its own diagnostic; other
            // hosts leave "USB endpoint" in place, which the null branch then extends.
            var endpoint=host is NativeAtariFirmwareUsbHost native
                ?native.Resolve(root,cancel,out diagnostic)
                :host.Resolve(root,cancel);
            if(endpoint is null)
            {
                if(diagnostic=="USB endpoint")diagnostic+=
                    ": no unique serial port matched the selected USB storage.";
                return null;
            }
            // diagnostic is advanced before each step, so a catch below appends its cause to the
            // step that failed. A TimeoutException during INFO is renamed "INFO timeout", matching
            // the empty-reply message.
            diagnostic="serial open";
            // The port is named only when it looks like COM followed by 1 to 5 digits, giving for
            // example " on COM7"; any other name is left out of the diagnostic.
            var placement=Regex.IsMatch(endpoint.PortName??"",
                @"\ACOM[0-9]{1,5}\z",RegexOptions.IgnoreCase)?" on "+endpoint.PortName:"";
            diagnostic+=placement;
            using var connection=host.Open(endpoint); diagnostic="INFO exchange"+placement;
            var reply=connection.Query("INFO",InfoTimeoutMilliseconds,cancel);
            cancel.ThrowIfCancellationRequested();
            var report=ParseReply(reply,endpoint.PortName);
            // The reply is parsed before it is judged, so an empty or malformed reply still yields
            // a non-null report. Callers must use diagnostic or HasFirmwareIdentity to tell the
            // cases apart. The 5 seconds in the message corresponds to InfoTimeoutMilliseconds.
            if(string.IsNullOrWhiteSpace(reply)) diagnostic="INFO timeout"+placement+
                ": no firmware status reply within 5 seconds.";
            else if(!report.HasFirmwareIdentity||!Regex.IsMatch(report.Get("DeviceId"),@"^[0-9a-fA-F]{16}$"))
            {
                var trimmed=reply.TrimStart();
                // The reasons are tested in order: an ERROR prefix wins, then a legacy Duo status
                // line, then a reply with no Platform. Only a reply that has Platform but lacks
                // identity or a 16-hex-digit DeviceId gets the last message.
                var reason=trimmed.StartsWith("ERROR",StringComparison.OrdinalIgnoreCase)
                    ?"the cartridge returned an error":LegacyDuoReady(trimmed)
                        ?"the cartridge returned legacy Duo status without the current identity fields"
                        :report.Get("Platform").Length==0?
                            "the reply was not a recognized firmware status report":
                            "the reply was missing required firmware or device identity fields";
                diagnostic="INFO response"+placement+": "+reason+".";
            }
            else diagnostic="INFO verified"+placement+": received running firmware status ("+
                report.Get("Platform")+").";
            return report;
        }
        catch(OperationCanceledException){throw;}
        catch(UnauthorizedAccessException access){diagnostic+=": access denied (0x"+
            access.HResult.ToString("X8")+").";}
        catch(IOException io){diagnostic+=": I/O error (0x"+io.HResult.ToString("X8")+").";}
        catch(InvalidOperationException unavailable){diagnostic+=": unavailable (0x"+
            unavailable.HResult.ToString("X8")+").";}
        catch(TimeoutException){diagnostic=diagnostic.StartsWith("INFO exchange",StringComparison.Ordinal)
            ?diagnostic.Replace("INFO exchange","INFO timeout")+": the status request timed out."
            :diagnostic+": timed out.";}
        catch(ManagementException management){
            // On Windows the management status code is reported; elsewhere the exception's HResult
            // is used.
            var code=management.HResult; if(OperatingSystem.IsWindows())code=(int)management.ErrorCode;
            diagnostic+=": Windows management query failed (0x"+code.ToString("X8")+").";
        }
        catch(System.Runtime.InteropServices.COMException native){
            diagnostic+=": Windows USB query failed (0x"+native.HResult.ToString("X8")+").";}
        return null;
    }
    /// <summary>
    /// Checks run in a fixed order, and the first failing one sets Reason and returns, so each
    /// later check assumes the earlier ones passed. CanUpdate is only ever set true at the end of
    /// the identity branch. A mismatched argument throws, but I/O, access, management and
    /// unavailable errors become a Reason on the returned plan.
    /// </summary>
    internal static FirmwareUsbPlan Prepare(CardTarget target,string device,FirmwareOption option,
        CancellationToken cancel,IEnumerable<BootselAttestation> confirmations=null)
    {
        if(target is null||option is null||!DeviceBackends.IsAtari(device)||option.Target!=device)
            throw new ArgumentException("Select the cartridge and matching firmware first.");
        ProtectedStartupMigration.ValidateOption(option);
        var plan=new FirmwareUsbPlan{Root=target.Root,CardIdentity=target.Identity,Device=device,
            Option=option,Report=new FirmwareReport()};
        if(confirmations is not null)foreach(var value in confirmations)plan.BootselAttestations.Add(value);
        // Preliminary value taken from the option alone, used when no endpoint is found. Once a
        // report arrives, it is recomputed against the report, the card identity and the
        // attestations.
        plan.NeedsProtectedStartupConfirmation=ProtectedStartupMigration.RequiresConfirmation(option);
        try
        {
            Host.Verify(target.Root,target.Identity,device); cancel.ThrowIfCancellationRequested();
            plan.Endpoint=Host.Resolve(target.Root,cancel);
            // With no serial endpoint the plan gets only guidance text; NeedsBootstrap stays false
            // and Report stays an empty FirmwareReport.
            if(plan.Endpoint is null)
            {
                plan.Reason=plan.NeedsProtectedStartupConfirmation
                    ?"One-time BOOTSEL setup required. BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access. Open Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases firmware, games, settings and saves on the selected Pico flash. MPE sends its built-in eraser and matching factory firmware directly to RPI-RP2; you do not need to save or copy a loose UF2. Disconnect all Atari power before setup. Reconnect normal cartridge storage and confirm the completed installation. If matching full firmware is already installed, refresh and confirm it without erasing or flashing again."
                    :"Connect the cartridge by USB to install its firmware from Power Engine.";
                return plan;
            }
            using(var connection=Host.Open(plan.Endpoint))
                plan.BeforeReply=connection.Query("INFO",InfoTimeoutMilliseconds,cancel);
            plan.Report=ParseReply(plan.BeforeReply,plan.Endpoint.PortName);
            plan.NeedsProtectedStartupConfirmation=!ProtectedStartupMigration.IsConfirmed(option,plan.Report,
                target.Identity,plan.BootselAttestations);
            if(plan.Report.HasFirmwareIdentity)
            {
                if(plan.Report.Get("Platform")!=device){
                    plan.Reason="The connected cartridge does not match this tab.";
                    return plan;
                }
                // For a8duo both RecoveryState and PeerState must be settled; other devices check
                // only RecoveryState.
                if(!Ready(plan.Report.Get("RecoveryState"))||
                    (device=="a8duo"&&!Ready(plan.Report.Get("PeerState")))){
                    plan.Reason="Finish the cartridge's pending firmware recovery before starting another update.";
                    return plan;
                }
                if(AtariPreparationPolicy.RequiresDuoPeerRecovery(option,plan.Report))
                {
                    plan.Reason="The connected Duo firmware does not match the selected update. "+
                        "Library B needs one-time setup before another paired update. "+
                        "Use Repair Library B (keep files) when it is offered. "+
                        "For other versions, contact support for matching pair setup. "+
                        "First-time install / erase cartridge is a separate action.";
                    return plan;
                }
                if(plan.NeedsProtectedStartupConfirmation)
                {
                    plan.NeedsBootstrap=true;
                    plan.Reason="One-time BOOTSEL setup required. BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access. Open Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases firmware, games, settings and saves on the selected Pico flash. MPE sends its built-in eraser and matching factory firmware directly to RPI-RP2; you do not need to save or copy a loose UF2. Disconnect all Atari power before setup. Reconnect normal cartridge storage and confirm the completed installation. If matching full firmware is already installed, refresh and confirm it without erasing or flashing again.";
                    return plan;
                }
                // Up to date requires the report to match the option and, for a8duo, the peer to
                // run the same version too. A Duo whose peer lags still proceeds.
                if(plan.Report.Matches(option)&&(device!="a8duo"||
                    plan.Report.Get("PeerVersion")==option.FirmwareVersion))
                {
                    plan.Reason="Firmware "+option.FirmwareVersion+" is already up to date.";
                    return plan;
                }
                if(device=="a8duo"&&!HasQualifiedDuoReceiver(plan.Report))
                {
                    plan.NeedsBootstrap=true; plan.RequiresAtariStartup=true;
                    plan.Reason=DuoStartupUpdateReason;
                    return plan;
                }
                // A USB update needs a 16-hex-digit DeviceId plus either the usb-update
                // capability, or for a8duo a queueable root update with BootloaderAbi exactly "1".
                plan.CanUpdate=Regex.IsMatch(plan.Report.Get("DeviceId"),@"^[0-9a-fA-F]{16}$")&&
                    (plan.Report.Has("usb-update")||
                     (device=="a8duo"&&plan.Report.CanQueueRootUpdate(device)&&
                      plan.Report.Get("BootloaderAbi")=="1"));
            }
            else if(device=="a8duo")
            {
                // A Duo reply without identity fields always ends here. The fallback below
                // therefore only sees a8duo when it has an identity whose Platform already
                // matched.
                plan.Reason="The connected Duo firmware does not match the selected update. "+
                    "Library B needs one-time setup before another paired update. "+
                    "Use Repair Library B (keep files) when it is offered. "+
                    "For other versions, contact support for matching pair setup. "+
                    "First-time install / erase cartridge is a separate action.";
                return plan;
            }
            else if(plan.NeedsProtectedStartupConfirmation)
            {
                plan.NeedsBootstrap=true;
                plan.Reason="One-time BOOTSEL setup required. BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access. Open Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases firmware, games, settings and saves on the selected Pico flash. MPE sends its built-in eraser and matching factory firmware directly to RPI-RP2; you do not need to save or copy a loose UF2. Disconnect all Atari power before setup. Reconnect normal cartridge storage and confirm the completed installation. If matching full firmware is already installed, refresh and confirm it without erasing or flashing again.";
                return plan;
            }
            else plan.CanUpdate=false;
            // Fallback when no USB path was allowed. a8pico is told it can use startup or BOOTSEL,
            // and a8duo startup only. Any other device gets the reconnect message with
            // NeedsBootstrap false.
            if(!plan.CanUpdate)
            {
                plan.NeedsBootstrap=device=="a8pico"||(device=="a8duo"&&plan.Report.Get("Platform")==device);
                plan.Reason=plan.NeedsBootstrap?
                    "This firmware needs one upgrade using Atari startup"+
                    (device=="a8pico"?" or BOOTSEL":"")+". Later updates can run here over USB.":
                    "The connected Duo's update support could not be verified. Reconnect it and refresh.";
            }
        }
        catch(OperationCanceledException){throw;}
        catch(IOException io){plan.Reason="USB firmware update is unavailable. "+io.Message;}
        catch(UnauthorizedAccessException){plan.Reason="The cartridge's USB connection is busy. Close other programs using it and refresh.";}
        catch(InvalidOperationException unavailable){plan.Reason="USB firmware update is unavailable. "+unavailable.Message;}
        catch(ManagementException){plan.Reason="The cartridge's USB storage and serial connection could not be matched.";}
        return plan;
    }
    /// <summary>
    /// Re-describes the root so that a cartridge swapped since selection is rejected before
    /// planning. No confirmations are passed on, so this plan starts with none.
    /// </summary>
    internal static FirmwareUsbPlan Prepare(string root,string identity,string device,FirmwareOption option,
        CardFile update,FirmwareReport report,CancellationToken cancel)
    {
        var target=CardDiscovery.Describe(root);
        if(target.Identity!=identity)throw new IOException("The cartridge changed. Select it again.");
        return Prepare(target,device,option,cancel);
    }
    /// <summary>
    /// Checks that the firmware answering now is the one Prepare saw. If there was no identity at
    /// planning time, only an a8duo legacy reply identical after trimming counts. Otherwise
    /// platform, DeviceId, settled states and both build values must be unchanged, so any reflash
    /// or pending recovery since Prepare fails the check.
    /// </summary>
    internal static bool SameRunningDevice(FirmwareUsbPlan plan,string reply)
    {
        var current=ParseReply(reply,plan.Endpoint.PortName);
        if(!plan.Report.HasFirmwareIdentity)
            return plan.Device=="a8duo"&&LegacyDuoReady(reply)&&reply.Trim()==plan.BeforeReply.Trim();
        return current.HasFirmwareIdentity&&current.Get("Platform")==plan.Device&&
            current.Get("DeviceId").Length>0&&current.Get("DeviceId")==plan.Report.Get("DeviceId")&&
            Ready(current.Get("RecoveryState"))&&
            (plan.Device!="a8duo"||Ready(current.Get("PeerState")))&&
            current.Get("FirmwareBuild")==plan.Report.Get("FirmwareBuild")&&
            current.Get("PeerBuild")==plan.Report.Get("PeerBuild");
    }
    /// <summary>
    /// Success test after reconnect. The new report must be live, carry identity and match the
    /// selected option. It must keep the same DeviceId when one was known before, and for a8duo it
    /// must show the peer on the target version.
    /// </summary>
    internal static bool CompletedIdentity(FirmwareUsbPlan plan,FirmwareReport report)
    {
        return report is not null&&report.Live&&report.HasFirmwareIdentity&&report.Matches(plan.Option)&&
            report.Get("DeviceId").Length>0&&
            (!plan.Report.HasFirmwareIdentity||report.Get("DeviceId")==plan.Report.Get("DeviceId"))&&
            (plan.Device!="a8duo"||report.Get("PeerVersion")==plan.Option.FirmwareVersion);
    }
    /// <summary>
    /// Validates the plan and update file, flushes the file, and re-checks the device. It then
    /// ejects storage, signals commitStarted and sends UPDATE, and polls for a reconnect until
    /// ReconnectTimeoutMilliseconds. Any failure before commitStarted throws with nothing sent;
    /// after sending, a missing acknowledgement only sets outcome.
    /// </summary>
    internal static FirmwareUsbResult Apply(FirmwareUsbPlan plan,CardFile update,Action<string,int> progress,
        Action commitStarted,CancellationToken cancel)
    {
        if(plan is null||!plan.CanUpdate||plan.Endpoint is null)
            throw new IOException(plan is null?"Refresh the cartridge first.":plan.Reason);
        if(!ProtectedStartupMigration.IsConfirmed(plan.Option,plan.Report,plan.CardIdentity,plan.BootselAttestations))
            throw new IOException("One-time BOOTSEL setup required. BOOTSEL is the small physical button on the Raspberry Pi Pico board inside your cartridge. It is not a program to run on your PC, Mac, Atari or TI. Holding it while connecting USB puts the Pico into firmware-installation mode. Some cases need to be opened to reach the button; others provide access. Open Cartridge & firmware options → First-time install / erase cartridge. Back up first: this erases firmware, games, settings and saves on the selected Pico flash. MPE sends its built-in eraser and matching factory firmware directly to RPI-RP2; you do not need to save or copy a loose UF2. Disconnect all Atari power before setup. Reconnect normal cartridge storage and confirm the completed installation. If matching full firmware is already installed, refresh and confirm it without erasing or flashing again.");
        // The descriptor must name FIRMWARE.UPD, have a positive size and carry a lowercase
        // 64-character SHA-256; an uppercase hash is refused here.
        if(update is null||!string.Equals(update.Path,"FIRMWARE.UPD",StringComparison.OrdinalIgnoreCase)||
            update.Bytes<=0||!Regex.IsMatch(update.Sha256??"",@"^[0-9a-f]{64}$"))
            throw new IOException("The matching root firmware update is missing.");
        Host.Verify(plan.Root,plan.CardIdentity,plan.Device); cancel.ThrowIfCancellationRequested();
        var path=FileIntegrity.ChildPath(plan.Root,"FIRMWARE.UPD");
        // The file on the card must match both size and hash before anything is sent, so a partly
        // copied or altered file stops the update.
        if(!File.Exists(path)||new FileInfo(path).Length!=update.Bytes||FileIntegrity.Sha256(path)!=update.Sha256)
            throw new IOException("The copied firmware update failed verification. Install it again before updating the cartridge.");
        // Opening with write access and calling Flush(true) asks the OS to push the file's
        // buffered data to the device before storage is ejected.
        using(var source=new FileStream(path,FileMode.Open,FileAccess.ReadWrite,FileShare.Read))source.Flush(true);
        var endpoint=Host.Resolve(plan.Root,cancel);
        // UsbIdentity must be unchanged since Prepare, so a different USB device behind the same
        // root stops here.
        if(endpoint is null||endpoint.UsbIdentity!=plan.Endpoint.UsbIdentity)
            throw new IOException("The USB cartridge changed. Refresh before continuing.");
        // Records how the acknowledgement went; it only surfaces in the final error if
        // verification never succeeds.
        string outcome="received";
        using(var connection=Host.Open(endpoint))
        {
            if(!SameRunningDevice(plan,connection.Query("INFO",InfoTimeoutMilliseconds,cancel)))
                throw new IOException("The cartridge's running firmware or recovery state changed. Refresh before updating.");
            progress("Preparing cartridge firmware update…",90);
            // Storage is ejected before UPDATE is sent. commitStarted is called once that eject
            // has returned.
            Host.Eject(endpoint,cancel); cancel.ThrowIfCancellationRequested();
            commitStarted();
            progress("Updating cartridge firmware. Keep USB connected…",92);
            string reply=null;
            try
            {
                connection.Send("UPDATE /FIRMWARE.UPD");
                reply=connection.AwaitUpdateReply(60000);
            }
            catch(IOException)
            {
                // The only safe outcome is to reacquire and verify running firmware below.
                outcome="io-error";
            }
            catch(InvalidOperationException)
            {
                outcome="connection-closed";
            }
            catch(TimeoutException)
            {
                outcome="timeout";
            }
            // An empty reply is tolerated and left to reconnect verification. An explicit error,
            // or any text other than INSTALLING or CURRENT, aborts without waiting.
            if(outcome=="received")
            {
                if(string.IsNullOrWhiteSpace(reply)){
                    outcome="empty";
                }
                else if(reply.StartsWith("ERROR",StringComparison.OrdinalIgnoreCase)||
                    reply.StartsWith("Error=",StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The cartridge reported a firmware update failure. "+reply.Trim()+" Reconnect USB and refresh.");
                else if(!reply.StartsWith("INSTALLING",StringComparison.Ordinal)&&
                    !reply.StartsWith("CURRENT",StringComparison.Ordinal))
                    throw new IOException("The cartridge did not confirm its firmware update. Keep USB connected, then refresh to check its running version.");
            }
        }
        progress("Waiting for the cartridge to reconnect…",96);
        // The polling loop passes CancellationToken.None, so once the command has gone out,
        // cancellation no longer stops verification; only the timer ends it.
        var timer=Stopwatch.StartNew(); FirmwareReport final=null;
        while(timer.ElapsedMilliseconds<ReconnectTimeoutMilliseconds)
        {
            try
            {
                var reconnected=Host.Reconnect(plan.Endpoint.UsbIdentity,CancellationToken.None);
                if(reconnected is not null)
                {
                    using(var connection=Host.Open(reconnected))
                        final=ParseReply(connection.Query("INFO",InfoTimeoutMilliseconds,
                            CancellationToken.None),reconnected.PortName);
                    // A matching report is not enough: the storage volume for this card and USB
                    // identity must also be found, because cleanup runs on its root and the result
                    // returns it.
                    if(CompletedIdentity(plan,final)&&Host.FindVolume(plan.CardIdentity,plan.Endpoint.UsbIdentity,
                        CancellationToken.None) is {} volume)
                    {
                        // A cleanup failure only changes the message; the update still counts as
                        // installed.
                        var cleanedUp=CleanupCompletedUpdate(plan,update,final,volume);
                        var message="Firmware "+plan.Option.FirmwareVersion+" installed and verified."+
                            (cleanedUp?"":" The update file changed or could not be removed; it was preserved.");
                        progress(message,100);
                        return new FirmwareUsbResult{Updated=true,Report=final,Target=volume,Message=message};
                    }
                }
            }
            catch(IOException){}
            catch(UnauthorizedAccessException){}
            catch(InvalidOperationException){}
            catch(TimeoutException){}
            catch(ManagementException){}
            // The poll interval is a quarter of the timeout, capped at 750 ms. With the default
            // 120000 ms, the quarter of 30000 is capped to 750; with 2000 ms it would be 500.
            Thread.Sleep(Math.Min(750,Math.Max(1,ReconnectTimeoutMilliseconds/4)));
        }
        // Reached only when no reconnect verified within the timeout. outcome shows whether the
        // acknowledgement was received, empty, timed out or failed.
        throw new IOException("The firmware update command was sent, but its running firmware could not be verified after reconnecting. USB acknowledgement: "+outcome+". Keep USB connected and refresh. The update is not marked complete.");
    }

    /// <summary>
    /// Deletes FIRMWARE.UPD only when the card still resolves to the same USB identity and the file
    /// still has the expected size and hash. A file that is already gone counts as success; a
    /// changed file is kept and false is returned.
    /// </summary>
    static bool CleanupCompletedUpdate(FirmwareUsbPlan plan,CardFile update,FirmwareReport report,CardTarget target)
    {
        if(!CompletedIdentity(plan,report))return false;
        try
        {
            Host.Verify(target.Root,target.Identity,plan.Device);
            var replacement=Host.Resolve(target.Root,CancellationToken.None);
            if(replacement is null||replacement.UsbIdentity!=plan.Endpoint.UsbIdentity)return false;
            var file=FileIntegrity.ChildPath(target.Root,"FIRMWARE.UPD");
            if(!File.Exists(file))return true;
            if(new FileInfo(file).Length!=update.Bytes||FileIntegrity.Sha256(file)!=update.Sha256)return false;
            File.Delete(file); return !File.Exists(file);
        }
        catch(IOException){return false;}
        catch(UnauthorizedAccessException){return false;}
    }
    /// <summary>
    /// Every operation in this class goes through this field; it can be replaced with another
    /// IAtariFirmwareUsbHost implementation.
    /// </summary>
    internal static IAtariFirmwareUsbHost Host=new NativeAtariFirmwareUsbHost();
    /// <summary>
    /// Used both as the reconnect deadline in Apply and to derive its poll interval.
    /// </summary>
    internal static int ReconnectTimeoutMilliseconds=120_000;
}
/// <summary>
/// Line-based serial link at 115200 baud with DTR raised. The 250 ms read timeout lets read loops
/// wake often to check their own deadline and cancellation.
/// </summary>
internal sealed class SerialAtariUsbConnection:IAtariUsbConnection
{
    readonly SerialPort serial;
    internal SerialAtariUsbConnection(string port)
    {
        serial=new SerialPort(port,115200){ReadTimeout=250,WriteTimeout=3000,DtrEnable=true,NewLine="\n"};
        serial.Open();
    }
    /// <summary>
    /// Clears stale input, sends the command, and gathers lines until the timeout, 8192 characters,
    /// a blank line after content, or a line starting "A8DUO ", "ERROR" or "Error=". Returns an
    /// empty string if nothing arrived.
    /// </summary>
    public string Query(string command,int timeoutMs,CancellationToken cancel)
    {
        serial.DiscardInBuffer(); Send(command);
        var timer=Stopwatch.StartNew();
        var builder=new StringBuilder();
        while(timer.ElapsedMilliseconds<timeoutMs&&builder.Length<8192)
        {
            cancel.ThrowIfCancellationRequested();
            string line;
            // A read timeout only means no full line arrived within 250 ms; the loop retries until
            // its own deadline.
            try{line=serial.ReadLine();}
            catch(TimeoutException){continue;}
            if(line.Trim().Length==0&&builder.Length>0)break;
            builder.AppendLine(line);
            if(line.StartsWith("A8DUO ",StringComparison.Ordinal)||
                line.StartsWith("ERROR",StringComparison.Ordinal)||
                line.StartsWith("Error=",StringComparison.Ordinal))break;
        }
        return builder.ToString();
    }
    public void Send(string command){serial.Write(command+"\n");}
    /// <summary>
    /// Returns the first non-blank line, trimmed. An empty string means nothing arrived before
    /// timeoutMs, which Apply records as outcome "empty". This wait does not observe cancellation.
    /// </summary>
    public string AwaitUpdateReply(int timeoutMs)
    {
        var timer=Stopwatch.StartNew();
        while(timer.ElapsedMilliseconds<timeoutMs)
        {
            try{
                var value=serial.ReadLine().Trim();
                if(value.Length>0)return value;
            }
            catch(TimeoutException){}
        }
        return "";
    }
    /// <summary>
    /// Close and dispose errors are swallowed so that disposing a connection whose device has gone
    /// away does not raise.
    /// </summary>
    public void Dispose()
    {
        try{serial.Close();}catch(IOException){}catch(InvalidOperationException){}
        try{serial.Dispose();}catch(IOException){}
    }
}
