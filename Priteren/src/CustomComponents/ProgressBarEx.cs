using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CustomComponents
{
    /// <summary>
    /// Progress bar painted with a gradient from Color1 to Color2; with PrintValue the percentage is
    /// drawn over it. Value is kept inside Minimum..Maximum.
    /// </summary>
    public class ProgressBarEx : Control
    {
        private int m_minimum = 0;
        private int m_maximum = 100;
        private int m_value = 0;
        private Color m_color1 = Color.Navy;
        private Color m_color2 = Color.White;
        private bool m_printValue = false;

        public ProgressBarEx()
        {
            // Double-buffered user painting without a background erase avoids flicker.
            // ResizeRedraw repaints the whole bar whenever the size changes.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        }

        public int Minimum
        {
            get { return m_minimum; }
            // A Minimum above Maximum pulls Maximum up with it, so Minimum <= Maximum always
            // holds. Reassigning Value re-clamps the current value into the new range.
            set { m_minimum = value; if (m_maximum < value) m_maximum = value; Value = m_value; }
        }

        public int Maximum
        {
            get { return m_maximum; }
            // A Maximum below Minimum pulls Minimum down, and Value is re-clamped.
            set { m_maximum = value; if (m_minimum > value) m_minimum = value; Value = m_value; }
        }

        public int Value
        {
            get { return m_value; }
            set { m_value = Math.Max(m_minimum, Math.Min(m_maximum, value)); Invalidate(); }
        }

        public Color Color1 { get { return m_color1; } set { m_color1 = value; Invalidate(); } }

        public Color Color2 { get { return m_color2; } set { m_color2 = value; Invalidate(); } }

        public bool PrintValue { get { return m_printValue; } set { m_printValue = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle bounds = ClientRectangle;
            e.Graphics.Clear(BackColor);
            int range = m_maximum - m_minimum;
            // The long product keeps (value - minimum) * 100 from overflowing int. A zero range
            // shows 0%. With Minimum 50, Maximum 150 and Value 75 this gives 25.
            int percent = (range == 0) ? 0 : (int)((m_value - m_minimum) * 100L / range);
            // A bar 200 pixels wide at 25% fills 50 pixels.
            int width = bounds.Width * percent / 100;
            // The brush is built from the full bounds, which must not be empty. Nothing is filled
            // for a zero-sized control or at 0%.
            if (width > 0 && bounds.Height > 0)
            {
                using (LinearGradientBrush brush = new LinearGradientBrush(bounds, m_color1, m_color2, LinearGradientMode.Vertical))
                {
                    e.Graphics.FillRectangle(brush, 0, 0, width, bounds.Height);
                }
            }
            if (m_printValue)
            {
                TextRenderer.DrawText(e.Graphics, percent.ToString() + "%", Font, bounds, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            // The border is drawn last so the fill never covers it.
            ControlPaint.DrawBorder(e.Graphics, bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
        }
    }
}
