/*
 * A WinForms window that runs system clean-up jobs, disables startup entries and scheduled tasks
 * after backing them up, restores those backups, and updates its own executable. Each left-hand
 * button hands a parameterless task to RunTask, which disables the buttons and runs the task on a
 * background thread. Tasks report through Log, SetStatus and SetProgress, which re-post themselves
 * to the UI thread with BeginInvoke. Mode dialogs run on the UI thread and leave their choice in
 * the shared fields allTasksMode and restoreMode, which the worker reads afterwards. The disable
 * tasks write timestamped folders under backupRoot, and the restore tasks pick the newest folder
 * by name; the update path fetches a JSON descriptor, downloads a new executable and leaves the
 * file swap to a batch script that runs after this process exits.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text;
using System.Net;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CleanTool
{
    internal class MainForm : Form
    {
        const string APP_VERSION = "3.2";
        /// <summary>
        /// Compared with the remote VersionCode. Only a strictly larger remote value counts as a
        /// new version: 33 against 32 offers an update, while 32 reports up to date.
        /// </summary>
        const int APP_VERSION_CODE = 32;
        /// <summary>
        /// Fetched by TaskCheckUpdate as a small JSON descriptor, and also echoed in the status
        /// text while connecting.
        /// </summary>
        const string UPDATE_URL = "http://update.example/down/xiazai/1jian/update/version.json";

        /// <summary>
        /// Six of these are switched together by SetButtonsEnabled. The update button is not among
        /// them, but RunTask's isBusy check still turns it away while another task runs.
        /// </summary>
        Button btnAll, btnClean, btnStartup, btnTasks;
        Button btnRestore, btnOpenBackup;
        Button btnCheckUpdate;
        RichTextBox rtbLog;
        ProgressBar progressBar;
        Label lblStatus;

        /// <summary>
        /// Sits beside the executable rather than in a user profile. Every backup folder is created
        /// under it, and both restore searches look only here.
        /// </summary>
        string backupRoot;

        /// <summary>
        /// Used only by GetShortFilePath to give the update batch script 8.3-style paths; callers
        /// check only the returned length, not the last error.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

        /// <summary>
        /// Called once by TaskCleanup. Its return value is ignored, so only an exception thrown by
        /// the call itself keeps the recycle-bin category from being counted.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin")]
        static extern uint SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        /// <summary>
        /// Written only in SetButtonsEnabled's UI-thread branch and read by RunTask, so it tracks
        /// whether the task buttons are currently disabled.
        /// </summary>
        bool isBusy = false;
        /// <summary>
        /// Set by ConfirmMode when OK is pressed, and read by TaskTasks to choose both the backup
        /// folder prefix and which tasks get disabled.
        /// </summary>
        bool allTasksMode = false;
        /// <summary>
        /// Holds "none", "startup" or "tasks". ConfirmRestoreGui resets it to "none" before showing
        /// the dialog, so a cancelled or closed dialog makes TaskRestore log a cancellation.
        /// </summary>
        string restoreMode = "none";

        public MainForm()
        {
            // A creation failure is ignored here; the tasks later create their own timestamped
            // subfolders with CreateDirectory, which also builds missing parents.
            backupRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backup");
            try { if (!Directory.Exists(backupRoot)) Directory.CreateDirectory(backupRoot); }
            catch { }

            Text = "一键清理优化 v" + APP_VERSION;
            Size = new Size(900, 620);
            MinimumSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("SimSun", 9f);
            BackColor = Color.FromArgb(245, 248, 252);

            // 从程序文件本身提取图标
            try
            {
                string iconPath = Application.ExecutablePath;
                if (File.Exists(iconPath))
                {
                    // Takes the icon embedded in the running executable so the window matches the
                    // file. Any failure keeps the default form icon.
                    this.Icon = Icon.ExtractAssociatedIcon(iconPath);
                }
            }
            catch { }

            // Must run before the first Log call, because Log writes into rtbLog, which BuildUI
            // creates.
            BuildUI();

            Log(LogLevel.Title, "欢迎使用 一键清理优化 v" + APP_VERSION);
            Log(LogLevel.Info, "运行目录: " + AppDomain.CurrentDomain.BaseDirectory);
            Log(LogLevel.Info, "备份目录: " + backupRoot);
            Log(LogLevel.OK, "管理员权限: 就绪");
        }

        // ===== UI =====
        void BuildUI()
        {
            // 主面板（白色背景）
            Panel rightPanel = new Panel();
            // WinForms lays out docked controls in reverse order of addition. The title panel,
            // added last, therefore spans the full top width, the left panel fills the left edge
            // below it, and this Fill panel takes what remains.
            rightPanel.Dock = DockStyle.Fill; rightPanel.BackColor = Color.White;
            Controls.Add(rightPanel);

            // 左侧面板
            Panel leftPanel = new Panel();
            leftPanel.Dock = DockStyle.Left; leftPanel.Width = 210;
            leftPanel.BackColor = Color.FromArgb(230, 238, 248);
            Controls.Add(leftPanel);

            // 标题区域（蓝色背景）
            Panel titlePanel = new Panel();
            titlePanel.Dock = DockStyle.Top; titlePanel.Height = 72;
            titlePanel.BackColor = Color.FromArgb(33, 89, 148);
            Controls.Add(titlePanel);

            Label lblTitle = new Label();
            lblTitle.Text = "电脑清洁助手";
            lblTitle.Font = new Font("SimSun", 17f, FontStyle.Bold);
            lblTitle.ForeColor = Color.White; lblTitle.AutoSize = true;
            lblTitle.Location = new Point(20, 12);
            Label lblSub = new Label();
            lblSub.Text = "绿色单文件 | 自动提权 | 智能备份 | 一键优化";
            lblSub.Font = new Font("SimSun", 9.5f);
            lblSub.ForeColor = Color.FromArgb(200, 220, 240); lblSub.AutoSize = true;
            lblSub.Location = new Point(20, 44);
            titlePanel.Controls.Add(lblSub); titlePanel.Controls.Add(lblTitle);

            // 菜单标题
            Label lblMenu = new Label();
            lblMenu.Text = "操作功能"; lblMenu.Font = new Font("SimSun", 10.5f, FontStyle.Bold);
            lblMenu.ForeColor = Color.FromArgb(33, 89, 148); lblMenu.AutoSize = true;
            lblMenu.Location = new Point(10, 10);
            leftPanel.Controls.Add(lblMenu);

            // 按钮
            int yy = 42;
            // Each button sits 58 pixels below the previous one: 48 pixels of height from MakeBtn
            // plus a 10-pixel gap. The seventh button lands at y = 42 + 6 × 58 = 390.
            btnAll = MakeBtn("一键优化", Color.FromArgb(0, 150, 80), new Point(10, yy));
            btnAll.Click += (s, e) => RunTask(TaskAll); leftPanel.Controls.Add(btnAll); yy += 58;

            btnClean = MakeBtn("清理垃圾", Color.FromArgb(33, 89, 148), new Point(10, yy));
            btnClean.Click += (s, e) => RunTask(TaskCleanup); leftPanel.Controls.Add(btnClean); yy += 58;

            btnStartup = MakeBtn("禁用启动项", Color.FromArgb(33, 89, 148), new Point(10, yy));
            btnStartup.Click += (s, e) => RunTask(TaskStartup); leftPanel.Controls.Add(btnStartup); yy += 58;

            btnTasks = MakeBtn("禁用任务计划", Color.FromArgb(33, 89, 148), new Point(10, yy));
            // The mode dialog runs here on the UI thread before any task starts; cancelling it
            // queues nothing, so the buttons never get disabled.
            btnTasks.Click += (s, e) => { if (ConfirmMode()) RunTask(TaskTasks); }; leftPanel.Controls.Add(btnTasks); yy += 58;

            btnRestore = MakeBtn("恢复备份", Color.FromArgb(138, 80, 0), new Point(10, yy));
            btnRestore.Click += (s, e) => RunTask(TaskRestore); leftPanel.Controls.Add(btnRestore); yy += 58;

            btnOpenBackup = MakeBtn("打开备份", Color.FromArgb(100, 100, 100), new Point(10, yy));
            // Runs directly on the UI thread without going through RunTask, so isBusy does not
            // block it. The path is quoted so that spaces in the folder name survive.
            btnOpenBackup.Click += (s, e) => { if (Directory.Exists(backupRoot)) Process.Start("explorer.exe", "\"" + backupRoot + "\""); };
            leftPanel.Controls.Add(btnOpenBackup); yy += 58;

            btnCheckUpdate = MakeBtn("检查更新", Color.FromArgb(70, 130, 180), new Point(10, yy));
            btnCheckUpdate.Click += (s, e) => RunTask(TaskCheckUpdate);
            leftPanel.Controls.Add(btnCheckUpdate);

            // 底部版权
            Panel bottomPanel = new Panel();
            bottomPanel.Dock = DockStyle.Bottom; bottomPanel.Height = 36;
            bottomPanel.BackColor = Color.FromArgb(230, 238, 248);
            Label lblFoot = new Label();
            lblFoot.Dock = DockStyle.Fill; lblFoot.Text = "© 示例作者";
            lblFoot.Font = new Font("SimSun", 9.5f); lblFoot.ForeColor = Color.FromArgb(120, 120, 120);
            lblFoot.TextAlign = ContentAlignment.MiddleCenter;
            bottomPanel.Controls.Add(lblFoot);
            // Docked to the bottom of the left panel. The buttons above use absolute positions, so
            // docking does not move them.
            leftPanel.Controls.Add(bottomPanel);

            // 日志区
            rtbLog = new RichTextBox();
            rtbLog.Dock = DockStyle.Fill; rtbLog.BackColor = Color.White;
            rtbLog.Font = new Font("SimSun", 9.5f); rtbLog.ReadOnly = true; rtbLog.ScrollBars = RichTextBoxScrollBars.Vertical;
            rtbLog.BorderStyle = BorderStyle.None;
            // The log box is added first and therefore docks last. lblLogTitle takes the top,
            // progressBar the very bottom, lblStatus the strip just above it, and the log fills
            // the rest.
            rightPanel.Controls.Add(rtbLog);

            // 状态栏
            lblStatus = new Label();
            lblStatus.Dock = DockStyle.Bottom; lblStatus.Height = 24;
            lblStatus.Font = new Font("SimSun", 9f); lblStatus.ForeColor = Color.FromArgb(100, 100, 100);
            lblStatus.Text = "就绪"; lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            rightPanel.Controls.Add(lblStatus);

            // 进度条
            progressBar = new ProgressBar();
            progressBar.Dock = DockStyle.Bottom; progressBar.Height = 22; progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.ForeColor = Color.FromArgb(0, 150, 80);
            rightPanel.Controls.Add(progressBar);

            // 日志标题
            Label lblLogTitle = new Label();
            lblLogTitle.Dock = DockStyle.Top; lblLogTitle.Height = 30; lblLogTitle.Text = "  运行日志";
            lblLogTitle.Font = new Font("SimSun", 10.5f, FontStyle.Bold); lblLogTitle.ForeColor = Color.FromArgb(33, 89, 148);
            lblLogTitle.TextAlign = ContentAlignment.MiddleLeft;
            rightPanel.Controls.Add(lblLogTitle);
        }

        /// <summary>
        /// Builds one menu button of fixed 190×48 size. The nested FlatAppearance initializer sets
        /// the border on the object the button already owns instead of assigning a new one.
        /// </summary>
        Button MakeBtn(string text, Color color, Point loc)
        {
            return new Button {
                Text = text, Font = new Font("SimSun", 10f, FontStyle.Bold),
                Size = new Size(190, 48), Location = loc,
                FlatStyle = FlatStyle.Flat, BackColor = color, ForeColor = Color.White, Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        // ===== 日志：纯文字，无Unicode符号 =====
        void Log(LogLevel lvl, string msg)
        {
            // Workers can post log lines after the window has closed; this check keeps those late
            // calls from touching disposed controls.
            if (IsDisposed) return;
            // On a worker thread the call is queued onto the UI thread and returns at once. Lines
            // therefore appear in posting order, but after the caller has moved on.
            if (InvokeRequired) { BeginInvoke((Action)(() => Log(lvl, msg))); return; }
            Color color = Color.Black;
            string prefix = "";
            // Title and the default case carry no prefix. Every other level gets a bracketed tag,
            // and all except Step are indented two spaces so results sit under their step.
            switch (lvl)
            {
                case LogLevel.Title: color = Color.FromArgb(33, 89, 148); break;
                case LogLevel.Step: color = Color.FromArgb(200, 120, 0); prefix = "[步骤] "; break;
                case LogLevel.OK: color = Color.FromArgb(0, 150, 80); prefix = "  [完成] "; break;
                case LogLevel.Warn: color = Color.FromArgb(200, 0, 150); prefix = "  [警告] "; break;
                case LogLevel.Bad: color = Color.Gray; prefix = "  [跳过] "; break;
                default: color = Color.FromArgb(40, 40, 40); break;
            }
            // Placing the caret at the end and setting SelectionColor before SelectedText colours
            // only the newly appended text, leaving earlier lines unchanged.
            rtbLog.SelectionStart = rtbLog.TextLength;
            rtbLog.SelectionColor = color;
            rtbLog.SelectedText = prefix + msg + Environment.NewLine;
            rtbLog.ScrollToCaret();
        }

        void SetStatus(string text)
        {
            if (InvokeRequired) BeginInvoke((Action)(() => SetStatus(text)));
            else lblStatus.Text = text;
        }

        void SetProgress(int pct)
        {
            // The value is clamped to 0..100 because ProgressBar throws outside its range: 120
            // becomes 100 and -5 becomes 0. The try block swallows anything that still fails.
            if (InvokeRequired) BeginInvoke((Action)(() => SetProgress(pct)));
            else { try { progressBar.Value = Math.Max(0, Math.Min(100, pct)); } catch { } }
        }

        void SetButtonsEnabled(bool en)
        {
            if (InvokeRequired) BeginInvoke((Action)(() => SetButtonsEnabled(en)));
            else
            {
                btnAll.Enabled = en; btnClean.Enabled = en; btnStartup.Enabled = en;
                btnTasks.Enabled = en; btnRestore.Enabled = en; btnOpenBackup.Enabled = en;
                // Flipped here on the UI thread, so isBusy is true exactly while the buttons are
                // disabled.
                isBusy = !en;
            }
        }

        /// <summary>
        /// Gate and launcher for every button task. Calls come from click handlers on the UI
        /// thread, so SetButtonsEnabled(false) takes its direct branch and sets isBusy before the
        /// thread starts; a second click then only logs a warning instead of starting a parallel
        /// task.
        /// </summary>
        void RunTask(TaskFunc task)
        {
            if (isBusy) { Log(LogLevel.Warn, "正在运行中，请稍候..."); return; }
            SetButtonsEnabled(false);
            SetProgress(0);
            // An exception from the task is logged with its type name and the status shows an
            // error. The finally block re-enables the buttons on both paths, and a normal finish
            // forces progress to 100 whatever the task last set.
            var t = new Thread(() =>
            {
                try
                {
                    task();
                    SetProgress(100);
                    SetStatus("完成");
                    Log(LogLevel.OK, "========== 操作完成 ==========");
                }
                catch (Exception ex) { Log(LogLevel.Warn, "[错误] " + ex.GetType().Name + ": " + ex.Message); SetStatus("出错"); }
                finally { SetButtonsEnabled(true); }
            });
            // As a background thread it does not keep the process alive once the main window
            // closes.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Modal chooser for TaskTasks' scope, preselected to skip tasks under the Microsoft
        /// folder. It returns true only when OK is clicked, and OK also copies the all-tasks radio
        /// into allTasksMode. Closing with the title-bar X gives a non-OK result and leaves
        /// allTasksMode unchanged.
        /// </summary>
        bool ConfirmMode()
        {
            using (Form f = new Form())
            {
                f.Text = "选择禁用模式"; f.StartPosition = FormStartPosition.CenterParent;
                f.Font = new Font("SimSun", 9.5f); f.Size = new Size(480, 280);
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.BackColor = Color.White;

                Label l1 = new Label();
                l1.Text = "请选择禁用任务的模式:"; l1.Font = new Font("SimSun", 10.5f, FontStyle.Bold);
                l1.ForeColor = Color.FromArgb(33, 89, 148); l1.AutoSize = true;
                l1.Location = new Point(20, 18); f.Controls.Add(l1);

                Label l2 = new Label();
                l2.Text = "警告：禁用系统任务可能影响 Windows 更新、杀毒软件等功能！";
                l2.ForeColor = Color.FromArgb(200, 0, 0); l2.AutoSize = true;
                l2.Location = new Point(20, 50); f.Controls.Add(l2);

                RadioButton r1 = new RadioButton();
                r1.Text = "仅禁用非微软任务（推荐）"; r1.Location = new Point(30, 90);
                r1.Size = new Size(420, 30); r1.Font = new Font("SimSun", 10f);
                r1.ForeColor = Color.FromArgb(0, 120, 60); r1.Checked = true;
                f.Controls.Add(r1);

                RadioButton rAll = new RadioButton();
                rAll.Text = "禁用所有任务（包括微软任务，谨慎使用）"; rAll.Location = new Point(30, 120);
                rAll.Size = new Size(420, 30); rAll.Font = new Font("SimSun", 10f);
                f.Controls.Add(rAll);

                Button ok = new Button();
                ok.Text = "确定"; ok.Size = new Size(90, 38);
                ok.Location = new Point(260, 190);
                ok.BackColor = Color.FromArgb(0, 150, 80); ok.ForeColor = Color.White;
                ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
                ok.Font = new Font("SimSun", 10f, FontStyle.Bold);
                f.Controls.Add(ok);

                Button cancel = new Button();
                cancel.Text = "取消"; cancel.Size = new Size(90, 38);
                cancel.Location = new Point(350, 190);
                cancel.BackColor = Color.Gray; cancel.ForeColor = Color.White;
                cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderSize = 0;
                cancel.Font = new Font("SimSun", 10f);
                f.Controls.Add(cancel);

                // Only the OK handler sets this, so the return needs both the OK dialog result and
                // this flag.
                bool result = false;
                ok.Click += (s, e) => { allTasksMode = rAll.Checked; result = true; f.DialogResult = DialogResult.OK; f.Close(); };
                cancel.Click += (s, e) => { f.DialogResult = DialogResult.Cancel; f.Close(); };

                // ShowDialog blocks until the dialog closes and must run on the UI thread; that is
                // why worker code reaches it through ConfirmModeGui.
                return f.ShowDialog(this) == DialogResult.OK && result;
            }
        }

        /// <summary>
        /// Modal chooser for the restore target. OK writes "startup" or "tasks" into restoreMode,
        /// depending on the checked radio. Cancel or closing the dialog leaves whatever the caller
        /// stored there.
        /// </summary>
        void ConfirmRestore()
        {
            using (Form f = new Form())
            {
                f.Text = "选择恢复"; f.StartPosition = FormStartPosition.CenterParent;
                f.Font = new Font("SimSun", 9.5f); f.Size = new Size(460, 240);
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.BackColor = Color.White;

                Label l = new Label();
                l.Text = "请选择要恢复的内容:"; l.Font = new Font("SimSun", 10.5f, FontStyle.Bold);
                l.ForeColor = Color.FromArgb(33, 89, 148); l.AutoSize = true;
                l.Location = new Point(20, 18); f.Controls.Add(l);

                RadioButton r1 = new RadioButton();
                r1.Text = "恢复开机启动项（最新备份）"; r1.Location = new Point(30, 55);
                r1.Size = new Size(400, 30); r1.Font = new Font("SimSun", 10f);
                r1.Checked = true;
                f.Controls.Add(r1);

                RadioButton r2 = new RadioButton();
                r2.Text = "恢复任务计划（最新备份）"; r2.Location = new Point(30, 85);
                r2.Size = new Size(400, 30); r2.Font = new Font("SimSun", 10f);
                f.Controls.Add(r2);

                Button ok = new Button();
                ok.Text = "确定"; ok.Size = new Size(90, 38);
                ok.Location = new Point(250, 155);
                ok.BackColor = Color.FromArgb(138, 80, 0); ok.ForeColor = Color.White;
                ok.FlatStyle = FlatStyle.Flat; ok.FlatAppearance.BorderSize = 0;
                ok.Font = new Font("SimSun", 10f, FontStyle.Bold);
                f.Controls.Add(ok);

                Button cancel = new Button();
                cancel.Text = "取消"; cancel.Size = new Size(90, 38);
                cancel.Location = new Point(345, 155);
                cancel.BackColor = Color.Gray; cancel.ForeColor = Color.White;
                cancel.FlatStyle = FlatStyle.Flat; cancel.FlatAppearance.BorderSize = 0;
                cancel.Font = new Font("SimSun", 10f);
                f.Controls.Add(cancel);

                ok.Click += (s, e) => { restoreMode = r1.Checked ? "startup" : "tasks"; f.DialogResult = DialogResult.OK; f.Close(); };
                cancel.Click += (s, e) => { f.DialogResult = DialogResult.Cancel; f.Close(); };

                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Year-first, zero-padded digits sort as text in time order. RestoreStartup and
        /// RestoreTasks rely on this when they take the first name in descending order as the
        /// newest backup.
        /// </summary>
        string MakeTimeStamp() { return DateTime.Now.ToString("yyyyMMdd_HHmmss"); }

        // ===== 任务 =====

        void TaskAll()
        {
            // Runs the three steps in sequence on the worker thread and passes standalone false so
            // they skip their own title lines. Progress is fixed at thirds. Only the third step
            // asks first, and cancelling skips it after the first two have already run.
            Log(LogLevel.Title, ">>> 一键优化: 清理垃圾 + 禁用启动项 + 禁用任务计划");
            SetStatus("步骤 1/3: 清理垃圾文件...");
            TaskCleanup(false); SetProgress(33);
            SetStatus("步骤 2/3: 禁用开机启动项...");
            TaskStartup(false); SetProgress(66);
            SetStatus("步骤 3/3: 禁用任务计划...");
            if (ConfirmModeGui()) TaskTasks(false);
            SetProgress(100);
            SetStatus("全部完成!");
        }

        /// <summary>
        /// Worker-side bridge to ConfirmMode. allTasksMode is reset to false first, then Invoke
        /// blocks the worker until the dialog closes on the UI thread, so result is final when
        /// returned.
        /// </summary>
        bool ConfirmModeGui()
        {
            bool result = false;
            allTasksMode = false;
            this.Invoke((Action)(() => result = ConfirmMode()));
            return result;
        }

        void ConfirmRestoreGui()
        {
            // Reset first so that any close without OK leaves "none" for TaskRestore to treat as a
            // cancel.
            restoreMode = "none";
            this.Invoke((Action)(() => ConfirmRestore()));
        }

        void TaskCleanup() { TaskCleanup(true); }

        /// <summary>
        /// Each category is counted when its block finishes without an exception. CleanDirectory
        /// and RunCmd swallow their own errors, so a category can count even when its folder is
        /// missing or nothing could be deleted.
        /// </summary>
        void TaskCleanup(bool standalone)
        {
            if (standalone) Log(LogLevel.Title, ">>> 清理系统垃圾");
            int cleaned = 0;

            // 用户临时文件
            Log(LogLevel.Step, "用户临时文件");
            // Path.GetTempPath gives the current user's temp folder; only its contents are
            // removed, not the folder itself.
            try { CleanDirectory(Path.GetTempPath()); cleaned++; } catch { }

            // 系统临时文件夹
            Log(LogLevel.Step, "系统临时文件夹");
            try { CleanDirectory("C:\\Windows\\Temp"); cleaned++; } catch { }

            // 预读取文件
            Log(LogLevel.Step, "预读取文件");
            try { CleanDirectory("C:\\Windows\\Prefetch"); cleaned++; } catch { }

            // Windows更新缓存
            Log(LogLevel.Step, "Windows更新缓存");
            try { CleanDirectory("C:\\Windows\\SoftwareDistribution\\Download"); cleaned++; } catch { }
            // Counted as part of the same update-cache category as the Download folder above, so
            // it does not increment cleaned.
            try { CleanDirectory("C:\\Windows\\SoftwareDistribution\\DeliveryOptimization"); } catch { }

            // 系统日志（.log 和 .etl 文件）
            Log(LogLevel.Step, "系统日志文件 (.log/.etl)");
            try
            {
                // Only .log and .etl files are removed, searched recursively; other files and all
                // folders stay. An access error while listing a tree aborts the rest of this block
                // and skips the increment.
                string[] logDirs = { "C:\\Windows\\Logs", "C:\\Windows\\Panther", "C:\\Windows\\INF" };
                foreach (string ld in logDirs)
                {
                    if (!Directory.Exists(ld)) continue;
                    foreach (string f in Directory.GetFiles(ld, "*.log", SearchOption.AllDirectories))
                        try { File.Delete(f); } catch { }
                    foreach (string f in Directory.GetFiles(ld, "*.etl", SearchOption.AllDirectories))
                        try { File.Delete(f); } catch { }
                }
                cleaned++;
            }
            catch { }

            // 缩略图/图标缓存（iconcache）
            Log(LogLevel.Step, "缩略图/图标缓存");
            try
            {
                // Only top-level thumbcache_*.db and iconcache_*.db files are deleted. Files held
                // open by the shell fail silently and remain.
                string thumbDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft\\Windows\\Explorer");
                if (Directory.Exists(thumbDir))
                {
                    foreach (string f in Directory.GetFiles(thumbDir, "thumbcache_*.db"))
                        try { File.Delete(f); } catch { }
                    foreach (string f in Directory.GetFiles(thumbDir, "iconcache_*.db"))
                        try { File.Delete(f); } catch { }
                }
                // 旧版图标缓存文件
                string oldIcon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IconCache.db");
                if (File.Exists(oldIcon)) { try { File.Delete(oldIcon); } catch { } }
                cleaned++;
            }
            catch { }

            // 最近使用记录
            Log(LogLevel.Step, "最近使用记录");
            try { CleanDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Recent")); cleaned++; } catch { }

            // DNS缓存
            Log(LogLevel.Step, "刷新DNS缓存");
            // RunCmd waits for ipconfig to exit but ignores its exit code, so this category always
            // counts once the step is reached.
            try { RunCmd("ipconfig", "/flushdns"); cleaned++; } catch { }

            // 回收站
            Log(LogLevel.Step, "清空回收站");
            try { SHEmptyRecycleBin(IntPtr.Zero, null, 0x0007); cleaned++; } catch { }

            // 旧 Windows.old 文件夹
            Log(LogLevel.Step, "Windows.old 旧系统");
            // takeown and icacls run first so the administrators group owns and fully controls
            // every item before the recursive delete. Their failures are swallowed, so only an
            // exception from Directory.Delete reaches the warning.
            if (Directory.Exists("C:\\Windows.old"))
            {
                Log(LogLevel.Warn, "发现 Windows.old 文件夹(约10GB+),正在清理...");
                try
                {
                    RunCmd("takeown", "/F \"C:\\Windows.old\" /R /D Y");
                    RunCmd("icacls", "\"C:\\Windows.old\" /grant administrators:F /T");
                    Directory.Delete("C:\\Windows.old", true);
                    cleaned++;
                }
                catch { Log(LogLevel.Warn, "Windows.old 清理失败"); }
            }

            Log(LogLevel.OK, "垃圾清理完成（共清理 " + cleaned + " 类）");
        }

        /// <summary>
        /// Empties a folder but keeps the folder itself: top-level files are deleted one by one and
        /// each subdirectory is removed recursively as a whole. Locked or denied items are skipped
        /// silently and a missing path is a no-op. Listing the folder itself can still throw, for
        /// example on access denied, which the caller's catch absorbs.
        /// </summary>
        void CleanDirectory(string path)
        {
            if (!Directory.Exists(path)) return;
            foreach (string f in Directory.GetFiles(path))
                try { File.Delete(f); } catch { }
            foreach (string d in Directory.GetDirectories(path))
                try { Directory.Delete(d, true); } catch { }
        }

        void TaskStartup() { TaskStartup(true); }

        /// <summary>
        /// Three phases share one timestamped backup folder: Run and RunOnce keys are exported and
        /// then emptied, startup-folder files are moved into the backup, and StartupApproved
        /// entries are re-marked. The disabled count covers deleted values and moved files only.
        /// </summary>
        void TaskStartup(bool standalone)
        {
            if (standalone) Log(LogLevel.Title, ">>> 禁用开机启动项");
            string ts = MakeTimeStamp();
            string backupDir = Path.Combine(backupRoot, "StartupBackup_" + ts);
            // Failure is swallowed here; later exports and moves into this folder then fail on
            // their own, through RunCmd's silence or a logged move failure.
            try { Directory.CreateDirectory(backupDir); } catch { }
            int disabled = 0;

            // 第1步：备份并清理注册表启动项
            var regPaths = new[] {
                new { Path = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", Label = "HKCU_Run" },
                new { Path = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", Label = "HKLM_Run" },
                new { Path = "HKLM\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Run", Label = "HKLM_Wow_Run" },
                new { Path = "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", Label = "HKCU_RunOnce" },
                new { Path = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", Label = "HKLM_RunOnce" },
            };

            // A key that is absent, so that OpenRunKey returns null, is skipped without any log
            // line.
            foreach (var reg in regPaths)
            {
                RegistryKey rk = OpenRunKey(reg.Path);
                if (rk == null) continue;

                Log(LogLevel.Step, "备份并清理 " + reg.Label);
                // 备份整个键为 .reg 文件（方便恢复）
                RunCmd("reg", "export \"" + reg.Path + "\" \"" + Path.Combine(backupDir, reg.Label + ".reg") + "\" /y");

                // Every value in the key is deleted. Passing false means a value that has already
                // vanished does not throw.
                foreach (string name in rk.GetValueNames())
                {
                    try
                    {
                        rk.DeleteValue(name, false);
                        Log(LogLevel.OK, "已禁用: " + name);
                        disabled++;
                    }
                    catch { Log(LogLevel.Bad, "跳过: " + name); }
                }
                rk.Close();
            }

            // 第2步：备份并清空启动文件夹
            Log(LogLevel.Step, "启动文件夹");
            string userStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Start Menu\\Programs\\Startup");
            string commonStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft\\Windows\\Start Menu\\Programs\\Startup");

            string startupBackupFolder = Path.Combine(backupDir, "StartupFolder");
            try { Directory.CreateDirectory(startupBackupFolder); } catch { }

            // Files from both folders move into one StartupFolder. A name present in both
            // collides: the second File.Move throws because the target exists, so that file is
            // logged as a failure and left in place.
            foreach (string dir in new[] { userStartup, commonStartup })
            {
                if (!Directory.Exists(dir)) continue;
                foreach (string f in Directory.GetFiles(dir))
                {
                    try
                    {
                        File.Move(f, Path.Combine(startupBackupFolder, Path.GetFileName(f)));
                        Log(LogLevel.OK, "已移至备份: " + Path.GetFileName(f));
                        disabled++;
                    }
                    catch { Log(LogLevel.Bad, "移动失败: " + Path.GetFileName(f)); }
                }
            }

            // 第3步：清理任务管理器的 StartupApproved 记录
            Log(LogLevel.Step, "禁用任务管理器启动项");
            string[] approvedKeys = {
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run",
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\StartupFolder",
                "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run",
                "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\StartupFolder",
            };
            // Only binary values are touched. The first byte is set to 0x03 unless it already is,
            // the remaining bytes are kept, and empty arrays and other value kinds are skipped;
            // none of this adds to the count.
            foreach (string path in approvedKeys)
            {
                RegistryKey rk = OpenRunKey(path);
                if (rk == null) continue;
                foreach (string name in rk.GetValueNames())
                {
                    try
                    {
                        if (rk.GetValue(name) is byte[] bytes)
                        {
                            if (bytes.Length > 0 && bytes[0] != 0x03)
                            {
                                bytes[0] = 0x03;
                                rk.SetValue(name, bytes, RegistryValueKind.Binary);
                            }
                        }
                    }
                    catch { }
                }
                rk.Close();
            }

            Log(LogLevel.OK, "启动项已禁用（共 " + disabled + " 项）");
            Log(LogLevel.Bad, "备份位置: " + backupDir);
        }

        // 根据注册表路径简化格式打开（如 HKCU\Software\... -> 用CurrentUser.OpenSubKey）
        RegistryKey OpenRunKey(string regPath)
        {
            // Accepts only the HKCU\ and HKLM\ prefixes; Substring(5) strips the five-character
            // prefix, so "HKCU\Software\X" opens "Software\X". Keys are opened writable because
            // every caller deletes or overwrites values. Any other prefix, or a key that does not
            // exist, gives null.
            if (regPath.StartsWith("HKCU\\")) return Registry.CurrentUser.OpenSubKey(regPath.Substring(5), true);
            if (regPath.StartsWith("HKLM\\")) return Registry.LocalMachine.OpenSubKey(regPath.Substring(5), true);
            return null;
        }

        void TaskTasks() { TaskTasks(true); }

        /// <summary>
        /// The full task list is backed up before anything changes. The folder prefix records the
        /// mode, and RestoreTasks accepts either prefix.
        /// </summary>
        void TaskTasks(bool standalone)
        {
            if (standalone) Log(LogLevel.Title, ">>> 禁用任务计划");
            string ts = MakeTimeStamp();
            string prefix = allTasksMode ? "TaskBackup_" : "ThirdPartyTaskBackup_";
            string backupDir = Path.Combine(backupRoot, prefix + ts);
            try { Directory.CreateDirectory(backupDir); } catch { }

            Log(LogLevel.Step, "获取任务列表并备份...");
            // A failed query returns an empty list, so the CSV then holds only its header and
            // nothing is disabled.
            List<TaskInfo> allTasks = GetScheduledTasks();

            // 备份完整任务列表（格式兼容：含引号）
            string csvPath = Path.Combine(backupDir, "TaskListBackup.csv");
            try
            {
                // Path and name go through EscapeCsv, while the state is written raw. RestoreTasks
                // skips the header row and reads the rest back with ParseCsvLine.
                using (StreamWriter sw = new StreamWriter(csvPath, false, Encoding.UTF8))
                {
                    sw.WriteLine("任务路径,任务名称,状态");
                    foreach (TaskInfo t in allTasks)
                        sw.WriteLine(EscapeCsv(t.Path) + "," + EscapeCsv(t.Name) + "," + t.State);
                }
                Log(LogLevel.OK, "CSV备份已保存: " + csvPath);
            }
            catch { }

            // 禁用
            int disabledCount = 0;
            int failCount = 0;

            if (allTasksMode)
            {
                Log(LogLevel.Step, "模式: 禁用所有任务（激进模式）");
                foreach (var t in allTasks)
                {
                    // Both the English and the Chinese disabled-state texts are recognised, so
                    // tasks that are already disabled are neither touched nor counted.
                    if (t.State != "Disabled" && t.State != "已禁用")
                    {
                        if (DisableTask(t.Path, t.Name)) { Log(LogLevel.OK, "已禁用: " + t.Path + t.Name); disabledCount++; }
                        else { failCount++; }
                    }
                }
            }
            else
            {
                Log(LogLevel.Step, "模式: 仅禁用非微软任务（推荐）");
                foreach (TaskInfo t in allTasks)
                {
                    if (t.State == "Disabled" || t.State == "已禁用") continue;
                    // Only the \Microsoft\ folder tree is skipped. Tasks at the root or in any
                    // other folder count as third-party.
                    if (t.Path.StartsWith("\\Microsoft\\")) continue; // 跳过微软任务

                    if (DisableTask(t.Path, t.Name)) { Log(LogLevel.OK, "已禁用: " + t.Path + t.Name); disabledCount++; }
                    else { failCount++; }
                }
                if (disabledCount == 0) Log(LogLevel.Warn, "没有需要禁用的非微软任务，系统很干净！");
            }

            Log(LogLevel.OK, string.Format("共禁用 {0} 个任务, 失败 {1} 个", disabledCount, failCount));
            Log(LogLevel.Bad, "备份位置: " + backupDir);
        }

        /// <summary>
        /// Runs schtasks /Query as headerless CSV and decodes the output as GB2312. Each row with
        /// at least three fields becomes a TaskInfo, with the full name split at its last
        /// backslash: "\Vendor\Updater" gives Path "\Vendor\" and Name "Updater", and a name with
        /// no backslash gets an empty Path. On an exception, the tasks collected so far are
        /// returned.
        /// </summary>
        List<TaskInfo> GetScheduledTasks()
        {
            var tasks = new List<TaskInfo>();
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = "schtasks.exe";
                psi.Arguments = "/Query /FO CSV /NH";
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = Encoding.GetEncoding("GB2312");

                using (Process p = Process.Start(psi))
                {
                    // All output is read before WaitForExit, so the child cannot stall on a full
                    // output pipe while this side waits.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    string[] lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    // CSV 格式: "路径名称","下次运行时间","状态"，路径与名称在最后一个 \ 处分开
                    foreach (string line in lines)
                    {
                        string[] parts = ParseCsvLine(line);
                        if (parts.Length >= 3)
                        {
                            string fullName = parts[0].Trim('"').Trim();
                            tasks.Add(new TaskInfo
                            {
                                Path = fullName.Substring(0, fullName.LastIndexOf('\\') + 1),
                                Name = fullName.Substring(fullName.LastIndexOf('\\') + 1),
                                State = parts[2].Trim('"').Trim()
                            });
                        }
                    }
                }
            }
            catch { }
            return tasks;
        }

        // 解析带引号的CSV行（兼容原始格式）
        string[] ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuote = false;
            string current = "";
            foreach (char c in line)
            {
                if (c == '"') { inQuote = !inQuote; }
                else if (c == ',' && !inQuote) { result.Add(current); current = ""; }
                else { current += c; }
            }
            result.Add(current);
            return result.ToArray();
        }

        /// <summary>
        /// A field is quoted only when it contains a comma or a quote, with inner quotes doubled:
        /// a"b becomes "a""b". Other fields pass through unchanged.
        /// </summary>
        string EscapeCsv(string s)
        {
            if (s.Contains(",") || s.Contains("\"")) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// Path already ends with a backslash, so path + name forms the full task name that
        /// schtasks expects. Success means exit code 0, and a failure to start the process also
        /// returns false.
        /// </summary>
        bool DisableTask(string path, string name)
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = "schtasks.exe";
                psi.Arguments = "/Change /TN \"" + path + name + "\" /Disable";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Mirror of DisableTask used by RestoreTasks, with the same exit-code rule.
        /// </summary>
        bool EnableTask(string path, string name)
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = "schtasks.exe";
                psi.Arguments = "/Change /TN \"" + path + name + "\" /Enable";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The dialog runs first on the UI thread through ConfirmRestoreGui, then this worker
        /// branches on the restoreMode it left behind.
        /// </summary>
        void TaskRestore()
        {
            Log(LogLevel.Title, ">>> 恢复备份");
            ConfirmRestoreGui();
            if (restoreMode == "startup") RestoreStartup();
            else if (restoreMode == "tasks") RestoreTasks();
            else Log(LogLevel.Warn, "已取消恢复操作。");
        }

        /// <summary>
        /// Undoes TaskStartup's three phases from the newest StartupBackup_ folder only. Earlier
        /// backups are never consulted.
        /// </summary>
        void RestoreStartup()
        {
            Log(LogLevel.Step, "查找最新的启动项备份...");
            string[] dirs;
            // Descending order by name puts the latest timestamp first because of MakeTimeStamp's
            // sortable format. A listing failure is treated as no backups.
            try { dirs = Directory.GetDirectories(backupRoot, "StartupBackup_*").OrderByDescending(d=>d).ToArray(); }
            catch { dirs = new string[0]; }
            if (dirs.Length == 0) { Log(LogLevel.Warn, "未找到启动项备份。"); return; }
            string backupDir = dirs[0];
            Log(LogLevel.OK, "找到备份: " + Path.GetFileName(backupDir));

            // 1. 导入 .reg 注册表文件（恢复原始路径）
            Log(LogLevel.Step, "导入 .reg 注册表文件");
            foreach (string reg in new[] { "HKCU_Run.reg", "HKLM_Run.reg", "HKLM_Wow_Run.reg", "HKCU_RunOnce.reg", "HKLM_RunOnce.reg" })
            {
                string fp = Path.Combine(backupDir, reg);
                if (File.Exists(fp))
                {
                    // reg import merges the saved values back into the live keys, and values added
                    // since the backup stay. The exit code is not checked, so the imported line is
                    // logged regardless.
                    RunCmd("reg", "import \"" + fp + "\"");
                    Log(LogLevel.OK, "已导入: " + reg);
                }
            }

            // 2. 恢复启动文件夹中的快捷方式
            Log(LogLevel.Step, "恢复启动文件夹快捷方式");
            string startupBackup = Path.Combine(backupDir, "StartupFolder");
            if (Directory.Exists(startupBackup))
            {
                string userStartup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Start Menu\\Programs\\Startup");
                // Every saved file goes to the current user's Startup folder, whichever folder it
                // was taken from. A file with the same name already there makes the move fail, and
                // that failure is logged.
                foreach (string f in Directory.GetFiles(startupBackup))
                {
                    try { File.Move(f, Path.Combine(userStartup, Path.GetFileName(f))); Log(LogLevel.OK, "已恢复: " + Path.GetFileName(f)); }
                    catch { Log(LogLevel.Bad, "恢复失败: " + Path.GetFileName(f)); }
                }
            }

            // 3. 恢复任务管理器启动项状态（03 标记改回 02）
            Log(LogLevel.Step, "恢复任务管理器启动状态");
            string[] approvedKeys = {
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run",
                "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\StartupFolder",
                "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run",
                "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\StartupFolder",
            };
            foreach (string path in approvedKeys)
            {
                RegistryKey rk = OpenRunKey(path);
                if (rk == null) continue;
                foreach (string name in rk.GetValueNames())
                {
                    try
                    {
                        // Any binary entry whose first byte is 0x03 gets 0x02, with the other
                        // bytes kept. Entries with any other first byte are left alone.
                        if (rk.GetValue(name) is byte[] bytes && bytes.Length > 0 && bytes[0] == 0x03)
                        {
                            bytes[0] = 0x02;
                            rk.SetValue(name, bytes, RegistryValueKind.Binary);
                        }
                    }
                    catch { }
                }
                rk.Close();
            }

            Log(LogLevel.OK, "启动项恢复完成");
        }

        /// <summary>
        /// Takes the newest backup of either prefix. Sorting uses the text after the first
        /// underscore, so "TaskBackup_&lt;ts&gt;" and "ThirdPartyTaskBackup_&lt;ts&gt;" compete on
        /// the timestamp alone.
        /// </summary>
        void RestoreTasks()
        {
            Log(LogLevel.Step, "查找最新的任务计划备份...");
            string[] backups;
            try { backups = Directory.GetDirectories(backupRoot).Where(d => Path.GetFileName(d).StartsWith("TaskBackup_") || Path.GetFileName(d).StartsWith("ThirdPartyTaskBackup_")).OrderByDescending(d=>Path.GetFileName(d).Substring(Path.GetFileName(d).IndexOf('_') + 1)).ToArray(); }
            catch { backups = new string[0]; }
            if (backups.Length == 0) { Log(LogLevel.Warn, "未找到任务计划备份。"); return; }
            string found = backups[0];
            Log(LogLevel.OK, "找到备份: " + Path.GetFileName(found));

            // 读取备份中的启用任务列表
            Log(LogLevel.Step, "读取CSV文件中的原始启用任务...");
            // Full task names that were not disabled when the backup was taken. A List is used, so
            // each Contains call below is a linear scan.
            var enabledSet = new List<string>();
            string csvPath = Path.Combine(found, "TaskListBackup.csv");
            if (File.Exists(csvPath))
            {
                try
                {
                    // Skip(1) drops the header. Path and name are joined the same way
                    // GetScheduledTasks joins them, so the keys match the live task names.
                    foreach (string line in File.ReadAllLines(csvPath, Encoding.UTF8).Skip(1))
                    {
                        string[] p = ParseCsvLine(line);
                        if (p.Length >= 3)
                        {
                            string state = p[2].Trim('"').Trim();
                            if (state != "Disabled" && state != "已禁用")
                            { enabledSet.Add(p[0].Trim('"').Trim() + p[1].Trim('"').Trim()); }
                        }
                    }
                    Log(LogLevel.OK, "CSV中有 " + enabledSet.Count + " 个原始启用的任务");
                }
                catch { }
            }

            // 恢复（只启用原本启用的）
            Log(LogLevel.Step, "正在启用任务...");
            int enabledCount = 0, failCount = 0;
            var tasks = GetScheduledTasks();
            foreach (TaskInfo t in tasks)
            {
                string key = t.Path + t.Name;
                // With a non-empty set, a task is enabled only if it is both listed and currently
                // disabled; a task disabled both then and now stays disabled. If the CSV was
                // missing, unreadable or listed no enabled task, every currently disabled task is
                // enabled instead. Example: a backup row "\Vendor\","Updater","Ready" whose task
                // is now Disabled gets enabled.
                bool shouldEnable = enabledSet.Count > 0 ? enabledSet.Contains(key) && (t.State == "Disabled" || t.State == "已禁用") : (t.State == "Disabled" || t.State == "已禁用");
                if (shouldEnable)
                {
                    if (EnableTask(t.Path, t.Name)) enabledCount++;
                    else failCount++;
                }
            }
            Log(LogLevel.OK, string.Format("已启用 {0} 个任务, 失败 {1} 个", enabledCount, failCount));
        }

        /// <summary>
        /// Runs a console tool hidden and waits for it to exit. The exit code and output are
        /// ignored and a failure to start is swallowed, so callers cannot tell whether it worked.
        /// </summary>
        void RunCmd(string fn, string args)
        {
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = fn; psi.Arguments = args;
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                using (Process p = Process.Start(psi)) p.WaitForExit();
            }
            catch { }
        }

        // ===== 检查更新（从更新服务器远程读取 JSON） =====
        void TaskCheckUpdate()
        {
            // Four stages, each with an early return that resets progress and status: download the
            // descriptor, parse it, compare it with APP_VERSION_CODE, then ask and download. The
            // message boxes here are shown from RunTask's worker thread.
            Log(LogLevel.Step, "正在检查更新...");
            SetStatus("连接服务器: " + UPDATE_URL);
            SetProgress(10);

            // 第1步：从远程下载 version.json
            string json = "";
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers.Add("User-Agent", "CleanTool/" + APP_VERSION);
                    // Any network or HTTP error lands in the catch below and ends the check with a
                    // log line.
                    json = wc.DownloadString(UPDATE_URL);
                }
                SetProgress(30);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Bad, "检查更新失败: " + ex.Message);
                Log(LogLevel.Info, "请检查网络连接或稍后重试");
                SetProgress(0);
                SetStatus("就绪");
                return;
            }

            if (string.IsNullOrEmpty(json))
            {
                Log(LogLevel.Bad, "服务器返回空数据");
                SetProgress(0);
                SetStatus("就绪");
                return;
            }

            // 第2步：解析 JSON（用字符串操作，避免引入 JSON 库）
            int remoteCode = 0;
            string remoteVersion = "";
            string remoteFileName = "";
            string downloadUrl = "";
            long fileSize = 0;
            string fileMD5 = "";
            string updateLog = "";
            // Fields are read in order. The readers return "" or 0 for a missing key;
            // GetJsonArrayStr is the one that can throw, when no '[' follows its key, and because
            // it comes last the fields before it keep their values.
            try
            {
                remoteCode = GetJsonInt(json, "VersionCode");
                remoteVersion = GetJsonStr(json, "Version");
                remoteFileName = GetJsonStr(json, "FileName");
                downloadUrl = GetJsonStr(json, "DownloadUrl");
                fileSize = GetJsonLong(json, "FileSize");
                fileMD5 = GetJsonStr(json, "FileMD5");
                updateLog = GetJsonArrayStr(json, "UpdateLog");
            }
            catch { }

            // A missing or non-numeric VersionCode parses as 0 and counts as malformed, and so
            // does an empty DownloadUrl. FileName, FileSize, FileMD5 and UpdateLog are optional.
            if (remoteCode <= 0 || string.IsNullOrEmpty(downloadUrl))
            {
                Log(LogLevel.Bad, "版本信息格式错误");
                SetProgress(0);
                SetStatus("就绪");
                return;
            }

            SetProgress(50);

            // 第3步：判断是否需要更新
            if (remoteCode <= APP_VERSION_CODE)
            {
                Log(LogLevel.OK, "当前已是最新版本 v" + APP_VERSION);
                SetProgress(100);
                SetStatus("已是最新版本");
                MessageBox.Show("当前已是最新版本 v" + APP_VERSION,
                    "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetProgress(0);
                SetStatus("就绪");
                return;
            }

            // 第4步：有新版本
            Log(LogLevel.Warn, "发现新版本: v" + remoteVersion + " (当前 v" + APP_VERSION + ")");
            if (!string.IsNullOrEmpty(updateLog))
                Log(LogLevel.Info, "更新内容: " + updateLog);

            SetProgress(60);

            // 弹出确认对话框，让用户选择
            DialogResult result = MessageBox.Show(
                "发现新版本 v" + remoteVersion + "\n\n" +
                "当前版本: v" + APP_VERSION + "\n" +
                "更新大小: " + (fileSize > 0 ? (fileSize / 1024f).ToString("0.0") + " KB" : "未知") + "\n\n" +
                (!string.IsNullOrEmpty(updateLog) ? "更新内容:\n" + updateLog + "\n\n" : "") +
                "是否立即下载更新？",
                "发现新版本", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
            {
                SetProgress(0);
                SetStatus("就绪");
                return;
            }

            // Reached only after a Yes answer; any other answer has already reset the UI and
            // returned.
            DoDownloadUpdate(downloadUrl, remoteFileName, fileSize, fileMD5);
        }

        /// <summary>
        /// Downloads to a unique temp .exe, rejects a missing or empty file, checks the optional
        /// MD5, and then hands the file to DoReplaceSelf. Every failure path logs, resets progress
        /// and status and returns; the temp file is deleted after a download error or an MD5
        /// mismatch.
        /// </summary>
        void DoDownloadUpdate(string downloadUrl, string fileName, long fileSize, string fileMD5)
        {
            Log(LogLevel.Step, "开始下载更新...");
            SetStatus("下载中: " + fileName);
            SetProgress(0);

            // 创建临时下载路径
            string tempPath = Path.Combine(Path.GetTempPath(), "CleanTool_Update_" + Guid.NewGuid().ToString("N") + ".exe");

            // URL 编码：中文和特殊字符需要编码
            string safeUrl = downloadUrl;
            try
            {
                // Only the last path segment is escaped, so ".../files/new tool.exe" becomes
                // ".../files/new%20tool.exe". With no slash after index 0 the URL is used
                // unchanged.
                int lastSlash = downloadUrl.LastIndexOf('/');
                if (lastSlash > 0)
                {
                    string baseUrl = downloadUrl.Substring(0, lastSlash + 1);
                    string filePart = downloadUrl.Substring(lastSlash + 1);
                    safeUrl = baseUrl + Uri.EscapeDataString(filePart);
                }
            }
            catch { safeUrl = downloadUrl; }

            // 开始下载（异步 + 进度回调）
            try
            {
                using (var wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "CleanTool/" + APP_VERSION);

                    // The completion event stores its args in this object and sets its flag; the
                    // loop below polls that flag.
                    var completed = new DownloadCompletion();
                    wc.DownloadProgressChanged += (s, ev) =>
                    {
                        // Capped at 99, so the bar reaches 100 only after the wait loop ends
                        // without an error.
                        try { if (progressBar != null) SetProgress(Math.Min(99, ev.ProgressPercentage)); }
                        catch { }
                    };
                    wc.DownloadFileCompleted += completed.OnCompleted;
                    wc.DownloadFileAsync(new Uri(safeUrl), tempPath);

                    // 等待完成
                    while (!completed.done)
                    {
                        // Polls every 50 ms, pumping this thread's message queue between checks
                        // until the completion handler sets done.
                        Application.DoEvents();
                        Thread.Sleep(50);
                    }
                    // An error captured by the completion event is rethrown so it reaches the
                    // catch below, which deletes the partial file.
                    if (completed.completedArgs != null && completed.completedArgs.Error != null)
                        throw completed.completedArgs.Error;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Bad, "下载失败: " + ex.Message);
                SetProgress(0);
                SetStatus("就绪");
                // 清理临时文件
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                return;
            }

            // Progress reaches 100 once the transfer ends, but a missing or zero-length file is
            // still rejected next.
            SetProgress(100);

            // 校验文件
            if (!File.Exists(tempPath) || new FileInfo(tempPath).Length == 0)
            {
                Log(LogLevel.Bad, "下载文件无效");
                SetProgress(0);
                SetStatus("就绪");
                return;
            }

            Log(LogLevel.OK, "下载完成 (" + (new FileInfo(tempPath).Length / 1024f).ToString("0.0") + " KB)");

            SetStatus("准备安装更新...");

            // MD5 校验（如果提供了）
            if (!string.IsNullOrEmpty(fileMD5))
            {
                try
                {
                    // The hash is checked only when the descriptor supplied FileMD5, and the
                    // comparison ignores case. If hashing itself throws, the catch logs a warning
                    // and the update continues without a check.
                    Log(LogLevel.Step, "校验文件完整性...");
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    using (var fs = File.OpenRead(tempPath))
                    {
                        byte[] hash = md5.ComputeHash(fs);
                        var hashStr = new StringBuilder();
                        // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 becomes
                        // a 32-character string.
                        foreach (byte b in hash) hashStr.Append(b.ToString("x2"));
                        string actualMD5 = hashStr.ToString();

                        if (actualMD5.ToLower() != fileMD5.ToLower())
                        {
                            Log(LogLevel.Bad, "文件校验失败 (MD5不匹配)");
                            try { File.Delete(tempPath); } catch { }
                            SetProgress(0);
                            SetStatus("就绪");
                            return;
                        }
                    }
                    Log(LogLevel.OK, "文件校验通过");
                }
                catch (Exception ex) { Log(LogLevel.Warn, "校验跳过: " + ex.Message); }
            }

            // 执行替换
            DoReplaceSelf(tempPath);
        }

        /// <summary>
        /// A running executable cannot be overwritten in place, so the swap is left to a batch
        /// script. The script waits 2 seconds, deletes the old file, moves the new one into its
        /// name, removes any leftover .old file, restarts the program and deletes itself. Any
        /// exception before launch is logged and the current program keeps running.
        /// </summary>
        void DoReplaceSelf(string newExePath)
        {
            string oldPath = Application.ExecutablePath;
            string folder = Path.GetDirectoryName(oldPath);
            string fileName = Path.GetFileName(oldPath);
            // The script only deletes this .old path if it exists; nothing here creates it.
            string backupPath = Path.Combine(folder, fileName + ".old");
            string batchPath = Path.Combine(Path.GetTempPath(), "CleanTool_Update_" + Guid.NewGuid().ToString("N") + ".bat");

            try
            {
                // 批处理需要短文件名（8.3格式）避免中文/空格路径问题
                string oldPathShort = GetShortFilePath(oldPath);
                // GetShortPathName resolves only existing files. The batch file is not written yet
                // and the .old file is usually absent, so those two keep their long form.
                string newExePathShort = GetShortFilePath(newExePath);
                string backupPathShort = GetShortFilePath(backupPath);
                string batchPathShort = GetShortFilePath(batchPath);

                // 批处理脚本：等程序退出 → 替换文件 → 重启
                var bat = new StringBuilder();
                bat.AppendLine("@echo off");
                // The 2-second pause gives Application.Exit time to release the executable before
                // del runs.
                bat.AppendLine("timeout /t 2 /nobreak >nul");
                // 先删除当前程序文件
                bat.AppendLine("if exist \"" + oldPathShort + "\" del /f /q \"" + oldPathShort + "\"");
                // 将下载的文件替换为旧文件名
                bat.AppendLine("move /y \"" + newExePathShort + "\" \"" + oldPathShort + "\"");
                // 清理可能残留的 .old
                bat.AppendLine("if exist \"" + backupPathShort + "\" del /f /q \"" + backupPathShort + "\"");
                // 重启程序
                bat.AppendLine("start \"\" \"" + oldPathShort + "\"");
                // %0 expands to the script's own path, so deleting itself is the script's last
                // step.
                bat.AppendLine("del /f /q \"%0\"");

                // ASCII encoding turns every non-ASCII character into '?'. The 8.3 paths above
                // keep such characters out of the script.
                File.WriteAllText(batchPath, bat.ToString(), Encoding.ASCII);

                Log(LogLevel.OK, "更新准备完成，程序将自动重启");
                SetStatus("正在重启...");

                // 执行批处理（隐藏窗口）
                Application.DoEvents();
                Thread.Sleep(500);

                // cmd /c runs the script with its long path quoted, in a hidden window through
                // ShellExecute. Application.Exit follows immediately, inside the script's 2-second
                // wait.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + batchPath + "\"",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                // 退出当前程序
                Application.Exit();
            }
            catch (Exception ex)
            {
                Log(LogLevel.Bad, "更新失败: " + ex.Message);
                SetStatus("就绪");
            }
        }

        // 获取长路径的短文件名（8.3格式），绕开批处理中文路径编码问题
        string GetShortFilePath(string longPath)
        {
            try
            {
                // The API returns the copied length on success, the required buffer size when 260
                // is too small, and 0 on failure. Only the first case is used; for example, rc 300
                // falls through to the long path.
                var sb = new StringBuilder(260);
                uint rc = GetShortPathName(longPath, sb, 260);
                if (rc != 0 && rc <= 260) return sb.ToString();
            }
            catch { }
            return longPath; // 失败则回退到原始路径
        }

        // ===== 简易 JSON 解析（轻量级，不依赖外部库） =====
        string GetJsonStr(string json, string key)
        {
            // Takes the first occurrence of the quoted key; the surrounding quotes keep "Version"
            // from matching inside "VersionCode". It then skips to the colon and leading blanks,
            // requires an opening quote (otherwise ""), and copies characters up to the closing
            // quote. A backslash copies the next character literally, so \" gives " and \n gives
            // n; "Version": "3.3" yields 3.3.
            string marker = "\"" + key + "\"";
            int idx = json.IndexOf(marker);
            if (idx < 0) return "";
            idx += marker.Length;
            while (idx < json.Length && json[idx] != ':') idx++;
            idx++;
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == '\t')) idx++;
            if (idx >= json.Length || json[idx] != '"') return "";
            idx++;
            var sb = new StringBuilder();
            while (idx < json.Length && json[idx] != '"')
            {
                if (json[idx] == '\\' && idx + 1 < json.Length)
                {
                    sb.Append(json[idx + 1]);
                    idx += 2;
                }
                else
                {
                    sb.Append(json[idx]);
                    idx++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns 0 when the key is missing or its text does not parse, because TryParse leaves
        /// its out value at 0.
        /// </summary>
        int GetJsonInt(string json, string key)
        {
            string raw = GetJsonRaw(json, key);
            int.TryParse(raw, out int val);
            return val;
        }

        long GetJsonLong(string json, string key)
        {
            string raw = GetJsonRaw(json, key);
            long.TryParse(raw, out long val);
            return val;
        }

        /// <summary>
        /// Reads an unquoted scalar: after the colon and blanks, up to a comma, a closing brace or
        /// a line end, then trims it. "VersionCode": 33, gives "33", and "FileSize": 204800} gives
        /// "204800". A quoted number keeps its quotes and then fails to parse.
        /// </summary>
        string GetJsonRaw(string json, string key)
        {
            string marker = "\"" + key + "\"";
            int idx = json.IndexOf(marker);
            if (idx < 0) return "";
            idx += marker.Length;
            while (idx < json.Length && json[idx] != ':') idx++;
            idx++;
            while (idx < json.Length && (json[idx] == ' ' || json[idx] == '\t')) idx++;
            var sb = new StringBuilder();
            while (idx < json.Length && json[idx] != ',' && json[idx] != '}' && json[idx] != '\r' && json[idx] != '\n')
            {
                sb.Append(json[idx]);
                idx++;
            }
            return sb.ToString().Trim();
        }

        // 解析 JSON 数组值，返回所有字符串值（以；连接）
        string GetJsonArrayStr(string json, string key)
        {
            // Finds the first '[' after the key and scans to its matching ']' by counting depth.
            // It collects every quoted string inside and joins them with a full-width semicolon,
            // so "UpdateLog": ["Fix A", "Add B"] gives "Fix A；Add B". With no '[' the Substring
            // call throws, and the caller's catch absorbs it.
            string marker = "\"" + key + "\"";
            int idx = json.IndexOf(marker);
            if (idx < 0) return "";
            idx += marker.Length;
            while (idx < json.Length && json[idx] != '[') idx++;
            int start = idx + 1;
            int depth = 1;
            idx++;
            while (idx < json.Length && depth > 0)
            {
                if (json[idx] == '[') depth++;
                if (json[idx] == ']') depth--;
                idx++;
            }
            string arr = json.Substring(start, idx - start - 1);
            // 提取所有字符串元素
            var parts = new List<string>();
            bool inStr = false;
            var sb = new StringBuilder();
            for (int i = 0; i < arr.Length; i++)
            {
                char c = arr[i];
                // A quote preceded by a backslash counts as content rather than a delimiter, and
                // the backslash is kept. Text outside quotes is ignored except for commas, which
                // end an element.
                if (c == '"' && (i == 0 || arr[i - 1] != '\\')) { inStr = !inStr; continue; }
                if (inStr) { sb.Append(c); continue; }
                if (c == ',' && !inStr)
                {
                    if (sb.Length > 0) parts.Add(sb.ToString());
                    sb.Clear();
                    continue;
                }
            }
            if (sb.Length > 0) parts.Add(sb.ToString());
            return string.Join("；", parts);
        }

        /// <summary>
        /// Path keeps its trailing backslash so Path + Name is the full task name schtasks expects.
        /// State holds the status text exactly as schtasks printed it.
        /// </summary>
        class TaskInfo
        {
            public string Path;
            public string Name;
            public string State;
        }

        /// <summary>
        /// Bridges WebClient's completion event to the polling loop in DoDownloadUpdate.
        /// completedArgs keeps the Error so the loop can rethrow it.
        /// </summary>
        sealed class DownloadCompletion
        {
            public bool done;
            public AsyncCompletedEventArgs completedArgs;

            public void OnCompleted(object s, AsyncCompletedEventArgs ev)
            {
                completedArgs = ev;
                done = true;
            }
        }

        /// <summary>
        /// Signature for the parameterless task methods. Method groups such as TaskCleanup resolve
        /// to their parameterless overloads when passed to RunTask.
        /// </summary>
        delegate void TaskFunc();
    }
}
