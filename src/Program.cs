/*
 * Starts a single-instance tray application. Main holds a named mutex while the message loop runs.
 * A later launch finds the mutex taken, signals a named auto-reset event and exits. The running
 * instance polls that event on a 250 ms UI timer and shows its widget when it is set. The context
 * owns the form, the tray icon and one shared menu whose items mirror the form's visibility,
 * TopMost and the startup setting. Exit stops polling, saves settings and tears everything down
 * before ending the loop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace TinyToggle
{
    internal static class Program
    {
        public const string AppVersion = "1.4.11";
        public const string WebsiteUrl = "https://www.widget-home.example/";

        [STAThread]
        private static void Main()
        {
            bool createdNew;

            // createdNew is false when another process already created this mutex, which means an
            // instance is running. Both handles wrap Application.Run, so they stay held until the
            // message loop ends.
            using (var singleInstance = new Mutex(true, "TinyToggle.SingleInstance", out createdNew))
            using (var activationEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "TinyToggle.ShowWidget"))
            {
                if (!createdNew)
                {
                    try
                    {
                        // Setting the shared event makes the running instance's timer show its
                        // widget. Any failure is ignored, so this launch still just exits.
                        activationEvent.Set();
                    }
                    catch
                    {
                    }

                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Run blocks until Exit calls ExitThread; the using blocks then release the mutex
                // and the event.
                Application.Run(new TinyToggleContext(activationEvent));
            }
        }
    }

    internal sealed class TinyToggleContext : ApplicationContext
    {
        private readonly TinyToggleForm form;
        private readonly NotifyIcon trayIcon;
        private readonly ToolStripMenuItem showItem;
        private readonly ToolStripMenuItem topMostItem;
        private readonly ToolStripMenuItem startupItem;
        private readonly ToolStripMenuItem resetPositionItem;
        private readonly ToolStripLabel versionItem;
        private readonly EventWaitHandle activationEvent;
        private readonly Timer activationTimer;

        /// <summary>
        /// The first item reads "Hide widget" because the form is shown at the end of this
        /// constructor. Keep Show last so that label stays true.
        /// </summary>
        public TinyToggleContext(EventWaitHandle activationEvent)
        {
            this.activationEvent = activationEvent;
            this.form = new TinyToggleForm();
            this.form.VisibilityChanged += new EventHandler(this.FormVisibilityChanged);

            this.showItem = new ToolStripMenuItem("Hide widget", null, new EventHandler(this.ToggleWidget));
            this.topMostItem = new ToolStripMenuItem("Always on top", null, new EventHandler(this.ToggleTopMost));
            this.startupItem = new ToolStripMenuItem("Start with Windows", null, new EventHandler(this.ToggleStartup));
            this.resetPositionItem = new ToolStripMenuItem("Reset position", null, new EventHandler(this.ResetPosition));
            this.versionItem = new ToolStripLabel("TinyToggle " + Program.AppVersion);
            this.versionItem.Enabled = false;
            this.versionItem.ForeColor = SystemColors.GrayText;
            this.versionItem.Padding = new Padding(8, 4, 8, 2);

            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Padding = new Padding(4);
            contextMenu.Opening += new CancelEventHandler(this.MenuOpening);
            contextMenu.Items.Add(this.showItem);
            contextMenu.Items.Add(this.topMostItem);
            contextMenu.Items.Add(this.startupItem);
            contextMenu.Items.Add(this.resetPositionItem);
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(new ToolStripMenuItem("Exit", null, new EventHandler(this.Exit)));
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add(this.versionItem);

            this.trayIcon = new NotifyIcon();
            this.trayIcon.Text = "TinyToggle";
            this.trayIcon.Icon = SystemIcons.Application;
            this.trayIcon.Visible = true;
            this.trayIcon.ContextMenuStrip = contextMenu;
            this.trayIcon.MouseUp += new MouseEventHandler(this.TrayIconMouseUp);

            // Opening is attached to the menu object itself, so MenuOpening runs wherever this
            // menu is opened from.
            this.form.SetAppMenu(contextMenu);
            this.topMostItem.Checked = this.form.TopMost;
            this.startupItem.Checked = StartupService.IsEnabled();
            this.activationTimer = new Timer();
            // This interval bounds how long a second launch waits before the widget appears.
            this.activationTimer.Interval = 250;
            this.activationTimer.Tick += new EventHandler(this.ActivationTimerTick);
            this.activationTimer.Start();
            this.form.Show();
        }

        private void ActivationTimerTick(object sender, EventArgs e)
        {
            // WaitOne(0) returns at once. On this auto-reset event, a true result also clears it,
            // so several Sets between ticks produce one show.
            if (this.activationEvent == null || !this.activationEvent.WaitOne(0))
            {
                return;
            }

            this.form.ShowWidget();
        }

        private void MenuOpening(object sender, CancelEventArgs e)
        {
            // State is re-read just before display, so the labels match even if visibility,
            // TopMost or the startup setting changed since the last update.
            this.showItem.Text = this.form.Visible ? "Hide widget" : "Show widget";
            this.topMostItem.Checked = this.form.TopMost;
            this.startupItem.Checked = StartupService.IsEnabled();
        }

        private void TrayIconMouseUp(object sender, MouseEventArgs e)
        {
            // Only the left button toggles; a right click is left to NotifyIcon, which opens the
            // ContextMenuStrip itself.
            if (e.Button == MouseButtons.Left)
            {
                this.ToggleWidget(sender, EventArgs.Empty);
            }
        }

        private void ToggleWidget(object sender, EventArgs e)
        {
            if (this.form.Visible)
            {
                this.form.Hide();
            }
            else
            {
                this.form.ShowWidget();
            }
        }

        private void ToggleTopMost(object sender, EventArgs e)
        {
            // The checkmark is read back from the form instead of reusing the negation. The
            // setting is saved immediately, so it survives a crash.
            this.form.TopMost = !this.form.TopMost;
            this.topMostItem.Checked = this.form.TopMost;
            this.form.SaveUserSettings();
        }

        private void ToggleStartup(object sender, EventArgs e)
        {
            // The new value comes from the stored state, not from the checkmark, so a stale
            // checkmark cannot invert the intended toggle.
            bool enabled = !StartupService.IsEnabled();
            StartupService.SetEnabled(enabled);
            this.startupItem.Checked = enabled;
        }

        private void ResetPosition(object sender, EventArgs e)
        {
            this.form.ResetPosition();
        }

        private void FormVisibilityChanged(object sender, EventArgs e)
        {
            // This keeps the label in sync when the form is shown or hidden by other paths, such
            // as the activation timer calling ShowWidget.
            this.showItem.Text = this.form.Visible ? "Hide widget" : "Show widget";
        }

        private void Exit(object sender, EventArgs e)
        {
            // Order matters here. Stopping the timer first keeps a late tick from touching a
            // disposed form. Settings are saved while the form still exists. Hiding the icon
            // before disposing it removes it from the tray at once.
            this.activationTimer.Stop();
            this.form.SaveUserSettings();
            this.trayIcon.Visible = false;
            this.trayIcon.Dispose();
            this.form.Dispose();
            this.ExitThread();
        }
    }
}
