/*
 * Checks the update flow against a local Python server started on the port that http_proxy names.
 * The server offers version 3.3 with the given version code and serves the file at NewBuild. The
 * tests cover no newer version, a download that passes its MD5 check and is handed to cmd.exe
 * through a batch file, a changed download that fails the check, and no server at all. The last
 * test calls the form's private JSON readers by reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace CleanTool.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Prepared rewrites this file before each test, so a tampered copy from one test does not
        /// carry over.
        /// </summary>
        static readonly string NewBuild = Path.Combine(Window.Sandbox, "new", "TMZcleantool.exe");

        // The update server stand-in on the port that the test host's http_proxy names, serving NewBuild.
        sealed class UpdateServer : IDisposable
        {
            readonly Process process;

            public UpdateServer(int versionCode)
            {
                string script = Path.Combine(Window.Sandbox, "..", "..", "stubs", "update_server.py");
                string port = new Uri(Environment.GetEnvironmentVariable("http_proxy")).Port.ToString();
                process = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\" {3} 3.3 修复问题 更快", script, port, NewBuild, versionCode))
                    { UseShellExecute = false, RedirectStandardOutput = true });
                // Blocks until the server prints its first line, before any request is made.
                process.StandardOutput.ReadLine();
            }

            /// <summary>
            /// WaitForExit makes sure the process has ended before the next test starts a server on
            /// the same port.
            /// </summary>
            public void Dispose() { process.Kill(); process.WaitForExit(); }
        }

        static Window Prepared()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(NewBuild));
            File.WriteAllText(NewBuild, "new build");
            // Leftover downloads are removed so that the later Single() and Empty() checks see
            // only this test's files.
            foreach (string f in Directory.GetFiles(Path.GetTempPath(), "CleanTool_Update_*")) File.Delete(f);
            return new Window();
        }

        [Fact]
        public void CheckUpdateSaysLatestWhenTheServerHasNoNewerVersion()
        {
            using (var window = Prepared())
            using (new UpdateServer(32))
            {
                // Version code 32 is not newer than the running v3.2, and OK closes the message
                // that follows.
                window.Click("检查更新", "OK");
                Assert.Contains("当前已是最新版本 v3.2", window.Log);
            }
        }

        [Fact]
        public void CheckUpdateDownloadsChecksAndHandsTheReplacementToCmd()
        {
            string calls = Window.Record("cmd.exe");
            using (var window = Prepared())
            using (new UpdateServer(33))
            {
                window.Click("检查更新", "Yes");

                Assert.Contains("发现新版本: v3.3 (当前 v3.2)", window.Log);
                Assert.Contains("文件校验通过", window.Log);
                string download = Directory.GetFiles(Path.GetTempPath(), "CleanTool_Update_*.exe").Single();
                Assert.Equal("new build", File.ReadAllText(download));
                string batch = Directory.GetFiles(Path.GetTempPath(), "CleanTool_Update_*.bat").Single();
                Assert.Contains("move /y \"" + download + "\" \"" + Application.ExecutablePath + "\"", File.ReadAllLines(batch));
                // Waits up to five seconds for both the cmd call and the closing of the form.
                Window.WaitFor(() => File.Exists(calls) && window.Form.IsDisposed);
                Assert.Equal(new[] { "/c", batch }, File.ReadAllLines(calls));
                Assert.True(window.Form.IsDisposed, "the program did not exit for the update");
            }
        }

        [Fact]
        public void CheckUpdateDeletesADownloadWithTheWrongMd5()
        {
            using (var window = Prepared())
            using (new UpdateServer(33))
            {
                // The server was started with the original content, so changing it now should make
                // the MD5 check fail and the download be deleted.
                File.WriteAllText(NewBuild, "tampered build");
                window.Click("检查更新", "Yes");
                Assert.Contains("文件校验失败", window.Log);
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "CleanTool_Update_*"));
            }
        }

        [Fact]
        public void CheckUpdateFailsWhenTheServerCannotBeReached()
        {
            using (var window = Prepared())
            {
                // No server is started here, so nothing answers the request sent through
                // http_proxy.
                window.Click("检查更新");
                Assert.Contains("检查更新失败", window.Log);
            }
        }

        [Fact]
        public void JsonReadersTakeStringsNumbersAndArrays()
        {
            using (var window = new Window())
            {
                // The sample has an escaped quote, a value above the int range (5000000000) and an
                // array item that contains a comma.
                Func<string, string, object> read = (method, key) => typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(window.Form, new object[] { "{ \"Version\": \"3.3 \\\"beta\\\"\", \"VersionCode\": 33,\n \"FileSize\": 5000000000, \"UpdateLog\": [\"修复\", \"a, b\"] }", key });
                Assert.Equal("3.3 \"beta\"", read("GetJsonStr", "Version"));
                Assert.Equal(33, read("GetJsonInt", "VersionCode"));
                Assert.Equal(5000000000L, read("GetJsonLong", "FileSize"));
                // Items are joined with a full-width semicolon, and the comma inside "a, b" stays
                // part of one item.
                Assert.Equal("修复；a, b", read("GetJsonArrayStr", "UpdateLog"));
                // A missing key gives an empty string, not null.
                Assert.Equal("", read("GetJsonStr", "Missing"));
            }
        }
    }
}
