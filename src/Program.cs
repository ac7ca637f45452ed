/*
 * Reads update.txt into AppState.UserOptions and opens a window that shows the update while it
 * runs. Once the window is shown, SelfUpdater.Run starts on a background thread. A 200 ms WinForms
 * timer copies the static AppState fields into the controls on the UI thread. AppState is the only
 * link between the two threads: the updater writes it and the timer only reads it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Updater {
    static class Program {
        /// <summary>
        /// 启动：读取本地配置文件update.txt，打开更新窗口
        /// </summary>
        [STAThread]
        static void Main() {
            // This is set before Application.Run, so the options are in place before the Shown
            // handler starts SelfUpdater.Run.
            AppState.UserOptions = FileTools.ReadText("update.txt");
            Application.EnableVisualStyles();
            Application.Run(new UpdateForm());
        }
    }

    /// <summary>
    /// 更新窗口：后台运行SelfUpdater.Run，定时显示AppState中的进度与信息
    /// </summary>
    public class UpdateForm : Form {
        /// <summary>
        /// progress1 is shown as a value out of 1000. ProgressBar.Value throws for any value
        /// outside 0..Maximum.
        /// </summary>
        ProgressBar progress = new ProgressBar { Dock = DockStyle.Top, Maximum = 1000 };
        Label info = new Label { Dock = DockStyle.Top, Height = 24 };
        Label endStr = new Label { Dock = DockStyle.Bottom, Height = 24 };
        TextBox log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        string text;
        bool alerted = false;

        public UpdateForm() {
            Text = "更新程序";
            ClientSize = new Size(480, 300);
            Controls.Add(log);
            Controls.Add(info);
            Controls.Add(progress);
            Controls.Add(endStr);
            timer.Tick += tick;
            Shown += delegate {
                timer.Start();
                // The thread is a background thread, so closing the form ends the process without
                // waiting for the updater.
                new Thread(SelfUpdater.Run) { IsBackground = true }.Start();
            };
        }

        void tick(object sender, EventArgs e) {
            progress.Value = AppState.progress1;
            // Text is only assigned when it changed, so the box is not refilled and scrolled back
            // on every tick.
            if (log.Text != AppState.info3) log.Text = AppState.info3;
            endStr.Text = AppState.endStr;
            // Only a new AppState.text is acted on, so each command runs once. For example,
            // "`tyinfo`08abc" puts "abc" in the info label.
            if (AppState.text != text) {
                text = AppState.text;
                switch (data.Gt3(text, "ty")) {
                    case "title": Text = data.Gt3(text, "01"); break;
                    case "info": info.Text = data.Gt3(text, "08"); break;
                    case "restart":
                        // The timer is stopped before new2.exe is started and the form closes, so
                        // no further tick runs. The return also skips the alert check.
                        timer.Stop();
                        Process.Start(AppState.SysPath + "new2.exe");
                        Close();
                        return;
                }
            }
            if (AppState.State == 2 && !alerted) {
                // The flag is set before the modal box opens because the timer keeps ticking while
                // it is open. Without it, each tick would open another box.
                alerted = true;
                MessageBox.Show(AppState.alertstr);
            }
        }
    }
}
