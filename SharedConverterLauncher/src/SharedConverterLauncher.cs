/*
 * Finds the running executable and checks that it sits in a backend folder named from a fixed
 * list, inside a folder named platforms, with the converter in a sibling shared folder. Paths
 * containing reparse points are rejected, and the converter's SHA-256 digest must match a constant
 * before it is started. The backend name and each argument are quoted into one command line. The
 * child's output is relayed until it exits, and its exit code is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal static class SharedConverterLauncher
{
    /// <summary>
    /// Lowercase hex with no separators, compared ordinally, so letter case matters.
    /// </summary>
    const string ExpectedHostSha256 = "419e5bf80086afe1f9a783b91b96d1cf33f5e9f0c8af6465e961eea350cdb6df";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetModuleFileName(IntPtr module, StringBuilder name, int length);

    /// <summary>
    /// Walks from the full path through each parent directory, returning false if any of them,
    /// including the file itself, has the reparse-point attribute; a missing component makes
    /// GetAttributes throw instead.
    /// </summary>
    static bool OrdinaryPath(string file)
    {
        string full = Path.GetFullPath(file);
        for (string part = full; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
        {
            if ((File.GetAttributes(part) & FileAttributes.ReparsePoint) != 0) return false;
            string parent = Path.GetDirectoryName(part);
            // At a root GetDirectoryName returns null, which ends the loop; this check also stops
            // a path whose parent equals itself.
            if (string.Equals(parent, part, StringComparison.OrdinalIgnoreCase)) break;
        }
        return true;
    }

    /// <summary>
    /// Follows Windows argument parsing: backslashes are counted and doubled only when a quote
    /// follows, adding one more to escape an embedded quote.
    /// </summary>
    static string Quote(string value)
    {
        var result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char character in value)
        {
            if (character == '\\') slashes++;
            else
            {
                if (character == '"') result.Append('\\', slashes * 2 + 1);
                else result.Append('\\', slashes);
                slashes = 0;
                result.Append(character);
            }
        }
        // Trailing backslashes are doubled so they do not escape the closing quote; dir\ becomes
        // "dir\\".
        result.Append('\\', slashes * 2);
        result.Append('"');
        return result.ToString();
    }

    static int Fail(string message, int code)
    {
        Console.Error.WriteLine("Power Engine converter: " + message);
        return code;
    }

    static int Main(string[] args)
    {
        try
        {
            var builder = new StringBuilder(32768);
            // A null module handle asks for the running executable's path; zero means failure and
            // a length at or above capacity means truncation.
            uint length = GetModuleFileName(IntPtr.Zero, builder, builder.Capacity);
            if (length == 0 || length >= builder.Capacity || !OrdinaryPath(builder.ToString()))
                return Fail("The launcher path is not an ordinary absolute file.", 78);

            string backendDirectory = Path.GetDirectoryName(builder.ToString());
            string backend = Path.GetFileName(backendDirectory);
            // Array.IndexOf uses default string equality, so the folder name must match one of
            // these exactly, case included.
            string[] allowed = { "c64", "a8pico", "a8duo", "c128", "kungfu" };
            if (Array.IndexOf(allowed, backend) < 0)
                return Fail("Unknown converter backend.", 64);

            string platformsDirectory = Path.GetDirectoryName(backendDirectory);
            if (!string.Equals(Path.GetFileName(platformsDirectory), "platforms", StringComparison.Ordinal))
                return Fail("The launcher must be inside the verified platforms folder.", 64);

            string sharedDirectory = Path.Combine(Path.GetDirectoryName(platformsDirectory), "shared");
            string host = Path.Combine(sharedDirectory, "MIVIZA-Converter.exe");
            if (!File.Exists(host) || !OrdinaryPath(host))
                return Fail("The shared converter is missing or its path is linked.", 66);

            // The stream stays open with read-only sharing through both the hash and the child
            // start.
            using (FileStream stream = new FileStream(host, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 algorithm = SHA256.Create())
            {
                string observed = BitConverter.ToString(algorithm.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!string.Equals(observed, ExpectedHostSha256, StringComparison.Ordinal))
                    return Fail("The shared converter failed its integrity check.", 78);

                StringBuilder arguments = new StringBuilder("--backend ").Append(Quote(backend));
                foreach (string arg in args) arguments.Append(' ').Append(Quote(arg));
                var information = new ProcessStartInfo(host, arguments.ToString());
                information.UseShellExecute = false;
                information.CreateNoWindow = true;
                information.RedirectStandardOutput = true;
                information.RedirectStandardError = true;
                // The child inherits the caller's working directory, not the launcher's folder.
                information.WorkingDirectory = Environment.CurrentDirectory;
                information.EnvironmentVariables.Remove("NODE_OPTIONS");
                information.EnvironmentVariables.Remove("NODE_PATH");

                using (Process child = Process.Start(information))
                {
                    if (child == null)
                        return Fail("The verified shared converter could not be started.", 71);
                    // Both pipes are drained concurrently as raw bytes, so a child filling one
                    // pipe does not stall while the other is read.
                    var output = Task.Factory.StartNew(() => child.StandardOutput.BaseStream.CopyTo(Console.OpenStandardOutput()));
                    var error = Task.Factory.StartNew(() => child.StandardError.BaseStream.CopyTo(Console.OpenStandardError()));
                    child.WaitForExit();
                    // Waiting on the copies after exit keeps trailing output from being dropped.
                    Task.WaitAll(output, error);
                    return child.ExitCode;
                }
            }
        }
        catch (Exception)
        {
            // Any exception, such as a missing path component or a failed start, returns code 71.
            return Fail("The converter could not verify or start its shared runtime.", 71);
        }
    }
}
