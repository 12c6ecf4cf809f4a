/*
 * Shows a small fixed-size window that runs the launch flow on a background thread and reports its
 * progress. Start resets the controls and starts Work on a new thread. Work builds a Flow and
 * calls Step again every two seconds while it answers Busy. It then posts the final answer to the
 * UI thread, which closes the form, launches the game after a short timer, or shows an error with
 * Retry and sometimes Play. The form is also the IFlowView handed to Flow, so its Status, Info and
 * Progress calls arrive on the worker thread and are posted through Ui.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace VoxelFPS.Launcher
{
    internal sealed class LauncherForm : Form, IFlowView
    {
        /// <summary>
        /// Dark palette for the form; Accent colours only the title.
        /// </summary>
        private static readonly Color Back = Color.FromArgb(24, 26, 31);
        private static readonly Color Fore = Color.FromArgb(232, 234, 238);
        private static readonly Color Dim = Color.FromArgb(140, 146, 158);
        private static readonly Color Accent = Color.FromArgb(242, 153, 46);
        private readonly Options options;
        private readonly Label status;
        private readonly Label detail;
        private readonly Label footer;
        private readonly ProgressBar bar;
        private readonly Button play;
        private readonly Button retry;
        private readonly Button close;
        /// <summary>
        /// Turns the byte counts passed to Progress into the text of the detail line.
        /// </summary>
        private readonly Speedometer speed = new Speedometer();
        /// <summary>
        /// Starts at 1 and becomes 0 only when the game was launched or the flow reported
        /// Restarted.
        /// </summary>
        public int ExitCode = 1;
        public bool Cancelled { get { return cancelled; } }
        /// <summary>
        /// Written by the close button on the UI thread and read by the worker, both in Work and
        /// through Cancelled, so it is volatile.
        /// </summary>
        private volatile bool cancelled;
        /// <summary>
        /// Assigned on the worker thread by each Work run, so Retry replaces it, and it is null
        /// until the first run starts.
        /// </summary>
        private Flow flow;
        public LauncherForm(Options options)
        {
            this.options = options;
            Text = "VoxelFPS";
            // Layout below is in pixels at 96 DPI and scales with the screen's DPI.
            AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
            ClientSize = new Size(520, 190);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Back;
            ForeColor = Fore;
            Font = new Font("Segoe UI", 9.75f);
            // If the icon cannot be read, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetEntryAssembly().Location); } catch (Exception) { }
            Label title = new Label { Text = "VOXELFPS", Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Accent, AutoSize = true, Location = new Point(20, 14) };
            status = new Label { Text = "Запуск…", AutoSize = false, Location = new Point(22, 58), Size = new Size(476, 40) };
            // A Maximum of 1000 gives Progress steps of 0.1%, and Marquee stays until a total is
            // known.
            bar = new ProgressBar { Location = new Point(22, 100), Size = new Size(476, 14), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Maximum = 1000 };
            detail = new Label { Text = "", ForeColor = Dim, AutoSize = false, Location = new Point(22, 118), Size = new Size(476, 20) };
            footer = new Label { Text = "лаунчер v" + LauncherInfo.Version, ForeColor = Dim, AutoSize = true, Location = new Point(22, 158), Font = new Font("Segoe UI", 8.25f) };
            // The slot sets the x position: 0 gives 182, 1 gives 290 and 2 gives 398, so with 100
            // px width the last button ends at 498, aligned with the labels.
            play = MakeButton("Играть", 0); retry = MakeButton("Повторить", 1); close = MakeButton("Отмена", 2);
            play.Visible = retry.Visible = false;
            // Play is shown only by ShowError; if Launch fails, the form stays open.
            play.Click += delegate { if (flow != null && flow.Launch()) { ExitCode = 0; Close(); } };
            retry.Click += delegate { Start(); };
            // The flag is set before closing so a running worker stops at its next check and posts
            // no result.
            close.Click += delegate { cancelled = true; Close(); };
            Controls.AddRange(new Control[] { title, status, bar, detail, footer, play, retry, close });
            // Starting on Shown means the window handle exists before the worker posts through
            // BeginInvoke.
            Shown += delegate { Start(); };
        }
        private Button MakeButton(string text, int slot)
        {
            return new Button { Text = text, Size = new Size(100, 28), Location = new Point(398 - (2 - slot) * 108, 152), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(44, 48, 56), ForeColor = Fore, UseVisualStyleBackColor = false, FlatAppearance = { BorderColor = Color.FromArgb(70, 76, 88) } };
        }
        private void Start()
        {
            // Clears what a previous error showed, so Retry starts from the same state as the
            // first run.
            play.Visible = retry.Visible = false; close.Text = "Отмена";
            status.ForeColor = Fore; bar.Style = ProgressBarStyle.Marquee; detail.Text = "";
            // A background thread does not keep the process alive once the form has closed.
            new Thread(Work) { IsBackground = true, Name = "update" }.Start();
        }
        private void Work()
        {
            Flow.Next next;
            try
            {
                flow = new Flow(options, this);
                while (true)
                {
                    next = flow.Step();
                    // Any answer other than Busy ends polling, and so does cancellation.
                    if (next != Flow.Next.Busy || cancelled) break;
                    // The explanation is read from flow on the UI thread, inside the posted
                    // delegate.
                    Ui(delegate { status.Text = flow.Explain(); bar.Style = ProgressBarStyle.Marquee; detail.Text = ""; });
                    Thread.Sleep(2000);
                }
            }
            catch (Exception e)
            {
                // A failure to log is swallowed so the error is still shown.
                try { if (flow != null) flow.Log("сбой: " + e); } catch (Exception) { }
                Ui(delegate { ShowError("Сбой лаунчера: " + e.Message, false); });
                return;
            }
            if (cancelled) return;
            // The local keeps this run's Flow for the posted delegate, even if a later Start
            // replaces the field.
            Flow f = flow;
            Ui(delegate
            {
                UpdateResult r = f.Result;
                // The game version is added to the footer once a manifest is known, fetched or
                // installed.
                if (r != null && r.Manifest != null) footer.Text = "лаунчер v" + LauncherInfo.Version + " · игра " + r.Manifest.Version;
                switch (next)
                {
                    case Flow.Next.Restarted:
                        ExitCode = 0; Close();
                        break;
                    case Flow.Next.Play:
                        bar.Style = ProgressBarStyle.Continuous; bar.Value = bar.Maximum;
                        // When offline, the explanation stays on screen for 1500 ms before
                        // launching, otherwise for 300 ms.
                        status.Text = r.Outcome == UpdateOutcome.Offline ? f.Explain() : "Запускаю игру…";
                        detail.Text = "";
                        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = r.Outcome == UpdateOutcome.Offline ? 1500 : 300 };
                        // The WinForms timer ticks on the UI thread, and it is stopped first so
                        // the launch runs once.
                        t.Tick += delegate
                        {
                            t.Stop();
                            if (f.Launch()) { ExitCode = 0; Close(); }
                            else ShowError("Игра не запустилась — подробности в launcher.log (" + options.Root + ").", true);
                        };
                        t.Start();
                        break;
                    case Flow.Next.Exit:
                        Close();
                        break;
                    default:
                        // Any other answer shows the flow's explanation, with Play offered only if
                        // a result exists and says the game can run.
                        ShowError(f.Explain(), r != null && r.CanPlay);
                        break;
                }
            });
        }
        private void ShowError(string text, bool canPlay)
        {
            // Shows an error: red text, an empty bar, where to find the log, Retry always shown,
            // and the close button relabelled.
            status.Text = text; status.ForeColor = Color.FromArgb(255, 140, 120);
            bar.Style = ProgressBarStyle.Continuous; bar.Value = 0;
            detail.Text = "Подробности — launcher.log в " + options.Root;
            play.Visible = canPlay; retry.Visible = true; close.Text = "Закрыть";
        }
        private void Ui(MethodInvoker a)
        {
            // BeginInvoke does not wait, so the worker never blocks on the UI. Calls after
            // disposal, or an InvalidOperationException while the form is closing, are dropped.
            if (IsDisposed) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }
        public void Status(string text)
        {
            Ui(delegate { status.Text = text; });
        }
        public void Info(string text)
        {
            // Info messages are shown the same way as status text.
            Status(text);
        }
        public void Progress(long done, long total)
        {
            Ui(delegate
            {
                // An unknown total, such as the -1 that Download passes when no Content-Length is
                // sent, leaves the bar unchanged.
                if (total <= 0) return;
                bar.Style = ProgressBarStyle.Continuous;
                // Example: 5,000,000 of 20,000,000 bytes gives 250 of 1000, clamped to the range 0
                // to Maximum.
                bar.Value = (int)Math.Max(0, Math.Min(bar.Maximum, done * bar.Maximum / total));
                detail.Text = speed.Line(done, total);
            });
        }
    }
}
