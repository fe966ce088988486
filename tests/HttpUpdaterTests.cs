/*
 * Tests HttpUpdater's private static methods through reflection, so no window is needed. The first
 * test serves a canned body from a local HttpListener, points JAVAEDITOR_UPDATE_URL at it, and
 * expects GetLatestVersionAsync to fetch /javaEditorVersion.txt and parse the trimmed text, or
 * return null when it is not a version. The second test checks the batch script that copies
 * extracted files over the install folder, cleans up and restarts the exe.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CannotCopyPasteJavaEditor_WPF.Tests
{
    // WPF は Linux で動かないため、HttpUpdater の private static メソッドをリフレクションで呼ぶ
    public class HttpUpdaterTests
    {
        /// <summary>
        /// Finds the method by name among non-public statics; if it is renamed, the null-forgiving
        /// result makes this throw.
        /// </summary>
        private static object? Invoke(string name, params object[] args)
        {
            MethodInfo method = typeof(HttpUpdater).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!;
            return method.Invoke(null, args);
        }

        [Theory]
        [InlineData(" 2.5.1\r\n", "2.5.1")]
        [InlineData("not a version", null)]
        public async Task GetLatestVersionAsync_ReadsVersionFileFromUpdateUrl(string body, string? expected)
        {
            // Port 0 makes the OS choose a free port, which is released again so HttpListener can
            // claim it.
            var portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)portFinder.LocalEndpoint).Port}/";
            portFinder.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task<string?> server = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                byte[] bytes = Encoding.ASCII.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                // Returns the requested path so the test can check which file the updater fetched.
                return context.Request.Url?.AbsolutePath;
            });

            Environment.SetEnvironmentVariable("JAVAEDITOR_UPDATE_URL", prefix);
            try
            {
                var version = await (Task<Version?>)Invoke("GetLatestVersionAsync")!;
                // WaitAsync throws after 5 seconds, so a missing request fails instead of hanging.
                Assert.Equal("/javaEditorVersion.txt", await server.WaitAsync(TimeSpan.FromSeconds(5)));
                Assert.Equal(expected == null ? null : new Version(expected), version);
            }
            finally
            {
                // The variable is process-wide, so it is cleared even if an assertion fails.
                Environment.SetEnvironmentVariable("JAVAEDITOR_UPDATE_URL", null);
            }
        }

        [Fact]
        public void BuildUpdateBatchScript_CopiesNewFilesAndRestartsExe()
        {
            string currentDir = Path.Combine("C:", "Users", "山田", "Editor");
            string extractDir = Path.Combine(currentDir, "update_new");

            var script = (string)Invoke("BuildUpdateBatchScript", currentDir, extractDir, "Editor.exe")!;

            // 日本語のパスを正しく読めるよう、パスより前にコードページを UTF-8 にする
            Assert.StartsWith("@echo off" + Environment.NewLine + "chcp 65001 > nul" + Environment.NewLine, script);

            Assert.Contains($"xcopy \"{extractDir}\\*\" \"{currentDir}\\\" /E /Y /I", script);
            Assert.Contains($"rd /s /q \"{extractDir}\"", script);
            Assert.Contains($"del \"{Path.Combine(currentDir, "update_package.zip")}\"", script);
            Assert.Contains($"start \"\" \"{Path.Combine(currentDir, "Editor.exe")}\"", script);
        }
    }
}
