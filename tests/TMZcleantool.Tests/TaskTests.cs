/*
 * Checks disabling and restoring scheduled tasks, listed in the file named by SCHTASKS_FILE as
 * tab-separated path, name and state lines. Seeded writes three tasks and empties the backup
 * folder, and States reads the state column back in order. The two modes differ in whether tasks
 * under \Microsoft\ are disabled, and each writes its backup under a different folder prefix.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CleanTool.Tests
{
    public class TaskTests
    {
        const string Recommended = "仅禁用非微软任务（推荐）";
        const string AllTasks = "禁用所有任务（包括微软任务，谨慎使用）";
        static readonly string TaskFile = Environment.GetEnvironmentVariable("SCHTASKS_FILE");

        // One task under \Microsoft\, one third-party with a Chinese name, one already disabled; no backup yet.
        static Window Seeded()
        {
            var window = new Window();
            foreach (string d in Directory.GetDirectories(window.BackupRoot)) Directory.Delete(d, true);
            // The third task is already Disabled, so neither mode counts it, and restore must
            // leave it off.
            File.WriteAllText(TaskFile, "\\Microsoft\\Windows\\Defrag\\\tScheduledDefrag\tReady\n\\\t更新助手\tReady\n\\Vendor Tools\\\tUpdater\tDisabled\n");
            return window;
        }

        static string[] States()
        {
            // Splitting on tabs gives path, name and state, so index 2 is the state.
            return File.ReadAllLines(TaskFile).Select(l => l.Split('\t')[2]).ToArray();
        }

        [Fact]
        public void DisableTasksInRecommendedModeLeavesMicrosoftTasksAndBacksUpTheList()
        {
            using (var window = Seeded())
            {
                window.Click("禁用任务计划", Recommended);

                Assert.Equal(new[] { "Ready", "Disabled", "Disabled" }, States());
                string backup = Directory.GetDirectories(window.BackupRoot, "ThirdPartyTaskBackup_*").Single();
                // The CSV records every task with its state before the change, including the
                // Microsoft task that stays Ready.
                Assert.Equal(new[] { "任务路径,任务名称,状态", "\\Microsoft\\Windows\\Defrag\\,ScheduledDefrag,Ready", "\\,更新助手,Ready", "\\Vendor Tools\\,Updater,Disabled" },
                    File.ReadAllLines(Path.Combine(backup, "TaskListBackup.csv")));
                // Only 更新助手 is counted: the Microsoft task is skipped, and Updater was already
                // off.
                Assert.Contains("共禁用 1 个任务, 失败 0 个", window.Log);
            }
        }

        [Fact]
        public void DisableTasksInAllTasksModeDisablesMicrosoftTasksToo()
        {
            using (var window = Seeded())
            {
                window.Click("禁用任务计划", AllTasks);

                Assert.Equal(new[] { "Disabled", "Disabled", "Disabled" }, States());
                Assert.Single(Directory.GetDirectories(window.BackupRoot, "TaskBackup_*"));
                Assert.Contains("共禁用 2 个任务, 失败 0 个", window.Log);
            }
        }

        [Fact]
        public void RestoreTasksEnablesJustTheTasksTheBackupListsAsEnabled()
        {
            using (var window = Seeded())
            {
                window.Click("禁用任务计划", AllTasks);
                window.Click("恢复备份", "恢复任务计划（最新备份）");

                Assert.Equal(new[] { "Ready", "Ready", "Disabled" }, States());
                // Restore enables the two tasks the backup lists as Ready; Updater was Disabled
                // there, so it stays off.
                Assert.Contains("已启用 2 个任务, 失败 0 个", window.Log);
            }
        }

        [Fact]
        public void OptimizeAllRunsItsThreeStepsAndCancellingTheModeSkipsTasks()
        {
            using (var window = Seeded())
            {
                // Answering 取消 to the mode dialog lets the cleanup and startup steps run but skips
                // the task step, so no task count is logged.
                window.Click("一键优化", "取消");
                Assert.Contains("垃圾清理完成", window.Log);
                Assert.Contains("启动项已禁用", window.Log);
                Assert.DoesNotContain("共禁用", window.Log);
                Assert.Equal(new[] { "Ready", "Ready", "Disabled" }, States());

                window.Click("一键优化", Recommended);
                Assert.Equal(new[] { "Ready", "Disabled", "Disabled" }, States());
            }
        }
    }
}
