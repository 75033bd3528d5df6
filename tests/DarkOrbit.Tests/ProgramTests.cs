/*
 * Tests Program's diagnostic log and its handling of config.json at start-up. The log is tested by
 * direct calls to Program.Log. Start-up is tested by launching the built DarkOrbit.Desktop.exe
 * against a fresh data root and polling a file until it shows the expected content, after which
 * the process is killed.
 */
using DarkOrbit.Desktop;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace DarkOrbit.Tests;

public class ProgramTests
{
    // Program reads the data root once, in its static constructor, so it is set before any test runs.
    [ModuleInitializer]
    internal static void UseTemporaryDataRoot() => Environment.SetEnvironmentVariable("DARKORBIT_CLIENT_DATA_ROOT", NewFolder());

    /// <summary>
    /// Each call gives a new empty folder under the temp directory, named by a fresh GUID.
    /// </summary>
    internal static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "darkorbit-tests", Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void LogWritesTypeAndHResultOnlyAndRotatesAbove512000Bytes()
    {
        var file = Path.Combine(Program.DataRoot, "diagnostic.log");
        Program.Log(new InvalidOperationException("secret token"));
        var line = File.ReadAllText(file);
        // 0x80131509 is the HResult of InvalidOperationException, and 0x80131620 below is that of
        // IOException. The exception message must not be written.
        Assert.Contains("InvalidOperationException 0x80131509", line);
        Assert.DoesNotContain("secret", line);
        // The added bytes push the file past 512000 bytes. The next Log moves the whole file to
        // .previous and starts a new file holding only the new line.
        File.AppendAllText(file, new string('x', 512000));
        Program.Log(new IOException());
        Assert.True(new FileInfo(file + ".previous").Length > 512000);
        Assert.EndsWith("IOException 0x80131620\n", File.ReadAllText(file));
    }

    // Starts the built client as its users do, with its own data root, and ends it once it has
    // done what is looked for.
    static string Start(string config, Func<string, bool> done, string file)
    {
        var root = NewFolder();
        File.WriteAllText(Path.Combine(root, "config.json"), config);
        var info = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DarkOrbit.Desktop.exe")) { UseShellExecute = false };
        info.EnvironmentVariables["DARKORBIT_CLIENT_DATA_ROOT"] = root;
        using var client = Process.Start(info)!;
        try
        {
            var path = Path.Combine(root, file);
            // Polls up to 300 times at 100 ms, about 30 seconds. The file's text is returned
            // whether or not done matched; if the file never appeared, ReadAllText throws.
            for (var i = 0; i < 300 && !(File.Exists(path) && done(File.ReadAllText(path))); i++) Thread.Sleep(100);
            return File.ReadAllText(path);
        }
        finally { client.Kill(); }
    }

    [Fact]
    public void StartMigratesTheConfigAndLogsABrokenOne()
    {
        // A version 0 config holding the old LAN address must be saved again as version 1 with the
        // public server. The ": 1" spacing shows the file is written indented.
        var saved = Start("{\"ConfigVersion\":0,\"Server\":\"http://192.168.1.198/\"}", x => x.Contains("\"ConfigVersion\": 1"), "config.json");
        Assert.Contains("\"Server\": \"https://play.example/\"", saved);
        // For the unparsable config, any content in diagnostic.log ends the wait, and that content
        // must name JsonException.
        Assert.Contains("JsonException", Start("{broken", x => x.Length > 0, "diagnostic.log"));
    }
}
