using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalbeVio
{
    /// A flat button in the form's palette whose back colour fades to blue on mouse enter and back
    /// on mouse leave.
    public class AnimatedButton : Button
    {
        private const int Steps = 6;
        private static readonly Color Normal = Color.White;
        private static readonly Color Hover  = Color.FromArgb(96, 165, 250);

        private readonly Timer fadeTimer = new Timer();
        private int step;     // 0 = Normal … Steps = Hover
        private int target;

        public AnimatedButton()
        {
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderColor = Hover;
            ForeColor = Color.FromArgb(75, 85, 99);
            BackColor = Normal;
            Cursor    = Cursors.Hand;

            fadeTimer.Interval = 20;
            fadeTimer.Tick += delegate
            {
                // Moves one step toward target per 20 ms tick, so a full fade takes 6 ticks, about
                // 120 ms; a reversal mid-fade turns back from the current step.
                step += Math.Sign(target - step);
                // The timer stops once target is reached, but the final colour is still set below.
                if (step == target)
                    fadeTimer.Stop();
                BackColor = Blend(step);
            };
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            FadeTo(Steps);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            FadeTo(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                fadeTimer.Dispose();
            base.Dispose(disposing);
        }

        private void FadeTo(int to)
        {
            target = to;
            fadeTimer.Start();
        }

        private static Color Blend(int at)
        {
            // Multiplying before dividing keeps each step exact in integers; step 3 gives (176,
            // 210, 253).
            return Color.FromArgb(Normal.R + (Hover.R - Normal.R) * at / Steps,
                                  Normal.G + (Hover.G - Normal.G) * at / Steps,
                                  Normal.B + (Hover.B - Normal.B) * at / Steps);
        }
    }
}
