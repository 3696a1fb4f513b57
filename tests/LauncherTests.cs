/*
 * Tests drive both launcher scripts through the example host's Scene and the stub frame loop,
 * against a local HTTP server. The constructor builds a release under root/server: zips whose
 * single entries hold marker text, shell scripts that leave a .ran file, and version files. It
 * also makes a fresh install folder the working directory, captures console output and starts an
 * HttpListener serving that release. Each test builds a scene and runs frames until a condition
 * holds or the launcher quits. It then checks UI fields, files on disk and the saved player file.
 * Dispose stops the server and deletes the whole tree.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test: a fresh working folder (the install), the release made in root/server and served on 127.0.0.1.
public class LauncherTests : IDisposable
{
    /// <summary>
    /// On Windows this is an absolute path. Elsewhere "C:" is an ordinary folder name, so the path
    /// is relative to the current directory, which each test sets to install.
    /// </summary>
    const string PlayerFile = "C:/Users/Public/RizzMaker/player.rzz";
    const string TempDownload = "C:/Users/Public/RizzMaker/tempDownload";
    readonly string root = Directory.CreateTempSubdirectory().FullName;
    readonly string install;
    readonly StringWriter output = new();
    readonly HttpListener listener = new();
    readonly string url;

    public LauncherTests()
    {
        install = Directory.CreateDirectory(root + "/install").FullName;
        // The working directory is process-wide, which is why the assembly disables test
        // parallelization.
        Directory.SetCurrentDirectory(install);
        // Captured so tests can look for OpenURL lines, exceptions printed by the frame loop, and
        // the Win32Exception text.
        Console.SetOut(output);
        var folder = root + "/server/RizzMaker-Test";
        // Each entry's text ("dll", "rm", "program") names its archive, so an assertion can tell
        // which zip an extracted file came from.
        Zip(folder + "/UnityDll.zip", "UnityPlayer.dll", "dll");
        Zip(folder + "/RMLauncher_Data/sharedassets0.assets.resS.zip", "sharedassets0.assets.resS", "rm");
        Zip(folder + "/RizzMakerProgram_Data/sharedassets0.assets.resS.zip", "sharedassets0.assets.resS", "program");
        foreach (var bat in new[] { "/DeleteFiles.bat", "/RMLauncher.bat" })
        {
            // The script touches "<its own path>.ran", which AssertRan waits for.
            File.WriteAllText(folder + bat, "#!/bin/sh\ntouch \"$0.ran\"\n");
            // 0b111_101_101 is mode 0755: the owner can read, write and execute; group and others
            // can read and execute.
            File.SetUnixFileMode(folder + bat, (UnixFileMode)0b111_101_101);
        }
        // includeBaseDirectory is true, so every entry starts with RizzMaker-Test/ and extraction
        // yields a RizzMaker-Test folder.
        ZipFile.CreateFromDirectory(folder, root + "/server/RizzMaker-Test.zip", CompressionLevel.Fastest, true);
        Zip(root + "/server/LauncherVersion.zip", "RizzMaker-main/LauncherVersion.txt", "0.0.1\n0.0.2");
        File.WriteAllText(root + "/server/version.txt", "0.0.2\n");

        // Port 0 lets the OS pick a free loopback port; the probe is stopped so the HttpListener
        // can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // A request for /version.txt maps to root/server/version.txt; a path that matches
                // no file gets a 404 with an empty body.
                var file = root + "/server" + context.Request.Url.AbsolutePath;
                if (!File.Exists(file)) context.Response.StatusCode = 404;
                context.Response.Close(File.Exists(file) ? File.ReadAllBytes(file) : [], true);
            }
        });
    }

    public void Dispose()
    {
        listener.Stop();
        // Leaves the temporary tree before deleting it.
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(root, true);
    }

    /// <summary>
    /// The entry name may contain folders, as with RizzMaker-main/LauncherVersion.txt; the
    /// archive's parent folder is created first.
    /// </summary>
    static void Zip(string path, string entry, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
        writer.Write(text);
    }

    static T Build<T>(params string[] settings) where T : MonoBehaviour, new() => Scene.Build<T>(settings).GetComponent<T>();

    // Frames until the launcher quits (true) or until() holds; a stuck job ends after some seconds.
    static bool Run(Func<bool> until, double seconds = 10)
    {
        // Run(() => false) therefore runs until the launcher quits or ten seconds pass, and
        // returns true only in the first case.
        var end = DateTime.Now.AddSeconds(seconds);
        return PlayerLoop.Run(() => until() || DateTime.Now > end);
    }

    /// <summary>
    /// The script runs as a separate process, so its marker is polled for up to 5000 ms.
    /// </summary>
    static void AssertRan(string bat) => Assert.True(SpinWait.SpinUntil(() => File.Exists(bat + ".ran"), 5000), bat);

    [Fact]
    public void PlayerSavesLoadsAndSkipsAnUnreadableFile()
    {
        Build<Launcher>(); // no DeleteFiles.bat here: the launcher quits
        // With no player file, the expected saved defaults are version 0.0.1 and New_Launcher
        // false.
        Assert.True(Run(() => false));
        Assert.Equal(("0.0.1", false), (SaveSystem.LoadPlayer().Version_Launcher, SaveSystem.LoadPlayer().New_Launcher));

        File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.9\",\"New_Launcher\":true,\"Initial_Path\":\"here\"}");
        var player = Build<Launcher>().gameObject.GetComponent<Player>();
        Run(() => false);
        Assert.Equal(("0.0.9", true, "here"), (player.Version_Launcher, player.New_Launcher, player.Initial_Path));

        // An unreadable file must still let the launcher quit, leaving Version_Launcher null.
        File.WriteAllText(PlayerFile, "not json");
        player = Build<Launcher>().gameObject.GetComponent<Player>();
        Assert.True(Run(() => false));
        Assert.Null(player.Version_Launcher);
    }

    [Fact]
    public void LauncherStartChecksTheVersion()
    {
        // A leftover download folder is expected to be gone after Start.
        Directory.CreateDirectory(TempDownload + "/old");
        File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.1\"}");
        // With DeleteFiles.bat present the launcher stays open instead of quitting, as the first
        // test relies on.
        File.WriteAllText("DeleteFiles.bat", "");
        // The served version equals the saved 0.0.1, so "Current Version" and the Games button are
        // expected.
        File.WriteAllText(root + "/server/version.txt", "0.0.1");
        var launcher = Build<Launcher>("versionUrl=" + url + "version.txt");
        Run(() => launcher.Button_Games.activeSelf);
        Assert.False(Directory.Exists(TempDownload));
        Assert.Equal(("Current Version", "0.0.1", false), (launcher.Kb.text, launcher.Launcher_Version.text, launcher.New_Version.activeSelf));

        File.WriteAllText(root + "/server/version.txt", "0.0.2");
        launcher = Build<Launcher>("versionUrl=" + url + "version.txt");
        Run(() => launcher.Kb.text.StartsWith("Download"));
        Assert.Equal(("Download Patch : 0 %", true, false), (launcher.Kb.text, launcher.New_Version.activeSelf, launcher.Button_Games.activeSelf));
        // A rotation that is no longer the identity shows the loading spinner turned during the
        // download.
        Assert.NotEqual(Quaternion.Euler(0, 0, 0), launcher.Loading.rotation);

        launcher = Build<Launcher>("versionUrl=" + url + "missing.txt"); // a failed request offers no update
        Run(() => launcher.Button_Games.activeSelf);
        Assert.False(launcher.New_Version.activeSelf);
    }

    [Fact]
    public void LauncherUpdatesThroughTheExtractedFolder()
    {
        string[] settings = ["versionUrl=" + url + "version.txt", "downloadUrl=" + url + "RizzMaker-Test.zip"];
        File.WriteAllText("DeleteFiles.bat", "");
        var launcher = Build<Launcher>(settings);
        // Waits until an update is offered, then clicks its button.
        Run(() => launcher.New_Version.activeSelf);
        launcher.gameObject.SendMessage("StartDownload");
        Assert.True(Run(() => false));
        Assert.Equal(100, launcher.progressBar.value);
        var folder = TempDownload + "/RizzMaker-Test";
        Assert.Equal("program", File.ReadAllText(folder + "/RizzMakerProgram_Data/sharedassets0.assets.resS"));
        // Nested zips are expected to be unpacked in place and then removed.
        Assert.False(File.Exists(folder + "/UnityDll.zip") || File.Exists(folder + "/RizzMakerProgram_Data/sharedassets0.assets.resS.zip"));
        Assert.Equal((install, true), (SaveSystem.LoadPlayer().Initial_Path, SaveSystem.LoadPlayer().New_Launcher));
        AssertRan(folder + "/DeleteFiles.bat");

        // The run that DeleteFiles.bat starts, in the extracted folder; the link stands for Windows' one C: drive.
        Directory.SetCurrentDirectory(folder);
        // Because PlayerFile and TempDownload are relative here, the link makes them reach the
        // same files under install as before the folder change.
        Directory.CreateSymbolicLink("C:", install + "/C:");
        launcher = Build<Launcher>(settings);
        Assert.True(Run(() => false));
        Assert.Equal(install, launcher.Test.text);
        // UnityDll.zip is expected to be unpacked into the saved Initial_Path.
        Assert.Equal("dll", File.ReadAllText(install + "/UnityPlayer.dll"));
        Assert.Equal(("0.0.2", false), (SaveSystem.LoadPlayer().Version_Launcher, SaveSystem.LoadPlayer().New_Launcher));
        AssertRan(install + "/RMLauncher.bat");

        Directory.SetCurrentDirectory(install);
        // Back in install with 0.0.2 saved and served, the Games button must appear rather than an
        // update offer.
        launcher = Build<Launcher>(settings);
        Run(() => launcher.Button_Games.activeSelf || launcher.New_Version.activeSelf);
        Assert.True(launcher.Button_Games.activeSelf);
    }

    [Fact]
    public void LinksOpenTheirFieldsUrls()
    {
        string[] links = ["Web_Site=w", "News_1=n1", "News_2=n2", "Social_1=f", "Social_2=d", "Social_3=y"];
        // No frames run here, so only the button methods are called, and each scene prints its six
        // URLs in order.
        foreach (var scene in new[] { Scene.Build<Launcher>(links), Scene.Build<RMLauncher>(links) })
            foreach (var button in new[] { "WebSite", "News1", "News2", "Facebook", "Discord", "Youtube" })
                scene.SendMessage(button);
        Assert.Equal(string.Concat(Enumerable.Repeat("OpenURL w\nOpenURL n1\nOpenURL n2\nOpenURL f\nOpenURL d\nOpenURL y\n", 2)), output.ToString());
    }

    [Fact]
    public void RMLauncherStartReadsTheServedVersion()
    {
        var launcher = Build<RMLauncher>("Download_Launch_Version=" + url + "LauncherVersion.zip");
        var data = Application.dataPath;
        // Both the downloaded zip and the text extracted from it must be cleaned out of dataPath.
        Func<bool> deleted = () => !File.Exists(data + "/LauncherVersion.zip") && !File.Exists(data + "/RizzMaker-main/LauncherVersion.txt");
        Run(() => launcher.New_Versione_Mex.activeSelf && deleted());
        Assert.Equal(("0.0.1", true, false, true), (launcher.Launcher_Version.text, launcher.New_Versione_Mex.activeSelf, launcher.Button_Games.activeSelf, deleted()));

        // A saved version different from the zip's first line, 0.0.1, is expected to leave no
        // update message.
        File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.2\"}");
        launcher = Build<RMLauncher>("Download_Launch_Version=" + url + "LauncherVersion.zip");
        Run(() => launcher.Button_Games.activeSelf);
        Assert.Equal(("0.0.2", true, false), (launcher.Launcher_Version.text, launcher.Button_Games.activeSelf, launcher.New_Versione_Mex.activeSelf));

        // A missing zip must show neither button and print no exception within one second.
        launcher = Build<RMLauncher>("Download_Launch_Version=" + url + "missing.zip");
        Run(() => false, 1);
        Assert.False(launcher.Button_Games.activeSelf || launcher.New_Versione_Mex.activeSelf);
        Assert.DoesNotContain("Exception", output.ToString());
    }

    [Fact]
    public void RMLauncherDownloadsTheNewVersionAgainAfterAnUpdate()
    {
        // The loop checks that a second update works after the first one left its state behind.
        Directory.CreateDirectory(install + "/RMLauncher_Data/temp"); // as a failed download leaves it
        for (int update = 0; update < 2; update++)
        {
            // Cleared so the Win32Exception search sees only this round's output.
            output.GetStringBuilder().Clear();
            var launcher = Build<RMLauncher>("Download_Launch_Version=" + url + "LauncherVersion.zip", "Download_new_Launcher=" + url + "RizzMaker-Test.zip");
            Run(() => !File.Exists(Application.dataPath + "/LauncherVersion.zip")); // the version is checked
            launcher.gameObject.SendMessage("DownloadNewVersion");
            Assert.True(launcher.Loading.gameObject.activeSelf);
            Run(() => output.ToString().Contains("Win32Exception")); // the elevated ("runas") start is Windows' only
            Assert.Contains("Win32Exception", output.ToString());
            var folder = Application.dataPath + "/temp/RizzMaker-Test";
            Assert.Equal(("dll", "rm"), (File.ReadAllText(folder + "/UnityPlayer.dll"), File.ReadAllText(folder + "/RMLauncher_Data/sharedassets0.assets.resS")));
            Assert.Equal(("0.0.2", true), (SaveSystem.LoadPlayer().Version_Launcher, SaveSystem.LoadPlayer().New_Launcher));
            File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.2\"}"); // as the end of the update leaves it
        }
    }

    [Fact]
    public void RMLauncherReinstallsTheProgramAfterAnUpdate()
    {
        // Start runs only on the first frame, so the folder and player file made below are already
        // there when it runs.
        Build<RMLauncher>("Download_new_Launcher=" + url + "RizzMaker-Test.zip");
        var folder = Application.dataPath + "/RMLauncher/RizzMaker-Test";
        Directory.CreateDirectory(folder);
        File.WriteAllText(folder + "/old.txt", "");
        Directory.CreateDirectory(Path.GetDirectoryName(PlayerFile));
        File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.2\",\"New_Launcher\":true}");
        Run(() => output.ToString().Contains("Win32Exception"));
        Assert.Contains("Win32Exception", output.ToString());
        // The old install is expected to be replaced, not merged into.
        Assert.False(File.Exists(folder + "/old.txt"));
        Assert.Equal(("dll", "program"), (File.ReadAllText(folder + "/UnityPlayer.dll"), File.ReadAllText(folder + "/RizzMakerProgram_Data/sharedassets0.assets.resS")));
        Assert.False(SaveSystem.LoadPlayer().New_Launcher);

        // With the folder gone, the reinstall must also happen together with the version check.
        Directory.Delete(Application.dataPath + "/RMLauncher", true);
        File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.2\",\"New_Launcher\":true}");
        var launcher = Build<RMLauncher>("Download_new_Launcher=" + url + "RizzMaker-Test.zip", "Download_Launch_Version=" + url + "LauncherVersion.zip");
        Run(() => launcher.Button_Games.activeSelf && File.Exists(folder + "/UnityPlayer.dll"));
        Assert.True(launcher.Button_Games.activeSelf && File.Exists(folder + "/UnityPlayer.dll"));
    }
}
