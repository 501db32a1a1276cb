/*
 * Checks what a fresh main window does on start: its title, its greeting and readiness lines in
 * the log, and creating the backup folder beside the test binaries.
 */
using System.IO;
using Xunit;

namespace CleanTool.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowGreetsAndMakesItsBackupFolder()
        {
            string backupRoot = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "backup");
            // Deleting it first lets the last assertion prove that the window creates it.
            if (Directory.Exists(backupRoot)) Directory.Delete(backupRoot, true);
            using (var window = new Window())
            {
                Assert.Equal("一键清理优化 v3.2", window.Form.Text);
                Assert.Contains("欢迎使用 一键清理优化 v3.2", window.Log);
                Assert.Contains("备份目录: " + backupRoot, window.Log);
                Assert.Contains("管理员权限: 就绪", window.Log);
                Assert.True(Directory.Exists(backupRoot));
            }
        }
    }
}
