/*
 * Checks disabling and restoring startup entries through the main window. Seeded empties the
 * backup folder, so exactly one backup can be found later. It then plants two values under the
 * current user's Run key, one under the machine Run key, a file in the user's Startup folder and a
 * StartupApproved value for Foo. Values and ApprovedFoo read back the state that the tests assert
 * on.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace CleanTool.Tests
{
    public class StartupTests
    {
        const string Run = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string Approved = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
        static readonly string StartupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Start Menu\\Programs\\Startup");

        // HKCU Run holding Foo and Bar, HKLM Run holding Sys, a file in the user's Startup folder,
        // StartupApproved\Run holding Foo = 02 00 00 00; no backup yet.
        static Window Seeded()
        {
            var window = new Window();
            // With old backups cleared, the disable test can use Single() and the
            // restore-without-backup test finds none.
            foreach (string d in Directory.GetDirectories(window.BackupRoot)) Directory.Delete(d, true);
            // Bar's quoted path, which has a space and a trailing argument, tests escaping in the
            // exported .reg file.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Run)) { k.SetValue("Foo", "C:\\foo.exe"); k.SetValue("Bar", "\"C:\\Program Files\\bar.exe\" /min"); }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Run)) k.SetValue("Sys", "C:\\sys.exe");
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Approved)) k.SetValue("Foo", new byte[] { 2, 0, 0, 0 }, RegistryValueKind.Binary);
            Directory.CreateDirectory(StartupFolder);
            File.WriteAllText(Path.Combine(StartupFolder, "app.lnk"), "x");
            return window;
        }

        static string[] Values(RegistryKey hive)
        {
            // Sorted so that assertions do not depend on the order in which the registry lists
            // values.
            using (RegistryKey k = hive.OpenSubKey(Run)) return k.GetValueNames().OrderBy(n => n).ToArray();
        }

        static byte ApprovedFoo()
        {
            // Only the first byte is read; it is seeded as 2.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Approved)) return ((byte[])k.GetValue("Foo"))[0];
        }

        [Fact]
        public void DisableStartupBacksUpAndClearsRunKeysStartupFolderAndApproved()
        {
            using (var window = Seeded())
            {
                window.Click("禁用启动项");

                Assert.Empty(Values(Registry.CurrentUser));
                Assert.Empty(Values(Registry.LocalMachine));
                Assert.False(File.Exists(Path.Combine(StartupFolder, "app.lnk")));
                // Foo's approval byte moves from the seeded 2 to 3, and restore must bring back 2.
                Assert.Equal(3, ApprovedFoo());
                string backup = Directory.GetDirectories(window.BackupRoot, "StartupBackup_*").Single();
                // In .reg syntax quotes and backslashes are escaped, so the C# literal escapes
                // each of them twice.
                Assert.Contains("\"Bar\"=\"\\\"C:\\\\Program Files\\\\bar.exe\\\" /min\"", File.ReadAllText(Path.Combine(backup, "HKCU_Run.reg")));
                Assert.Contains("\"Sys\"=\"C:\\\\sys.exe\"", File.ReadAllText(Path.Combine(backup, "HKLM_Run.reg")));
                Assert.True(File.Exists(Path.Combine(backup, "StartupFolder", "app.lnk")));
                // The count of 4 is Foo, Bar, Sys and app.lnk.
                Assert.Contains("启动项已禁用（共 4 项）", window.Log);
            }
        }

        [Fact]
        public void RestoreStartupBringsBackRunKeysStartupFolderAndApproved()
        {
            using (var window = Seeded())
            {
                window.Click("禁用启动项");
                // The restore button opens a dialog, and the second answer picks the
                // latest-startup-backup option.
                window.Click("恢复备份", "恢复开机启动项（最新备份）");

                Assert.Equal(new[] { "Bar", "Foo" }, Values(Registry.CurrentUser));
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Run)) Assert.Equal("\"C:\\Program Files\\bar.exe\" /min", k.GetValue("Bar"));
                Assert.Equal(new[] { "Sys" }, Values(Registry.LocalMachine));
                Assert.True(File.Exists(Path.Combine(StartupFolder, "app.lnk")));
                Assert.Equal(2, ApprovedFoo());
                Assert.Contains("启动项恢复完成", window.Log);
            }
        }

        [Fact]
        public void RestoreStartupWithoutBackupSaysSo()
        {
            using (var window = new Window())
            {
                // With every backup removed, restore has nothing to pick and must say so in the
                // log.
                foreach (string d in Directory.GetDirectories(window.BackupRoot)) Directory.Delete(d, true);
                window.Click("恢复备份", "恢复开机启动项（最新备份）");
                Assert.Contains("未找到启动项备份", window.Log);
            }
        }
    }
}
