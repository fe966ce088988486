/*
 * Checks a remote text file for a version number and, if it is newer than the running assembly's
 * version, downloads a zip package, extracts it beside the executable, and hands off to a
 * generated batch script. That script copies the new files over the app and restarts it after this
 * process shuts down. CheckAndUpdateAsync is the entry point: it calls GetLatestVersionAsync, then
 * DownloadAndUpdateAsync, which builds the script with BuildUpdateBatchScript. Both requests share
 * one HttpClient and read the base URL from an environment variable on each use, falling back to a
 * fixed folder URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Compression;

namespace CannotCopyPasteJavaEditor_WPF
{
    public static class HttpUpdater
    {
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        // 更新サーバーのフォルダURL（環境変数 JAVAEDITOR_UPDATE_URL で変更できる）
        private static string UpdateBaseUrl => Environment.GetEnvironmentVariable("JAVAEDITOR_UPDATE_URL") ?? "https://tools.example/class/PK1_JavaEditor/";

        public static Version GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
        }

        public static async Task CheckAndUpdateAsync(Window? owner = null)
        {
            Version currentVersion = GetCurrentVersion();
            Version? latestVersion = await GetLatestVersionAsync();

            // Versions compare numerically by component, so remote 1.2 against local 1.10 is older
            // and no update starts; a null result (unreachable server or unparsable text) also
            // skips the update silently.
            if (latestVersion == null || latestVersion <= currentVersion)
                return;

            MessageBox.Show(
                $"新しいバージョン {latestVersion} が見つかりました。更新を開始します。",
                "入力エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );

            await DownloadAndUpdateAsync(owner);
        }

        private static async Task<Version?> GetLatestVersionAsync()
        {
            try
            {
                // 最新のバージョンが記載されたテキストファイルのURL
                string versionText = await httpClient.GetStringAsync(UpdateBaseUrl + "javaEditorVersion.txt");
                // Trim strips the trailing newline a text file usually has; a malformed string
                // makes the Version constructor throw, which the catch turns into null.
                return new Version(versionText.Trim());
            }
            catch
            {
                return null; // ネットワークエラーなどは安全にスルー
            }
        }

        private static async Task DownloadAndUpdateAsync(Window? owner)
        {
            string currentExePath = Process.GetCurrentProcess().MainModule!.FileName;
            string currentDir = Path.GetDirectoryName(currentExePath)!;

            string zipPath = Path.Combine(currentDir, "update_package.zip");
            string extractDir = Path.Combine(currentDir, "update_new");

            try
            {
                // Leftovers from an earlier attempt are removed first, because ExtractToDirectory
                // throws if a target file already exists.
                if (File.Exists(zipPath)) File.Delete(zipPath);
                if (Directory.Exists(extractDir)) Directory.Delete(extractDir, true);

                // 最新のzipファイルのURL
                string downloadUrl = UpdateBaseUrl + "CannotCopyPasteJavaEditor_WPF.zip";

                // ResponseHeadersRead streams the body straight to disk instead of buffering the
                // whole zip in memory first.
                using (var res = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    res.EnsureSuccessStatusCode();
                    // The stream is disposed when the using block ends, so the zip is closed
                    // before extraction opens it.
                    await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
                    await res.Content.CopyToAsync(fs);
                }

                ZipFile.ExtractToDirectory(zipPath, extractDir);

                string batPath = Path.Combine(currentDir, "Update_MyApp.bat");
                string batScript = BuildUpdateBatchScript(currentDir, extractDir, Path.GetFileName(currentExePath));

                File.WriteAllText(batPath, batScript, new UTF8Encoding(false));

                // The script runs as a separate process so it can overwrite this executable once
                // this process has exited.
                Process.Start(new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                // Shutting down releases the locks on the app's files; the script waits 3 seconds
                // before copying to allow for this.
                Application.Current.Shutdown();
            }
            catch (Exception)
            {
                // Any failure in download, extraction or launching the script ends here, and the
                // app keeps running on the current version.
                MessageBox.Show("アップデートに失敗しました。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static string BuildUpdateBatchScript(string currentDir, string extractDir, string exeFileName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("chcp 65001 > nul");
            sb.AppendLine("echo Updating application...");

            sb.AppendLine("timeout /t 3 /nobreak > nul");
            // /E copies subfolders, /Y overwrites without prompting, and /I treats the destination
            // as a directory.
            sb.AppendLine($"xcopy \"{extractDir}\\*\" \"{currentDir}\\\" /E /Y /I > nul");
            sb.AppendLine($"rd /s /q \"{extractDir}\"");
            sb.AppendLine($"del \"{Path.Combine(currentDir, "update_package.zip")}\" > nul");
            sb.AppendLine($"start \"\" \"{Path.Combine(currentDir, exeFileName)}\"");
            // %~f0 expands to the script's own full path, so the batch file deletes itself as its
            // last step.
            sb.AppendLine("del \"%~f0\" > nul");
            sb.AppendLine("exit");

            return sb.ToString();
        }
    }
}
