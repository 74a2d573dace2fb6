/*
 * Keeps a local game folder in step with a remote manifest and then starts the game. Awake reads
 * the server base address and starts CheckForUpdates, which downloads the manifest to a temporary
 * file, compares its name|value lines with the local copy, and downloads and unzips each entry
 * that is new or changed. Only after every entry succeeds is the temporary manifest copied over
 * the local one, so a halted run leaves the old manifest in place. LaunchGame then checks the
 * folder against the manifest, deleting it and rerunning the whole cycle on failure until the fail
 * count reaches its limit.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Diagnostics;

public class LauncherUpdater : MonoBehaviour
{
    public Slider progressBar;
    public Text statusText;
    public Text BuildTypeText;
    /// <summary>
    /// Written by the coroutines and by the extraction task, and copied into statusText every frame
    /// by Update, so a message appears on the next frame.
    /// </summary>
    private string logText = "";
    private const string UpdateFileName = "Update.txt";
    private const string TempUpdateFileName = "Update_temp.txt";
    private const string GameExeName = "XQJ_TW.exe";

    /// <summary>
    /// These static fields are set by Awake and CheckForUpdates before LaunchGame or
    /// CheckGameFilesIntegrity read them, and every instance shares them.
    /// </summary>
    private static string gameDirectoryPath;
    private static string localUpdateFile;
    private static string ServerUrl;
    /// <summary>
    /// This counter is never reset in this class, so three failed checks in one run stop the retry
    /// loop in LaunchGame for good.
    /// </summary>
    private int fails = 0; // 完整性檢查失敗的次數
    private const int MaxFails = 3; // 完整性檢查失敗的最大次數
    void Awake()
    {
        // The environment variable overrides the built-in base address, and every download URL is
        // this base plus '/' plus a file name.
        ServerUrl = System.Environment.GetEnvironmentVariable("UPDATE_SERVER_URL") ?? "https://updates.example/game/PC_Exe_Update";
        BuildTypeText.text = "Release";
        StartCoroutine(CheckForUpdates());
    }
    void Update()
    {
        statusText.text = logText;
    }
    private IEnumerator CheckForUpdates()
    {
        // The Game folder sits in the parent of the data folder; for example, data at
        // C:/L/App_Data gives C:/L/Game.
        string appDirectory = Directory.GetParent(Application.dataPath).FullName;
        gameDirectoryPath = Path.Combine(appDirectory, "Game");
        // 確保遊戲目錄存在
        if (!Directory.Exists(gameDirectoryPath))
        {
            Directory.CreateDirectory(gameDirectoryPath);
        }

        logText = "正在下載 Update.txt...";
        localUpdateFile = Path.Combine(gameDirectoryPath, UpdateFileName);
        string updateUrl = ServerUrl + "/" + UpdateFileName;
        string tempUpdateFile = Path.Combine(gameDirectoryPath, TempUpdateFileName);
        using (UnityWebRequest request = UnityWebRequest.Get(updateUrl))
        {
            yield return request.SendWebRequest();
            if (request.result == UnityWebRequest.Result.Success)
            {
                // Saved to a temp file rather than over the local manifest, so the local copy
                // keeps describing what is installed until every download succeeds.
                File.WriteAllText(tempUpdateFile, request.downloadHandler.text);
                logText = "下載 Update.txt 成功！";
            }
            else
            {
                logText = "無法下載 Update.txt: " + request.error;
                // Waits on a condition that is never true, so the coroutine stops here for good
                // and the error message stays on screen.
                yield return new WaitUntil(() => false);
            }
        }

        // 比對 Update.txt
        logText = "正在比對更新項目...";
        Dictionary<string, string> remoteUpdateItems = ParseUpdateFile(tempUpdateFile);
        Dictionary<string, string> localUpdateItems = File.Exists(localUpdateFile) ? ParseUpdateFile(localUpdateFile) : new Dictionary<string, string>();
        List<string> filesToUpdate = new List<string>();
        foreach (var remoteItem in remoteUpdateItems)
        {
            // An entry is queued when it is missing locally or its value differs as a string; for
            // example, remote a.zip|2 against local a.zip|1 queues a.zip. Entries present only
            // locally are ignored and never removed.
            if (!localUpdateItems.ContainsKey(remoteItem.Key) || localUpdateItems[remoteItem.Key] != remoteItem.Value)
            {
                filesToUpdate.Add(remoteItem.Key);
            }
        }
        int totalFiles = filesToUpdate.Count;
        int downloadedFiles = 0;
        // With nothing to download, the bar shows full at once and the loop below is skipped, so
        // the division inside it never sees zero.
        progressBar.value = totalFiles > 0 ? 0f : 1f;

        foreach (string fileName in filesToUpdate)
        {
            // Yielding the nested coroutine runs downloads one at a time, in manifest order.
            yield return DownloadAndExtractFile(fileName);
            downloadedFiles++;
            progressBar.value = (float)downloadedFiles / totalFiles;
        }

        // 更新 Update.txt
        File.Copy(tempUpdateFile, localUpdateFile, true);
        File.Delete(tempUpdateFile);

        logText = "更新完成，啟動遊戲中...";
        // The one-second pause lets the message show before the launcher quits.
        yield return new WaitForSeconds(1f);
        LaunchGame();
    }
    private void LaunchGame()
    {
        if(fails >= MaxFails)
        {
            logText = "檔案完整性檢查失敗次數過多，請確保與檔案伺服器的連線穩定。";
            return;
        }
        // 檢查檔案是否全部存在。
        if (!CheckGameFilesIntegrity())
        {
            // 如果檔案有缺少，刪除'Game'資料夾並重新檢查更新。
            if (Directory.Exists(gameDirectoryPath))
            {
                Directory.Delete(gameDirectoryPath, true); // 刪除Game資料夾
            }
            logText = "遊戲檔案異常，重新下載更新...";
            StartCoroutine(CheckForUpdates());
            return;
        }

        // 啟動遊戲
        string gameExePath = Path.Combine(gameDirectoryPath, GameExeName);
        if (File.Exists(gameExePath))
        {
            try
            {
                // 使用 ProcessStartInfo 指定工作目錄為 Game 資料夾
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = GameExeName,
                    UseShellExecute = true,
                    WorkingDirectory = gameDirectoryPath
                };

                // Quit follows only a successful start; an exception leaves the launcher open with
                // the error shown.
                Process.Start(startInfo);
                UnityEngine.Debug.Log($"啟動遊戲: {gameExePath}");
                Application.Quit();
            }
            catch (System.Exception ex)
            {
                logText = $"啟動遊戲失敗: {ex.Message}";
                UnityEngine.Debug.LogException(ex);
            }
        }
        else
        {
            logText = $"找不到遊戲執行檔: {gameExePath}";
        }
    }
    /// <summary>
    /// Returns false and increments fails when the local manifest is missing, or when an entry has
    /// neither a folder nor a file named after its base name. For example, entry data.zip passes if
    /// Game/data or any Game/data.* exists. Only existence is checked, not contents.
    /// </summary>
    private bool CheckGameFilesIntegrity()
    {
        // 檢查必須的文件是否存在
        if (!File.Exists(localUpdateFile))
        {
            fails++;
            return false;
        }

        // 檢查目錄下是否存在檔案
        var updateItems = ParseUpdateFile(localUpdateFile);
        foreach (var item in updateItems)
        {
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(item.Key);
            string fileDirectory = Path.Combine(gameDirectoryPath, fileNameWithoutExtension);

            // 如果目錄不存在且也沒有同名的檔案，視為下載失敗
            if (!Directory.Exists(fileDirectory) && Directory.GetFiles(gameDirectoryPath, fileNameWithoutExtension + ".*").Length == 0)
            {
                fails++;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lines that do not split into exactly two parts on '|' are skipped, and a repeated name keeps
    /// its last value.
    /// </summary>
    private Dictionary<string, string> ParseUpdateFile(string filePath)
    {
        Dictionary<string, string> files = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(filePath))
        {
            var parts = line.Split('|');
            if (parts.Length == 2)
            {
                files[parts[0]] = parts[1];
            }
        }
        return files;
    }

    private IEnumerator DownloadAndExtractFile(string fileName)
    {
        string remoteUrl = ServerUrl + "/" + fileName;
        // The archive is written into the Game folder under its own name and deleted after a
        // successful extraction.
        string localZipPath = Path.Combine(gameDirectoryPath, fileName);

        logText = $"正在下載 {fileName}...";
        using (UnityWebRequest request = UnityWebRequest.Get(remoteUrl))
        {
            request.downloadHandler = new DownloadHandlerFile(localZipPath);
            // The request is not yielded here; the loop below polls it each frame so the
            // percentage can be shown.
            request.SendWebRequest();

            while (!request.isDone)
            {
                logText = $"下載 {fileName} 進度: { request.downloadProgress * 100:F2}%";
                yield return null;
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                // 如果下載失敗，刪除已下載的部分
                if (File.Exists(localZipPath))
                {
                    File.Delete(localZipPath);
                }

                logText = "下載失敗: " + fileName;
                // Stops the coroutine for good, so neither extraction nor the manifest update
                // runs.
                yield return new WaitUntil(() => false);
            }
        }
        logText = "正在解壓縮 " + fileName + "...";

        bool isDone = false;
        bool failed = false;
        // Extraction runs on a thread-pool task so frames keep drawing. The isDone and failed
        // flags tell the coroutine the outcome, and the true argument overwrites existing files.
        Task.Run(() =>
        {
            try
            {
                ZipFile.ExtractToDirectory(localZipPath, gameDirectoryPath, true);
                File.Delete(localZipPath);
                logText = $"{fileName} 解壓縮完成";
            }
            catch (System.Exception ex)
            {
                logText = $"解壓縮失敗: {fileName} - {ex.Message}";
                failed = true;
            }
            finally
            {
                isDone = true;
            }
        });

        while (!isDone)
        {
            yield return null; // 等待解壓縮完成
        }
        // A failed extraction halts here, so the caller never reaches the manifest copy.
        if (failed)
        {
            yield return new WaitUntil(() => false); // 停在錯誤，不保存新的 Update.txt
        }
    }
}
