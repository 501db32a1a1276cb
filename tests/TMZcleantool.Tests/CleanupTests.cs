/*
 * Drives the main window to check the junk cleanup and the backup-folder button. The first test
 * plants one file in each place the cleanup should empty, plus one file it must keep, then clicks
 * the cleanup button and checks that the files and the emptied folders are gone. The second test
 * puts a recorder for explorer.exe first on PATH and checks the arguments the button passes.
 */
using System;
using System.IO;
using Xunit;

namespace CleanTool.Tests
{
    public class CleanupTests
    {
        [Fact]
        public void CleanupEmptiesTempCachesLogsRecentAndWindowsOld()
        {
            using (var window = new Window())
            {
                string recent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Recent");
                string[] planted = {
                    Path.Combine(Path.GetTempPath(), "sub", "a.tmp"),
                    Path.Combine("C:\\Windows\\Temp", "b.tmp"),
                    Path.Combine("C:\\Windows\\Logs", "CBS", "c.log"),
                    Path.Combine("C:\\Windows\\Logs", "d.etl"),
                    Path.Combine(recent, "e.lnk"),
                    Path.Combine("C:\\Windows.old", "Windows", "f.dll"),
                };
                // A .txt file under Logs shows the cleanup removes only some files there, not the
                // whole folder.
                string kept = Path.Combine("C:\\Windows\\Logs", "keep.txt");
                foreach (string f in planted) { Directory.CreateDirectory(Path.GetDirectoryName(f)); File.WriteAllText(f, "x"); }
                File.WriteAllText(kept, "x");

                window.Click("清理垃圾");

                foreach (string f in planted) Assert.False(File.Exists(f), f);
                Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "sub")));
                Assert.False(Directory.Exists("C:\\Windows.old"));
                Assert.True(File.Exists(kept));
                Assert.Contains("垃圾清理完成", window.Log);
            }
        }

        [Fact]
        public void OpenBackupShowsTheBackupFolderInExplorer()
        {
            string calls = Window.Record("explorer.exe");
            using (var window = new Window())
            {
                window.Click("打开备份");
                // The click can return before the recorder writes its file, so the test polls for
                // up to five seconds.
                Window.WaitFor(() => File.Exists(calls));
                Assert.Equal(new[] { window.BackupRoot }, File.ReadAllLines(calls));
            }
        }
    }
}
