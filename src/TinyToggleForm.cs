/*
 * Shows a small borderless widget that stays out of the taskbar, paints its title centred and
 * moves with a left-button drag. It remembers its position and always-on-top flag in user-scoped
 * settings. The constructor reads both, and without a saved position it places itself at the
 * bottom-right corner of the primary screen. The values are written back only when
 * SaveUserSettings runs. The owner supplies the context menu and can subscribe to visibility
 * changes.
 */
using System;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace TinyToggle
{
    internal sealed class TinyToggleForm : Form
    {
        private const int ScreenMargin = 12;
        private readonly TinyToggleSettings settings = new TinyToggleSettings();
        private Point dragStart;

        public TinyToggleForm()
        {
            this.Text = "TinyToggle";
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new Size(120, 40);
            this.BackColor = SystemColors.Info;
            this.ForeColor = SystemColors.InfoText;
            this.TopMost = this.settings.TopMost;
            // Location has no default value, so it stays null until a position has been saved
            // once.
            Point? location = this.settings.Location;
            if (location.HasValue)
            {
                this.Location = location.Value;
            }
            else
            {
                this.ResetPosition();
            }
        }

        /// <summary>
        /// Handlers go straight onto VisibleChanged, so they fire on both Show and Hide and receive
        /// the form as sender.
        /// </summary>
        public event EventHandler VisibilityChanged
        {
            add { this.VisibleChanged += value; }
            remove { this.VisibleChanged -= value; }
        }

        public void SetAppMenu(ContextMenuStrip menu)
        {
            this.ContextMenuStrip = menu;
        }

        /// <summary>
        /// Also called when the widget is already visible, by the tray and by a second launch, so
        /// it is brought to the front each time.
        /// </summary>
        public void ShowWidget()
        {
            this.Show();
            this.Activate();
        }

        public void ResetPosition()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // For a 1920x1040 working area at the origin and the 120x40 widget, this gives
            // (1920-120-12, 1040-40-12) = (1788, 988).
            this.Location = new Point(area.Right - this.Width - ScreenMargin, area.Bottom - this.Height - ScreenMargin);
        }

        public void SaveUserSettings()
        {
            this.settings.Location = this.Location;
            this.settings.TopMost = this.TopMost;
            this.settings.Save();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, this.Text, this.Font, this.ClientRectangle, this.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// The widget has no border to drag, so a left-button drag anywhere on it moves it.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                // The grab point is in client coordinates, and OnMouseMove keeps that point under
                // the cursor.
                this.dragStart = e.Location;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button == MouseButtons.Left)
            {
                // The form shifts by the cursor's offset from the grab point. Grabbed at (10,10)
                // with the cursor now at (30,5), the form moves 20 right and 5 up.
                this.Location = new Point(this.Left + e.X - this.dragStart.X, this.Top + e.Y - this.dragStart.Y);
            }
        }
    }

    internal sealed class TinyToggleSettings : ApplicationSettingsBase
    {
        [UserScopedSetting]
        public Point? Location
        {
            // The setting is nullable so that a position never saved reads as null instead of
            // (0,0).
            get { return (Point?)this["Location"]; }
            set { this["Location"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TopMost
        {
            get { return (bool)this["TopMost"]; }
            set { this["TopMost"] = value; }
        }
    }
}
