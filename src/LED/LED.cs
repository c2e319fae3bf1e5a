/*
 * A 16×16 control that paints a filled circle, lime while Active is true and dark green otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EVMEMEX.LED
{
    /// <summary>A round lamp, lit while Active.</summary>
    public class LED : Control
    {
        private bool active;

        public LED()
        {
            Size = new Size(16, 16);
        }

        public bool Active
        {
            get { return active; }
            // Invalidate queues a repaint so the new state shows.
            set { active = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The one-pixel offset and Width - 3 keep the circle's edge inside the control.
            e.Graphics.FillEllipse(active ? Brushes.Lime : Brushes.DarkGreen, 1, 1, Width - 3, Height - 3);
        }
    }
}
