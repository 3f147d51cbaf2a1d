/*
 * Starts copies of the built converter launcher as child processes from temporary folder layouts,
 * then checks their exit codes and messages. Place copies the launcher files from the test output
 * directory. PlaceConverter writes a shared converter file whose content cannot match the pinned
 * digest. Run captures both output streams. Between them, the tests cover the refusals for an
 * unknown or case-mismatched backend, a platforms folder in the wrong place, a missing converter
 * and a linked converter.
 */
using System.Diagnostics;
using Xunit;

namespace PowerEngine.Tests;

/// <summary>
/// Runs the built converter launcher (SharedConverterLauncher) as its own process, placed in temporary payload folders. It
/// finds its own path through the kernel32 stand-in, so it is started through its apphost, never `dotnet X.dll`.
/// </summary>
public class LauncherTests
{
    /// <summary>
    /// Every file the apphost needs beside it; each must already exist in the test output
    /// directory, or File.Copy throws.
    /// </summary>
    static readonly string[] LauncherFiles =
    [
        "SharedConverterLauncher", "SharedConverterLauncher.dll", "SharedConverterLauncher.runtimeconfig.json",
        "SharedConverterLauncher.deps.json", "kernel32.dll.so",
    ];

    /// <summary>Copies the built launcher into root/folder and returns its apphost.</summary>
    static string Place(string root, string folder)
    {
        string directory = Path.Combine(root, folder);
        Directory.CreateDirectory(directory);
        // File.Copy without overwrite throws if a file already exists, so each root/folder pair
        // can be placed only once.
        foreach (string file in LauncherFiles) File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(directory, file));
        return Path.Combine(directory, "SharedConverterLauncher");
    }

    static void PlaceConverter(string root)
    {
        Directory.CreateDirectory(Path.Combine(root, "shared"));
        // Puts the converter in root/shared, two levels above a launcher placed at
        // root/platforms/<backend>, which is the layout the first test reaches the integrity check
        // with.
        File.WriteAllText(Path.Combine(root, "shared", "MIVIZA-Converter.exe"), "not the pinned converter");
    }

    static (int Code, string Output, string Error) Run(string launcher)
    {
        var information = new ProcessStartInfo(launcher, "--input game.d64")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using Process process = Process.Start(information)!;
        // Both streams are read asynchronously before waiting, so a full pipe buffer on either
        // cannot block the child and stall WaitForExit.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        Task<string> error = process.StandardError.ReadToEndAsync();
        // A launcher that hangs past 60 seconds fails this assert instead of stalling the test
        // run.
        Assert.True(process.WaitForExit(60000), "The launcher did not exit.");
        return (process.ExitCode, output.Result, error.Result);
    }

    static string NewRoot() => Path.Combine(Path.GetTempPath(), "power-engine-launcher-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void CorrectlyPlacedLauncherRefusesAConverterThatFailsThePinnedHash()
    {
        string root = NewRoot();
        try
        {
            PlaceConverter(root);
            var (code, output, error) = Run(Place(root, "platforms/c64"));

            Assert.Equal(78, code);
            Assert.Contains("Power Engine converter: The shared converter failed its integrity check.", error);
            Assert.Equal("", output);
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void MisplacedLauncherOrMissingOrLinkedConverterIsRefused()
    {
        string root = NewRoot();
        try
        {
            // The converter exists in payload/shared, so the refusal below comes from the
            // upper-case C64 folder name, not from a missing converter.
            PlaceConverter(Path.Combine(root, "payload"));
            // The backend match is case-sensitive.
            var unknown = Run(Place(root, "payload/platforms/C64"));
            Assert.Equal(64, unknown.Code);
            Assert.Contains("Unknown converter backend.", unknown.Error);

            PlaceConverter(Path.Combine(root, "outside"));
            var outside = Run(Place(root, "outside/tools/a8pico"));
            Assert.Equal(64, outside.Code);
            Assert.Contains("must be inside the verified platforms folder", outside.Error);

            // Nothing is placed under empty/shared, so the converter is missing.
            var missing = Run(Place(root, "empty/platforms/kungfu"));
            Assert.Equal(66, missing.Code);
            Assert.Contains("The shared converter is missing or its path is linked.", missing.Error);

            Directory.CreateDirectory(Path.Combine(root, "linked", "shared"));
            // A symbolic link pointing at a real converter file gets the same refusal as a missing
            // file.
            File.CreateSymbolicLink(Path.Combine(root, "linked", "shared", "MIVIZA-Converter.exe"), Path.Combine(root, "payload", "shared", "MIVIZA-Converter.exe"));
            var linked = Run(Place(root, "linked/platforms/c128"));
            Assert.Equal(66, linked.Code);
            Assert.Contains("The shared converter is missing or its path is linked.", linked.Error);
        }
        finally { Directory.Delete(root, true); }
    }
}
