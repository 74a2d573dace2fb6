// 每項工作一個測試：以 Unity 替身的幀迴圈執行 LauncherUpdater
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class LauncherTests : IDisposable
{
    /// <summary>
    /// One temporary root holds the served files, the package sources and the installed app, so
    /// Dispose can delete everything with one call.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory().FullName;
    private readonly string server, game;
    private readonly List<string> requests = new List<string>();
    private readonly HttpListener listener = new HttpListener();
    private readonly LauncherUpdater launcher = new LauncherUpdater { progressBar = new Slider(), statusText = new Text(), BuildTypeText = new Text() };

    public LauncherTests()
    {
        server = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
        game = Path.Combine(root, "app", "Game");
        // The assertions expect the launcher to install into root/app/Game, a sibling of this data
        // folder.
        Application.dataPath = Path.Combine(root, "app", "Launcher_Data");
        // Binding port 0 lets the system pick a free port, which is read and released so that
        // HttpListener can take it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        Environment.SetEnvironmentVariable("UPDATE_SERVER_URL", url.TrimEnd('/'));
        listener.Prefixes.Add(url);
        listener.Start();
        Task.Run(Serve);
        Package("XQJ_TW", "XQJ_TW.exe", "#!/bin/sh\necho started > started.txt\n");
        Package("Data", "Data/a.txt", "1");
    }

    // 靜態檔案伺服器，記下每個請求
    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            string path = context.Request.Url.AbsolutePath;
            // The request log lets tests check which files were fetched and how often.
            requests.Add(path);
            // A request for /Data.zip maps to server/Data.zip.
            string file = Path.Combine(server, path.TrimStart('/'));
            if (File.Exists(file))
            {
                byte[] body = File.ReadAllBytes(file);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
            }
            else
            {
                // Any file not on the server gives 404, which the Missing.zip test relies on.
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    private void Package(string name, string entry, string content)
    {
        string file = Path.Combine(root, name, entry);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
        // Mode 755 (rwxr-xr-x) is set before zipping, because the fresh-install test waits for the
        // script to run and write started.txt.
        File.SetUnixFileMode(file, (UnixFileMode)0b111_101_101);
        // CreateFromDirectory throws when the archive already exists, so the old one is removed
        // before a package is rebuilt.
        File.Delete(Path.Combine(server, name + ".zip"));
        ZipFile.CreateFromDirectory(Path.Combine(root, name), Path.Combine(server, name + ".zip"));
    }

    // 伺服器的 Update.txt 列出 items；執行到結束程式、狀態含 expected 或逾時
    private bool Run(string expected, params string[] items)
    {
        // Each manifest line is name|version, such as Data.zip|1.
        File.WriteAllLines(Path.Combine(server, "Update.txt"), items);
        DateTime end = DateTime.Now.AddSeconds(20);
        // Run returns true only when the launcher quits; a false result means the status matched
        // expected or the 20 seconds ran out.
        return launcher.Run(() => DateTime.Now < end && !(launcher.statusText.text ?? "").Contains(expected));
    }

    [Fact]
    public void FreshInstallUnzipsEveryPackageAndStartsTheGame()
    {
        // Any status containing the failure word stops the loop early and makes Run return false,
        // which fails the assertion.
        Assert.True(Run("失敗", "XQJ_TW.zip|1", "Data.zip|1"));
        Assert.Equal("1", File.ReadAllText(Path.Combine(game, "Data", "a.txt")));
        Assert.Empty(Directory.GetFiles(game, "*.zip"));
        Assert.Equal(File.ReadAllText(Path.Combine(server, "Update.txt")), File.ReadAllText(Path.Combine(game, "Update.txt")));
        Assert.False(File.Exists(Path.Combine(game, "Update_temp.txt")));
        Assert.Equal(1f, launcher.progressBar.value);
        Assert.Equal("Release", launcher.BuildTypeText.text);
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(game, "started.txt")), 5000));
    }

    [Fact]
    public void UpdateFetchesOnlyTheChangedPackage()
    {
        Run("失敗", "XQJ_TW.zip|1", "Data.zip|1");
        Package("Data", "Data/a.txt", "2");
        requests.Clear();
        // Only Data.zip's version changed, so the exact request list proves XQJ_TW.zip is not
        // downloaded again.
        Assert.True(Run("失敗", "XQJ_TW.zip|1", "Data.zip|2"));
        Assert.Equal(new[] { "/Update.txt", "/Data.zip" }, requests);
        Assert.Equal("2", File.ReadAllText(Path.Combine(game, "Data", "a.txt")));
    }

    [Fact]
    public void UnreachableServerShowsTheErrorAndWaits()
    {
        // With the listener stopped, fetching the manifest fails with a connection error.
        listener.Stop();
        Assert.False(Run("無法下載 Update.txt: ", "Data.zip|1"));
        Assert.StartsWith("無法下載 Update.txt: ", launcher.statusText.text);
    }

    [Fact]
    public void FailedPackageLeavesNoPartialFileNorManifest()
    {
        Assert.False(Run("下載失敗: ", "Missing.zip|1"));
        Assert.Equal("下載失敗: Missing.zip", launcher.statusText.text);
        Assert.False(File.Exists(Path.Combine(game, "Missing.zip")));
        // 解壓縮失敗時不保存新的 Update.txt
        File.WriteAllText(Path.Combine(server, "Data.zip"), "x");
        Assert.False(Run("解壓縮失敗: Data.zip", "XQJ_TW.zip|1", "Data.zip|1"));
        Assert.False(File.Exists(Path.Combine(game, "Update.txt")));
    }

    [Fact]
    public void IntegrityFailureRebuildsGameThenGivesUpAfterThreeTries()
    {
        Package("Extra", "other.txt", "x");
        Assert.False(Run("檔案完整性檢查失敗次數過多，", "XQJ_TW.zip|1", "Extra.zip|1"));
        Assert.StartsWith("檔案完整性檢查失敗次數過多，", launcher.statusText.text);
        // Four requests for XQJ_TW.zip are expected before the launcher gives up.
        Assert.Equal(4, requests.FindAll(path => path == "/XQJ_TW.zip").Count);
    }

    [Fact]
    public void MissingGameExecutableIsReported()
    {
        // The manifest lists only Data.zip, so no game executable is ever installed.
        Assert.False(Run("找不到遊戲執行檔: ", "Data.zip|1"));
        Assert.StartsWith("找不到遊戲執行檔: ", launcher.statusText.text);
    }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync in Serve fail, which ends its
        // loop.
        listener.Close();
        Directory.Delete(root, true);
    }
}
