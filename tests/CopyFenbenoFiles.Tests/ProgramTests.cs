/*
 * Runs a copy of the built program under mono against a temporary folder, then checks its console
 * output, the files it patched and the body it posted to a local HTTP listener. Each test gets a
 * fresh programFiles folder and fills it with "old" files, optional registry values and service
 * status files before calling Run. Run points the MonitorUrl setting at a free loopback port and
 * starts the program with that folder as working directory and stdin closed. It then requires exit
 * code 0 and a final "Press any key to continue.." line. The returned report is the first request
 * body, or null when the monitor is down or silent for 10 seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace CopyFenbenoFiles.Tests;

/// <summary>
/// Runs the built program under mono with a fresh folder standing for Program Files, its own
/// registry folder, stubs/ on PATH and its config pointed at this test's monitor.
/// </summary>
public class ProgramTests
{
    const string MainFile = @"Fenbeno\PrismWeb\vnext\src\features\emails\mailSender.js";
    const string V1File = @"Fenbeno\PrismWeb\vnext\src\features\emails\v1\mailSender.js";
    /// <summary>
    /// Five levels up from the test output folder; the built program, its resources and the stubs
    /// folder are all located from here.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    static readonly string ProjectDir = Path.Combine(Root, "src", "CopyFenbenoFiles");

    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets its own empty folder, which is
    /// also the program's working directory.
    /// </summary>
    readonly string programFiles = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// The content "old" lets a test tell an untouched file from a patched one.
    /// </summary>
    void Install(string file) => File.WriteAllText(Path.Combine(programFiles, file), "old");

    byte[] Read(string file) => File.ReadAllBytes(Path.Combine(programFiles, file));

    /// <summary>
    /// Lays values.xml under the folder Run passes as MONO_REGISTRY_PATH, so it is read as the
    /// LocalMachine key software\fenbeno\prism.
    /// </summary>
    void SetRegistry(string values) =>
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(programFiles, "registry/LocalMachine/software/fenbeno/prism")).FullName + "/values.xml", values);

    /// <summary>
    /// Prepends the UTF-8 byte order mark, so the tests require patched files to be the project's
    /// resource bytes written with a BOM.
    /// </summary>
    static byte[] Resource(string name) => [.. Encoding.UTF8.GetPreamble(), .. File.ReadAllBytes(Path.Combine(ProjectDir, name))];

    (string Output, string? Report) Run(bool monitorUp = true)
    {
        // Port 0 makes the OS pick a free port; only its number is kept, for the HttpListener
        // below.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // When monitorUp is false this listener is never started, so nothing answers at url.
        using var monitor = new HttpListener();
        monitor.Prefixes.Add(url);
        Task<string>? report = null;
        if (monitorUp)
        {
            monitor.Start();
            // Serves exactly one request and returns its body; GetContext blocks until that
            // request arrives.
            report = Task.Run(() =>
            {
                var context = monitor.GetContext();
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close();
                return body;
            });
        }

        // A fresh copy of the build output per run, so rewriting the config never touches
        // bin/Debug or another run.
        var exeDir = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(ProjectDir, "bin/Debug/net48")))
        {
            File.Copy(file, Path.Combine(exeDir, Path.GetFileName(file)));
        }
        var config = Path.Combine(exeDir, "CopyFenbenoFiles.exe.config");
        var xml = XDocument.Load(config);
        // Single throws unless the config has exactly one add element keyed MonitorUrl.
        xml.Descendants("add").Single(e => (string?)e.Attribute("key") == "MonitorUrl").SetAttributeValue("value", url);
        xml.Save(config);

        var start = new ProcessStartInfo("mono", Path.Combine(exeDir, "CopyFenbenoFiles.exe"))
        {
            WorkingDirectory = programFiles,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.Environment["MONO_REGISTRY_PATH"] = Path.Combine(programFiles, "registry");
        // ':' is the Unix PATH separator; putting stubs first makes commands the program runs
        // resolve there before system ones.
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + start.Environment["PATH"];
        using var program = Process.Start(start)!;
        // Closing stdin gives end of input, so the program's closing key prompt returns instead of
        // waiting.
        program.StandardInput.Close();
        var output = program.StandardOutput.ReadToEnd();
        Assert.True(program.WaitForExit(60000));
        Assert.Equal(0, program.ExitCode);
        Assert.EndsWith("Press any key to continue.." + Environment.NewLine, output);
        // Null when the monitor was never started or no request came within 10 seconds.
        return (output, report != null && report.Wait(10000) ? report.Result : null);
    }

    [Fact]
    public void MissingMainFileFailsWritesNothingAndStillRestartsAndReports()
    {
        Install(V1File);

        var (output, report) = Run();

        Assert.Contains("Missing correct Fenbeno version.", output);
        Assert.Contains("Unsuccesfull update exited with error:" + Environment.NewLine + "Wrong version error", output);
        Assert.Equal("old"u8.ToArray(), Read(V1File));
        Assert.False(File.Exists(Path.Combine(programFiles, MainFile)));
        Assert.DoesNotContain("Fenbeno.WebExpress:", output);
        Assert.Contains("iisreset: Internet services successfully restarted", output);
        // A failed update still exits 0 and reports "failed"; no registry was set here, so the id
        // is "n/a".
        Assert.Equal("{ \"patch\": \"v5.7.6\", \"status\": \"failed\", \"id\": \"n/a\" }", report);
    }

    [Fact]
    public void PatchesMainAndV1FromTheirOwnResources()
    {
        Install(MainFile);
        Install(V1File);

        var (output, _) = Run();

        Assert.Equal(Resource("mailSender.js"), Read(MainFile));
        Assert.Equal(Resource("v1mailSender.js"), Read(V1File));
        Assert.Contains("Update completed successfully!", output);
    }

    [Fact]
    public void PatchesMainAloneWhenV1IsNotInstalled()
    {
        Install(MainFile);

        var (output, _) = Run();

        Assert.Equal(Resource("mailSender.js"), Read(MainFile));
        Assert.False(File.Exists(Path.Combine(programFiles, V1File)));
        Assert.Contains("Update completed successfully!", output);
    }

    [Fact]
    public void RestartsTheServiceThenResetsIisInOrder()
    {
        Install(MainFile);
        File.WriteAllText(Path.Combine(programFiles, "Fenbeno.WebExpress.service"), "Running");

        var (output, _) = Run();

        // Index of each expected line in the output; no -1 means all appeared, and equality with
        // the sorted array means they appeared in this order.
        var order = new[] { "Update completed successfully!", "Fenbeno.WebExpress: Stopped", "Fenbeno.WebExpress: Running",
            "iisreset: Internet services successfully restarted", "Press any key to continue.." }.Select(line => output.IndexOf(line)).ToArray();
        Assert.DoesNotContain(-1, order);
        Assert.Equal(order.Order(), order);
        Assert.Equal("Running", File.ReadAllText(Path.Combine(programFiles, "Fenbeno.WebExpress.service")));
    }

    [Fact]
    public void RestartsTheServiceWhenItsStopOutlastsTheWait()
    {
        Install(MainFile);
        File.WriteAllText(Path.Combine(programFiles, "Fenbeno.WebExpress.service"), "Running");
        var serviceProcess = Path.Combine(programFiles, "Fenbeno.WebExpress");
        // A copy of sleep named as the service stays alive for 8 seconds, so stopping leaves the
        // service StopPending until that process exits.
        File.Copy("/bin/sleep", serviceProcess);
        using var service = Process.Start(serviceProcess, "8");

        var (output, _) = Run();

        Assert.Contains("Fenbeno.WebExpress: StopPending", output);
        Assert.Contains("Fenbeno.WebExpress: Running", output);
        Assert.Equal("Running", File.ReadAllText(Path.Combine(programFiles, "Fenbeno.WebExpress.service")));
    }

    [Fact]
    public void ReportsSuccessWithTheInstallationId()
    {
        Install(MainFile);
        SetRegistry("<values><value name=\"fenbenouid\" type=\"string\">FB-42</value></values>");

        var (_, report) = Run();

        Assert.Equal("{ \"patch\": \"v5.7.6\", \"status\": \"success\", \"id\": \"FB-42\" }", report);
    }

    [Fact]
    public void ReportsNotAvailableWhenTheKeyHasNoId()
    {
        Install(MainFile);
        // The key exists but has no fenbenouid value, which must still yield "n/a".
        SetRegistry("<values></values>");

        var (_, report) = Run();

        Assert.Contains("\"id\": \"n/a\"", report);
    }

    [Fact]
    public void UnreachableMonitorDoesNotFailTheUpdate()
    {
        Install(MainFile);

        var (output, _) = Run(monitorUp: false);

        Assert.Contains("Update completed successfully!", output);
    }
}
