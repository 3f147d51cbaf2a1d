/*
 * Reads the command line and runs one job, then exits. Most recognised flags run a headless
 * verification, self-test or build, print one JSON result line to standard output and return 0,
 * while --render-preview returns whatever DesktopPreview.Render returns. With no recognised flag,
 * the Avalonia desktop window starts through DesktopApp. Flags are tested in a fixed order, so
 * when several are given only the first matching branch runs. RuntimeCaptureStartupChecks builds
 * firmware options and attestations, counts every check that passes and every input that is
 * correctly rejected, and adds that count to the support-capture verification.
 */
using Avalonia;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Text.Json;

namespace RenvoNor;

internal static class DesktopProgram
{
    /// <summary>
    /// Runs Main on a single-threaded COM apartment, and the desktop path later in this method
    /// starts the UI on this same thread.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Every branch, including the windowed start, runs inside this try. Any exception becomes
        // only its message on standard error and exit code 1; the stack trace is not printed.
        try
        {
            if (args.Contains("--verify-support-capture"))
            {
                // The fixture directory is the argument right after the flag. If the flag comes
                // last, for example args {"--verify-support-capture"}, the index is 0 and 0+1 >=
                // 1, so the next line throws.
                int fixtureOption = Array.IndexOf(args, "--verify-support-capture");
                if (fixtureOption + 1 >= args.Length)
                    throw new ArgumentException("Supply a fresh private build-work fixture directory.");
                // Support ordering and replay integrity use controlled fixtures,
                // while startup protection and its canonical package remain
                // exercised through their real release paths.
                int checks = A8SupportCaptureChecks.Run(args[fixtureOption + 1])
                    + RuntimeCaptureStartupChecks.Run();
                // The result always states packageWritten false. checks is the sum of the counts
                // returned by the two check runners, and either runner throws instead of returning
                // when a check fails.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    ok = true, checks, packageWritten = false
                }));
                return 0;
            }
            if (args.Contains("--render-preview"))
                return DesktopPreview.Render(args);
            if (args.Contains("--verify-update-archive"))
            {
                // ArgumentValue returns an empty string when a flag is missing or has no value
                // after it. A missing archive or manifest path then reaches File.Exists(""), which
                // is false, so the error below is thrown.
                string archive = ArgumentValue("--verify-update-archive");
                string manifest = ArgumentValue("--manifest");
                string rid = ArgumentValue("--rid");
                // An omitted --rid falls back to the identifier of the platform this process runs
                // on, as reported by DesktopUpdateService.
                if (rid.Length == 0) rid = DesktopUpdateService.CurrentRid;
                // The manifest size is checked against ManifestLimit before ReadAllText, so a file
                // that is too large is rejected without being read into memory.
                if (!File.Exists(archive) || !File.Exists(manifest) || new FileInfo(manifest).Length > DesktopUpdateService.ManifestLimit)
                    throw new InvalidDataException("Choose an update archive and its manifest.");
                string json = File.ReadAllText(manifest);
                using var document = JsonDocument.Parse(json);
                // A manifest with no top-level platforms property is treated as a single-platform
                // entry and wrapped as platforms[rid]. This way ParseManifest receives the same
                // shape either way.
                if (!document.RootElement.TryGetProperty("platforms", out _))
                    json = JsonSerializer.Serialize(new { platforms = new Dictionary<string, JsonElement> { [rid] = document.RootElement.Clone() } });
                // A null result means the manifest has no entry for rid. It is turned into an
                // error here rather than being dereferenced below.
                var update = DesktopUpdateService.ParseManifest(json, rid) ?? throw new InvalidDataException("The manifest does not offer this architecture.");
                DesktopUpdateService.VerifyDownload(archive, update);
                // The version is printed with three components, for example 1.6.39, together with
                // the hash and size that the manifest entry supplied and that VerifyDownload
                // checked the archive against.
                Console.WriteLine(JsonSerializer.Serialize(new { ok=true, rid, version=update.Version.ToString(3), sha256=update.Sha256, size=update.Size }));
                return 0;
            }
            if (args.Contains("--self-test-pico"))
            {
                // Only the factory-install checks add to the reported count; any return value from
                // the BOOTSEL host checks is discarded.
                PicoBootselHostChecks.Run();
                int picoChecks = PicoFactoryInstallChecks.Run();
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    ok = true, checks = picoChecks, cartridgeWritten = false,
                }));
                return 0;
            }
            if (args.Contains("--verify-pico-factory"))
            {
                int payloadIndex = Array.IndexOf(args, "--verify-pico-factory");
                if (payloadIndex + 1 >= args.Length)
                    throw new ArgumentException("Supply the staged factory payload directory.");
                string payload = args[payloadIndex + 1];
                // Only catalog firmware whose target BootselGuide accepts is loaded from the given
                // payload directory. The count printed is how many such options loaded without
                // throwing.
                var picoOptions = EmbeddedCatalog.Firmware().Where(option => BootselGuide.AppliesTo(option.Target)).ToArray();
                foreach (var picoOption in picoOptions)
                    PicoFactoryRecipe.Load(payload, picoOption.Target, picoOption);
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    ok = true, factoryRecipes = picoOptions.Length,
                    cartridgeWritten = false
                }));
                return 0;
            }
            if (args.Contains("--self-test"))
            {
                // SetupWithoutStarting initialises Avalonia without a lifetime or main loop. The
                // layout and desktop checks can then run, and the process exits right after them.
                AppBuilder.Configure<DesktopApp>()
                    .UsePlatformDetect()
                    .SetupWithoutStarting();
                DesktopWindow.VerifyLayout();
                DesktopChecks.Run();
                return 0;
            }
            if (args.Contains("--verify-package"))
            {
                // Unlike the fixture-based branches, this branch uses the payload from
                // Payload.Ensure and validates it before any catalog item is checked against it.
                string payload = Payload.Ensure(CancellationToken.None);
                Payload.Validate(payload, CancellationToken.None);
                var firmwareOptions = EmbeddedCatalog.Firmware();
                foreach (var option in firmwareOptions.Where(option => BootselGuide.AppliesTo(option.Target)))
                    PicoFactoryRecipe.Load(payload, option.Target, option);
                // Options accepted by AppController.HasMatchedAtariDesktop get their update
                // package verified. Every title is then fingerprinted once for each of its
                // targets, passing an empty fourth argument.
                var atariUpdates = firmwareOptions.Where(AppController.HasMatchedAtariDesktop).ToArray();
                foreach (var option in atariUpdates)
                    CardInstaller.VerifyAtariUpdatePackage(payload, option, CancellationToken.None);
                var titles = EmbeddedCatalog.Titles();
                foreach (var title in titles)
                    foreach (string target in title.Targets)
                        LibraryBackend.Fingerprint(payload, title, target, "", CancellationToken.None);
                Console.WriteLine(JsonSerializer.Serialize(new { ok=true, titles=titles.Count, payload, atariUpdates=atariUpdates.Length }));
                return 0;
            }
            if (args.Contains("--build"))
            {
                string entry = ArgumentValue("--entry");
                string target = ArgumentValue("--target");
                string source = ArgumentValue("--source");
                string output = ArgumentValue("--output");
                // The build blocks on RunAsync, so the process waits for it to finish. Each
                // progress callback prints its own JSON line with stage "progress" before the
                // final result line.
                string payload = Payload.Ensure(CancellationToken.None);
                LibraryBackend.RunAsync(payload, entry, target, source, output,
                    (message, percent) => Console.WriteLine(JsonSerializer.Serialize(new { stage = "progress", message, percent })),
                    CancellationToken.None).GetAwaiter().GetResult();
                // The result reads --output again through ArgumentValue, so if that flag is
                // omitted the printed output is an empty string.
                Console.WriteLine(JsonSerializer.Serialize(new { ok=true, output=ArgumentValue("--output") }));
                return 0;
            }

            // No recognised flag was found, so the normal desktop application starts with args
            // passed through. This call blocks until the desktop lifetime ends.
            AppBuilder.Configure<DesktopApp>()
                .UsePlatformDetect()
                .StartWithClassicDesktopLifetime(args);
            return 0;
        }
        catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        // Local function that reads the captured args. It returns the value after the first
        // occurrence of flag, or an empty string when the flag is absent or is the last argument.
        // For example, {"--rid","linux-x64"} gives "linux-x64" and {"--rid"} gives "".
        string ArgumentValue(string flag)
        {
            int index = Array.IndexOf(args, flag);
            return index >= 0 && index + 1 < args.Length ? args[index + 1] : "";
        }
    }
}

