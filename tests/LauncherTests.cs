/*
 * xUnit tests for the launcher. Each test gets an HttpListener on a random localhost port that
 * serves the files dictionary, plus a fresh temporary Root. Publish fills that dictionary with a
 * manifest, a zip package and a launcher download. Most tests drive Flow directly; one runs the
 * built launcher as a separate process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using VoxelFPS.Launcher;
using Xunit;

public sealed class LauncherTests : IDisposable
{
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly byte[] Game = File.ReadAllBytes(Path.Combine(Bin, "Game.exe"));
    private readonly HttpListener server = new HttpListener();
    // Served on 127.0.0.1 by path; other paths get 404, and the first `busy` requests 503.
    private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    /// <summary>
    /// Decremented on every request, so setting it to 1 makes only the next request return 503.
    /// </summary>
    private int busy;
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own GUID-named folder and port.
    /// </summary>
    private readonly Options options = new Options { Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), BaseUrl = "http://127.0.0.1:" + new Random().Next(20000, 40000) + "/" };
    private readonly View view = new View();

    /// <summary>
    /// Ignores all progress and text; Cancelled lets a test request cancellation before Step.
    /// </summary>
    private sealed class View : IFlowView
    {
        public bool Cancelled { get; set; }
        public void Status(string text) { }
        public void Info(string text) { }
        public void Progress(long done, long total) { }
    }

    public LauncherTests()
    {
        server.Prefixes.Add(options.BaseUrl);
        server.Start();
        // A background thread, so a blocked GetContext cannot keep the test process alive.
        new Thread(delegate ()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext c = server.GetContext();
                    byte[] body;
                    // The busy check comes before the file lookup, so even published files return
                    // 503 while busy is positive.
                    if (busy-- > 0) c.Response.StatusCode = 503;
                    else if (files.TryGetValue(c.Request.Url.AbsolutePath.Substring(1), out body)) c.Response.Close(body, false);
                    else c.Response.StatusCode = 404;
                    // Sends the status for the 503 and 404 branches.
                    c.Response.Close();
                }
            }
            // The server was stopped.
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Closing the listener makes GetContext throw, which ends the server thread through its
        // catch.
        server.Close();
    }

    // The stand-in game is the package unless another is given, and the newer launcher too.
    private void Publish(string version, byte[] package = null, string sha = null, int launcher = LauncherInfo.Version)
    {
        MemoryStream zip = new MemoryStream();
        using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
        {
            using (Stream s = archive.CreateEntry("Game.exe").Open()) s.Write(Game, 0, Game.Length);
        }
        // A custom package is served as given, and its hash is still computed below unless sha is
        // passed. For example, sha "00" pairs a valid zip with a mismatching hash.
        files["game.zip"] = package = package ?? zip.ToArray();
        files[LauncherInfo.DownloadName] = Game;
        // Uppercase hex with the dashes removed.
        sha = sha ?? BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "");
        string p = "{'url':'game.zip','sha256':'" + sha + "','exe':'Game.exe'}";
        // Built with single quotes, swapped for double quotes below; windows and mac share one
        // package entry.
        string json = "{'version':'" + version + "','launcher':" + launcher + ",'packages':{'windows':" + p + ",'mac':" + p + "}}";
        files["latest.json"] = Encoding.UTF8.GetBytes(json.Replace('\'', '"'));
    }

    [Fact]
    public void StartInstallsAndStartsTheGameThenFindsItUpToDate()
    {
        Publish("0.9.1");
        for (int run = 0; run < 2; run++)
        {
            // The first run installs the package and the second finds it current; both must start
            // the game and exit with 0.
            using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(Bin, LauncherInfo.LauncherFileName), "--root " + options.Root + " --url " + options.BaseUrl) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The game prints its working directory, which Launch sets to the exe folder, here
                // Root.
                Assert.Contains("запущена в " + options.Root, p.StandardOutput.ReadToEnd());
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
        string log = File.ReadAllText(Path.Combine(options.Root, "launcher.log"));
        Assert.Contains("итог: Updated", log);
        Assert.Contains("итог: UpToDate", log);
    }

    [Fact]
    public void NewerLauncherReplacesThisOneAndRestarts()
    {
        Publish("0.9.1", launcher: LauncherInfo.Version + 1);
        Assert.Equal(Flow.Next.Restarted, new Flow(options, view).Step());
        // The launcher download is published as the Game bytes, so finding them at the launcher
        // path shows the file was replaced.
        Assert.Equal(Game, File.ReadAllBytes(Path.Combine(options.Root, LauncherInfo.LauncherFileName)));
    }

    [Fact]
    public void WithNoGameInstalledServerAnswersDecideTheNextStep()
    {
        // The first request gets 503, giving Busy. With nothing published, the next manifest
        // request gets 404, which the asserts expect to end as Refused and Error.
        busy = 1;
        Flow f = new Flow(options, view);
        Assert.Equal(Flow.Next.Busy, f.Step());
        Assert.Equal(Flow.Next.Error, f.Step());
        Assert.Equal(UpdateOutcome.Refused, f.Result.Outcome);
        Assert.False(f.Result.CanPlay);
        Publish("0.9.1");
        Assert.Equal(Flow.Next.Play, new Flow(options, view).Step());
        // With the server down and Root deleted, the new Flow is offline with nothing installed,
        // so Step gives Error and Launch fails.
        server.Stop();
        Directory.Delete(options.Root, true);
        f = new Flow(options, view);
        Assert.Equal(Flow.Next.Error, f.Step());
        Assert.Equal(UpdateOutcome.Offline, f.Result.Outcome);
        Assert.False(f.Launch());
    }

    [Fact]
    public void InstalledGameStaysPlayableWhenAnUpdateFails()
    {
        Publish("0.9.1");
        Flow f = new Flow(options, view);
        Assert.Equal(Flow.Next.Play, f.Step());
        // A hash mismatch gives Error, yet the installed 0.9.1 stays playable.
        Publish("0.9.2", sha: "00");
        Assert.Equal(Flow.Next.Error, f.Step());
        Assert.True(f.Result.CanPlay);
        Publish("0.9.2", Encoding.UTF8.GetBytes("not a zip"));
        Assert.Equal(Flow.Next.Error, f.Step());
        Assert.Equal(UpdateOutcome.Failed, f.Result.Outcome);
        server.Stop();
        // Offline with an install falls back to the installed 0.9.1 manifest and plays.
        Assert.Equal(Flow.Next.Play, f.Step());
        Assert.Equal("0.9.1", f.Result.Manifest.Version);
        Assert.True(f.Launch());
    }

    [Fact]
    public void CancelStopsTheDownload()
    {
        Publish("0.9.1");
        // Cancelling before Step must end the run with Exit.
        view.Cancelled = true;
        Assert.Equal(Flow.Next.Exit, new Flow(options, view).Step());
    }
}
