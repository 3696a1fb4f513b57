using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test: a fresh working folder (the install), the release made in root/server and served on 127.0.0.1.
public class LauncherTests : IDisposable
{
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
        Directory.SetCurrentDirectory(install);
        Console.SetOut(output);
        var folder = root + "/server/RizzMaker-Test";
        Zip(folder + "/UnityDll.zip", "UnityPlayer.dll", "dll");
        Zip(folder + "/RMLauncher_Data/sharedassets0.assets.resS.zip", "sharedassets0.assets.resS", "rm");
        Zip(folder + "/RizzMakerProgram_Data/sharedassets0.assets.resS.zip", "sharedassets0.assets.resS", "program");
        foreach (var bat in new[] { "/DeleteFiles.bat", "/RMLauncher.bat" })
        {
            File.WriteAllText(folder + bat, "#!/bin/sh\ntouch \"$0.ran\"\n");
            File.SetUnixFileMode(folder + bat, (UnixFileMode)0b111_101_101);
        }
        ZipFile.CreateFromDirectory(folder, root + "/server/RizzMaker-Test.zip", CompressionLevel.Fastest, true);
        Zip(root + "/server/LauncherVersion.zip", "RizzMaker-main/LauncherVersion.txt", "0.0.1\n0.0.2");
        File.WriteAllText(root + "/server/version.txt", "0.0.2\n");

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
                var file = root + "/server" + context.Request.Url.AbsolutePath;
                if (!File.Exists(file)) context.Response.StatusCode = 404;
                context.Response.Close(File.Exists(file) ? File.ReadAllBytes(file) : [], true);
            }
        });
    }

    public void Dispose()
    {
        listener.Stop();
        Directory.SetCurrentDirectory(Path.GetTempPath());
        Directory.Delete(root, true);
    }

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
        var end = DateTime.Now.AddSeconds(seconds);
        return PlayerLoop.Run(() => until() || DateTime.Now > end);
    }

    static void AssertRan(string bat) => Assert.True(SpinWait.SpinUntil(() => File.Exists(bat + ".ran"), 5000), bat);

    [Fact]
    public void PlayerSavesLoadsAndSkipsAnUnreadableFile()
    {
        Build<Launcher>(); // no DeleteFiles.bat here: the launcher quits
        Assert.True(Run(() => false));
        Assert.Equal(("0.0.1", false), (SaveSystem.LoadPlayer().Version_Launcher, SaveSystem.LoadPlayer().New_Launcher));

        File.WriteAllText(PlayerFile, "{\"Version_Launcher\":\"0.0.9\",\"New_Launcher\":true,\"Initial_Path\":\"here\"}");
        var player = Build<Launcher>().gameObject.GetComponent<Player>();
        Run(() => false);
        Assert.Equal(("0.0.9", true, "here"), (player.Version_Launcher, player.New_Launcher, player.Initial_Path));

        File.WriteAllText(PlayerFile, "not json");
        player = Build<Launcher>().gameObject.GetComponent<Player>();
        Assert.True(Run(() => false));
        Assert.Null(player.Version_Launcher);
    }
}
