/*
 * Drives the app through its real menu. Each test builds a TinyToggleContext, reads its private
 * form by reflection and clicks items on the widget's context menu. It then checks the form, the
 * stored user settings or the per-user Run registry value. Settings are the real stored ones, so
 * the constructor snapshots the location and topmost flag and Dispose writes them back after every
 * test. Each test clicks Exit at the end, which ExitDisposesTheWidget shows disposes the form.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TinyToggle.Tests
{
    /// <summary>
    /// Each test builds TinyToggleContext as Program.Main does and works its menu through the
    /// widget's ContextMenuStrip. One class, so the tests never run at the same time.
    /// </summary>
    public class TinyToggleTests : IDisposable
    {
        /// <summary>
        /// A separate settings instance, used only to snapshot and restore the stored values around
        /// each test.
        /// </summary>
        private readonly TinyToggleSettings saved = new TinyToggleSettings();
        private readonly Point? savedLocation;
        private readonly bool savedTopMost;

        public TinyToggleTests()
        {
            this.savedLocation = this.saved.Location;
            this.savedTopMost = this.saved.TopMost;
        }

        public void Dispose()
        {
            this.saved.Location = this.savedLocation;
            this.saved.TopMost = this.savedTopMost;
            this.saved.Save();
        }

        private static TinyToggleForm FormOf(TinyToggleContext context)
        {
            // This reads the private field named form, so renaming that field breaks every test
            // here.
            return (TinyToggleForm)typeof(TinyToggleContext).GetField("form", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(context);
        }

        private static ToolStripMenuItem Item(TinyToggleForm form, string text)
        {
            // First throws when no item has exactly this text, so a change to the menu wording
            // fails the test at this point.
            return form.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().First(item => item.Text == text);
        }

        [Fact]
        public void FirstItemHidesAndShowsTheWidget()
        {
            TinyToggleForm form = FormOf(new TinyToggleContext(null));
            // The show/hide toggle is expected at index 0, and its text changes with visibility.
            ToolStripItem first = form.ContextMenuStrip.Items[0];

            first.PerformClick();
            Assert.False(form.Visible);
            Assert.Equal("Show widget", first.Text);
            first.PerformClick();
            Assert.True(form.Visible);
            Assert.Equal("Hide widget", first.Text);
            Item(form, "Exit").PerformClick();
        }

        [Fact]
        public void AlwaysOnTopIsCheckedAndKept()
        {
            TinyToggleForm form = FormOf(new TinyToggleContext(null));
            ToolStripMenuItem topMost = Item(form, "Always on top");
            bool before = form.TopMost;

            topMost.PerformClick();
            Assert.Equal(!before, form.TopMost);
            Assert.Equal(!before, topMost.Checked);
            // A new form reads TopMost from the settings in its constructor, so this checks that
            // the click saved the flag and did not just change the open form.
            using (TinyToggleForm next = new TinyToggleForm())
            {
                Assert.Equal(!before, next.TopMost);
            }

            Item(form, "Exit").PerformClick();
        }

        [Fact]
        public void PositionIsKeptByExitAndReset()
        {
            TinyToggleForm form = FormOf(new TinyToggleContext(null));
            form.Location = new Point(37, 53);
            Item(form, "Exit").PerformClick();

            // The second context's form must start at the point that the first one's Exit stored.
            form = FormOf(new TinyToggleContext(null));
            Assert.Equal(new Point(37, 53), form.Location);
            Item(form, "Reset position").PerformClick();
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Here 12 mirrors the form's ScreenMargin, so the two must change together.
            Assert.Equal(new Point(area.Right - form.Width - 12, area.Bottom - form.Height - 12), form.Location);
            Item(form, "Exit").PerformClick();
        }

        [Fact]
        public void LeftDragMovesTheWidget()
        {
            TinyToggleForm form = FormOf(new TinyToggleContext(null));
            Point start = form.Location;
            MethodInfo mouseDown = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo mouseMove = typeof(Control).GetMethod("OnMouseMove", BindingFlags.NonPublic | BindingFlags.Instance);

            // The handlers are protected, so they are invoked by reflection. Grabbing at (10,10)
            // and moving to (30,5) should shift the form by (+20, -5).
            mouseDown.Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0) });
            mouseMove.Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 0, 30, 5, 0) });
            Assert.Equal(new Point(start.X + 20, start.Y - 5), form.Location);
            Item(form, "Exit").PerformClick();
        }

        [Fact]
        public void ActivationEventShowsTheHiddenWidget()
        {
            using (EventWaitHandle activation = new EventWaitHandle(false, EventResetMode.AutoReset))
            {
                TinyToggleForm form = FormOf(new TinyToggleContext(activation));
                form.Hide();
                activation.Set();
                // This polls at most 40 times at 50 ms each, about two seconds, pumping messages
                // so that whatever the signal triggers can run before the visibility check.
                for (int i = 0; i < 40 && !form.Visible; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }

                Assert.True(form.Visible);
                Item(form, "Exit").PerformClick();
            }
        }

        [Fact]
        public void ExitDisposesTheWidget()
        {
            TinyToggleForm form = FormOf(new TinyToggleContext(null));

            Item(form, "Exit").PerformClick();
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void StartWithWindowsFlipsTheRunValue()
        {
            bool before = StartupService.IsEnabled();
            TinyToggleForm form = FormOf(new TinyToggleContext(null));
            ToolStripMenuItem startup = Item(form, "Start with Windows");
            try
            {
                startup.PerformClick();
                Assert.Equal(!before, StartupService.IsEnabled());
                Assert.Equal(!before, startup.Checked);
                startup.PerformClick();
                Assert.Equal(before, StartupService.IsEnabled());
                Assert.Equal(before, startup.Checked);
            }
            finally
            {
                // The Run value is real per-user registry state, so it is restored even when an
                // assertion above fails.
                StartupService.SetEnabled(before);
                Item(form, "Exit").PerformClick();
            }
        }
    }
}
