using System.Drawing;
using System.Windows.Forms;

namespace EVMEMEX.ModulyModbus.Konfigurator
{
    /// <summary>A small window at the bottom right of the screen that hides itself after a while.</summary>
    public class TaskbarNotifier : Form
    {
        private Label content = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private Timer timer = new Timer();

        public TaskbarNotifier()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(300, 80);
            Controls.Add(content);
            timer.Tick += (sender, args) => { timer.Stop(); Hide(); };
            // The firmware checker calls Invoke before the window was ever shown.
            CreateHandle();
        }

        public void Show(string title, string content, int timeToShow, int timeToStay, int timeToHide)
        {
            Text = title;
            this.content.Text = content;
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(screen.Right - Width, screen.Bottom - Height);
            Show();
            timer.Stop();
            timer.Interval = timeToShow + timeToStay + timeToHide;
            timer.Start();
        }
    }
}