/// <summary>
/// Avalonia application for the windowed path. Initialize installs the shared application menu and
/// theme, and once the framework has finished initialising, a classic desktop lifetime receives a
/// new DesktopWindow as its main window.
/// </summary>
internal sealed class DesktopApp : Application
{
    public override void Initialize()
    {
        // The About callback casts its window to DesktopWindow, so a window of any other type
        // would throw InvalidCastException there.
        JalveTo.DesktopLibrary.LibraryApplicationMenu.Apply(this, "JalveTo Power Engine for 8-Bits",
            window => ((DesktopWindow)window).ShowProductAboutAsync());
        JalveTo.DesktopLibrary.LibraryTheme.Apply(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Under any other lifetime, such as the SetupWithoutStarting path used by --self-test, no
        // main window is created.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new DesktopWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// Self-checks for protected-startup migration. A failed Check, or an input that is not rejected,
/// throws IOException. Run returns the number of checks that passed plus the number of correct
/// rejections.
/// </summary>
internal static class RuntimeCaptureStartupChecks
{
    internal static int Run()
    {
        // Serialising and then deserialising with this serializer makes independent copies of
        // catalog options, so the edits below do not change the rows returned by EmbeddedCatalog.
        var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
        // solo builds a new option on every call, so each invalid variant below changes only its
        // own instance. Its single image is what the first Check expects InstallImages to return.
        FirmwareOption solo()=>new FirmwareOption {
            Target="a8pico",DesktopArchitecture="pico-arm",
            FirmwareVersion="1.6.39",
            FirmwareBuild="7f209ceccafb304edaf17cbf193c8fd83418c06ff905f668d55e9781f3a1e1ef",
            Files=new List<BundleFile>{new BundleFile{
                Destination="Firmware/A8PicoCart-MPE.uf2",
                Bytes=551424L,
                Sha256="83dbefcefaa66b4673862e12f3157c046392bf132d2b19a2e99b922001c5a4e4"}}};
        int checks=0;
        void Check(bool ok,string name){ if(!ok) throw new IOException("Runtime-capture startup check failed: "+name); checks++; }
        // Reject counts only an IOException. If the action returns normally, Reject throws; any
        // other exception type is not caught and ends the run.
        void Reject(Action action,string name){
            try{ action(); }
            catch(IOException){ checks++; return; }
            throw new IOException("Runtime-capture startup guard did not reject: "+name);
        }
        var option=solo();
        var images=ProtectedStartupMigration.InstallImages(option);
        Check(images.Count==1 && images[0].Bytes==551424L && images[0].Sha256=="83dbefcefaa66b4673862e12f3157c046392bf132d2b19a2e99b922001c5a4e4","actual packaged factory image identity");
        var matching=AtariPreparationChecks.Option(false);
        var matchingReport=AtariPreparationChecks.Report(option,true);
        // Equal policy ids for the local solo option and AtariPreparationChecks.Option(false) mean
        // a confirmation made under one policy applies to the other.
        Check(ProtectedStartupMigration.PolicyId(option)==ProtectedStartupMigration.PolicyId(matching),"unchanged protected bytes retain policy");
        var scan=new CardScan{Root="fixture-unused",Identity="capture-startup-fixture",Firmware=matchingReport};
        Check(AtariPreparationPolicy.Inspect(option,scan,Array.Empty<BootselAttestation>()).Action==AtariPreparationAction.Continue,"matching live Solo needs no repeat BOOTSEL");
        Check(AppController.FirmwareInstallFiles("a8pico",option,matchingReport,scan.Identity,Array.Empty<BootselAttestation>()).Count==0,"matching firmware emits no loose firmware files");
        var previousReport=AtariPreparationChecks.Report(matching,true);
        // The attestation is created from the matching option's report. The next check expects it
        // to confirm the solo option while not counting as current for that older report.
        var previous=ProtectedStartupMigration.CreateAttestation(matching,previousReport,scan.Identity,"0011223344556677",scan.Identity,true,System.Threading.CancellationToken.None);
        Check(ProtectedStartupMigration.IsConfirmed(option,previousReport,scan.Identity,new[]{previous}) && !ProtectedStartupMigration.IsCurrent(option,previousReport,scan.Identity,new[]{previous}),"previous confirmation permits runtime upgrade without accepting old application");
        Check(ProtectedStartupMigration.IsCurrent(option,matchingReport,scan.Identity,new[]{previous}),"updated application completes existing confirmation");
        // Each invalid variant changes one field of a fresh solo option, and ValidateOption must
        // reject it with IOException.
        var invalid=solo(); invalid.FirmwareBuild="b60c6137619714ab04661bca95c84d47dfec2483e1f9e4487ef08d594f582a99";
        Reject(()=>ProtectedStartupMigration.ValidateOption(invalid),"old application under new version");
        invalid=solo(); invalid.Files[0].Sha256="3c3dbde36d9bd839ba08a67ef4e912c4bbdfa9a3b453d73f7c74e1b6ec2de0a8";
        Reject(()=>ProtectedStartupMigration.ValidateOption(invalid),"old full image under new version");
        invalid=solo(); invalid.Files[0].Bytes--;
        Reject(()=>ProtectedStartupMigration.ValidateOption(invalid),"wrong image size");
        // Adding the same file entry a second time gives two images, and this must be rejected as
        // ambiguous.
        invalid=solo(); invalid.Files.Add(invalid.Files[0]);
        Reject(()=>ProtectedStartupMigration.ValidateOption(invalid),"ambiguous image");
        invalid=solo(); invalid.Target="a8duo";
        Reject(()=>ProtectedStartupMigration.ValidateOption(invalid),"Solo capture cannot admit a Duo image");
        invalid=solo(); invalid.FirmwareVersion="1.6.40";
        Reject(()=>ProtectedStartupMigration.ValidateOption(invalid),"unknown future firmware");
        var duo=AtariPreparationChecks.Option(true);
        // Duo options carry two install images and a PeerBuild hash as well as the FirmwareBuild
        // hash.
        Check(ProtectedStartupMigration.InstallImages(duo).Count==2 && duo.FirmwareBuild=="c4b04b10f726759f8182271c133449f12728aa44ab63af07ab828a8c336e5ba1" && duo.PeerBuild=="aa511abd91b3a3a31911812eebb7c1630688f50eec07b1a2bd7d9e34f3ed442e","published Duo pair remains exact");
        // A changed field must create a new confirmation policy
        // and cannot inherit an old physical-cartridge statement.
        foreach (string target in new[]{"a8pico","a8duo"})
        {
            // Single requires exactly one catalog row for each target. If there are none or
            // several, InvalidOperationException escapes Run, because this call is not wrapped in
            // Reject.
            var actual=EmbeddedCatalog.Firmware().Single(row=>row.Target==target);
            // Each target accepts one modern version or one legacy version. Only the modern cohort
            // goes through the migration checks inside the if below.
            bool qualifiedModern=target=="a8pico"?actual.FirmwareVersion=="1.6.46":actual.FirmwareVersion=="1.6.67";
            Check(qualifiedModern || actual.FirmwareVersion==(target=="a8pico"?"1.6.39":"1.6.38"),"actual packaged firmware belongs to an explicitly qualified cohort: "+target);
            var cohortImages=ProtectedStartupMigration.InstallImages(actual);
            Check(cohortImages.Count==(target=="a8duo"?2:1),"actual packaged factory images match the current source-qualified cohort: "+target);
            var actualReport=AtariPreparationChecks.Report(actual,true);
            var actualScan=new CardScan{Root="fixture-unused",Identity="native-usability-"+target,Firmware=actualReport};
            // Native readiness must not request another BOOTSEL loop or silently
            // turn the same confirmed card back into a quarantine state.
            Check(AtariPreparationPolicy.Inspect(actual,actualScan,Array.Empty<BootselAttestation>()).Action==AtariPreparationAction.Continue,"matching live firmware permits library preparation without another BOOTSEL loop: "+target);
            Check(AppController.FirmwareInstallFiles(target,actual,actualReport,actualScan.Identity,Array.Empty<BootselAttestation>()).Count==0,"matching live firmware emits no loose images or runtime update: "+target);
            if (qualifiedModern)
            {
                // The previous option comes from AtariPreparationChecks, with Duo selected for
                // a8duo, and stands for the cohort that the packaged firmware migrates from.
                var previousOption=AtariPreparationChecks.Option(target=="a8duo");
                var previousInstalled=AtariPreparationChecks.Report(previousOption,true);
                var prior=ProtectedStartupMigration.CreateAttestation(previousOption,previousInstalled,actualScan.Identity,"0011223344556677",actualScan.Identity,true,System.Threading.CancellationToken.None);
                // For Solo the policy id must be unchanged and the prior attestation must still
                // confirm. For Duo the id must differ and the prior attestation must not confirm.
                if(target=="a8pico")
                {
                    Check(ProtectedStartupMigration.PolicyId(actual)==ProtectedStartupMigration.PolicyId(previousOption),"identical Solo protected startup retains its existing confirmation");
                    Check(ProtectedStartupMigration.IsConfirmed(actual,previousInstalled,actualScan.Identity,new[]{prior}),"existing Solo protected confirmation permits the exact qualified runtime upgrade");
                }
                else
                {
                    Check(ProtectedStartupMigration.PolicyId(actual)!=ProtectedStartupMigration.PolicyId(previousOption),"changed Duo protected prefixes have a distinct confirmation policy");
                    Check(!ProtectedStartupMigration.IsConfirmed(actual,previousInstalled,actualScan.Identity,new[]{prior}),"an old Duo statement cannot attest the changed protected startup");
                }
                var matchingAttestation=ProtectedStartupMigration.CreateAttestation(actual,actualReport,actualScan.Identity,"0011223344556677",actualScan.Identity,true,System.Threading.CancellationToken.None);
                Check(ProtectedStartupMigration.IsCurrent(actual,actualReport,actualScan.Identity,new[]{matchingAttestation}),"the matching current cohort and checked-cartridge statement are accepted: "+target);
                // This copy is taken so that replacing FirmwareBuild with the previous cohort's
                // value leaves the catalog row untouched.
                var invalidOld=serializer.Deserialize<FirmwareOption>(serializer.Serialize(actual));
                invalidOld.FirmwareBuild=previousOption.FirmwareBuild;
                Reject(()=>ProtectedStartupMigration.ValidateOption(invalidOld),"old application under new cohort: "+target);
                var invalidFull=serializer.Deserialize<FirmwareOption>(serializer.Serialize(actual));
                // Artifact one is the establishment image in this selected
                // cohort; falling back to a follow-on row would validate the
                // wrong file and make the tamper check pass accidentally.
                invalidFull.Files.First(row=>!row.DesktopOnly && row.Destination.EndsWith(".uf2",StringComparison.OrdinalIgnoreCase)).Sha256=new string('0',64);
                Reject(()=>ProtectedStartupMigration.ValidateOption(invalidFull),"wrong new full image: "+target);
                invalidFull=serializer.Deserialize<FirmwareOption>(serializer.Serialize(actual));
                // Shortening the same selected image by one byte must also be rejected.
                invalidFull.Files.First(row=>!row.DesktopOnly && row.Destination.EndsWith(".uf2",StringComparison.OrdinalIgnoreCase)).Bytes--;
                Reject(()=>ProtectedStartupMigration.ValidateOption(invalidFull),"wrong new full image length: "+target);
                if(target=="a8duo")
                {
                    // Only Duo options carry a peer build, so only Duo is tested with a peer hash
                    // taken from the previous cohort.
                    var invalidPeer=serializer.Deserialize<FirmwareOption>(serializer.Serialize(actual));
                    invalidPeer.PeerBuild=previousOption.PeerBuild;
                    Reject(()=>ProtectedStartupMigration.ValidateOption(invalidPeer),"old Duo peer under new cohort");
                }
            }
        }
        // The total counts every passed Check and every correct Reject across the fixture cases
        // and both catalog targets.
        return checks;
    }
}
