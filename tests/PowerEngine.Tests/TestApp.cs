using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using RenvoNor;

[assembly: AvaloniaTestApplication(typeof(PowerEngine.Tests.TestApp))]
// Several tests capture the console or set the program's static seams, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PowerEngine.Tests;

/// <summary>
/// Starts the program's own DesktopApp on Avalonia's headless platform for window tests, and gives the
/// whole test run a profile folder of its own before anything reads settings.
/// </summary>
public static class TestApp
{
    internal static readonly string Profile = Path.Combine(Path.GetTempPath(), "power-engine-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void UseTestProfile() => Environment.SetEnvironmentVariable("MIVIZA_DESKTOP_PROFILE", Profile);

    /// <summary>Runs the program's command line as its Main does, with standard output and error captured.</summary>
    internal static (int Code, string Output, string Error) RunMain(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (previousOut, previousError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try { return (DesktopProgram.Main(args), output.ToString(), error.ToString()); }
        finally { Console.SetOut(previousOut); Console.SetError(previousError); }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<DesktopApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
