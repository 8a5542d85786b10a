/*
 * Shows a borderless, centered, topmost splash form that fades in, displays a changeable status
 * line and fades out before closing. A 16 ms timer, started once the form is shown, changes the
 * opacity and repaints the progress strip on each tick. A stopwatch started in the constructor
 * drives a sine-based sliding bar drawn in OnPaint. Callers update the status through SetStage and
 * end the splash either with CloseSmoothly, which lets later ticks fade it out, or with
 * CloseImmediately.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace ElreVik {
    internal sealed class SplashWindow : Form {
        private readonly Timer animation;
        private readonly Stopwatch clock;
        /// <summary>
        /// Status text painted under the logo; it is only replaced by non-blank values.
        /// </summary>
        private string stage;
        /// <summary>
        /// Set by CloseSmoothly; each timer tick reads it to switch from fading in to fading out.
        /// </summary>
        private bool closing;

        public SplashWindow() {
            animation = new Timer();
            clock = Stopwatch.StartNew();
            stage = "Starting workspace";

            Text = "DalteVio Nest";
            ClientSize = new Size(600, 340);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(12, 12, 12);
            DoubleBuffered = true;
            // Starts fully transparent so the timer can fade it in.
            Opacity = 0;

            // A missing or unreadable icon file is ignored and the default icon stays.
            try { Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "assets", "daltevio-nest-icon-v2.ico")); } catch {}

            animation.Interval = 16;
            animation.Tick += Animate;
            // Starting on Shown keeps the fade from running before the window is on screen.
            Shown += delegate { animation.Start(); };
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams p = base.CreateParams;
                // Adds one extra class style bit on top of the base class styles.
                p.ClassStyle |= 0x00020000;
                return p;
            }
        }

        public void SetStage(string value) {
            if (!String.IsNullOrWhiteSpace(value)) {
                stage = value;
            }
            // Repaints even when a blank value is rejected.
            Invalidate();
        }

        public void CloseSmoothly() {
            SetStage("Ready");
            // Does not close yet; the following timer ticks fade the form out and then close it.
            closing = true;
        }

        public void CloseImmediately() {
            animation.Stop();
            Close();
        }

        private void Animate(object sender, EventArgs e) {
            if (closing) {
                // At 0.13 per tick, a fully opaque window reaches zero in eight ticks, about 128
                // ms at the 16 ms interval.
                Opacity = Math.Max(0, Opacity - 0.13);
                if (Opacity <= 0.01) {
                    // Stopping the timer here means no further tick runs against the closed form.
                    CloseImmediately();
                }
            } else if (Opacity < 1) {
                // From zero, ten ticks of 0.11 reach full opacity, with Math.Min capping the tenth
                // step at 1.
                Opacity = Math.Min(1, Opacity + 0.11);
            }
            // Only the band around the progress rail at y 278 is repainted per tick, with a 2 px
            // margin on each side.
            Invalidate(new Rectangle(48, 276, 504, 24));
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush white = new SolidBrush(Color.White))
            using (SolidBrush muted = new SolidBrush(Color.FromArgb(168, 172, 179)))
            using (SolidBrush line = new SolidBrush(Color.FromArgb(25, 25, 25)))
            using (SolidBrush track = new SolidBrush(Color.FromArgb(45, 45, 45)))
            using (Font headingFont = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (Font appFont = new Font("Segoe UI", 30f, FontStyle.Bold))
            using (Font smallFont = new Font("Segoe UI", 10f, FontStyle.Regular))
            using (Font tinyFont = new Font("Segoe UI", 8f, FontStyle.Regular)) {
                graphics.FillRectangle(line, 0, 0, 18, Height);

                // Four white bars, each 25 px thick, form the logo as top, right, bottom and left
                // pieces offset so that no two share a corner.
                graphics.FillRectangle(white, 52, 51, 106, 25);
                graphics.FillRectangle(white, 173, 51, 25, 90);
                graphics.FillRectangle(white, 92, 156, 106, 25);
                graphics.FillRectangle(white, 52, 91, 25, 90);

                graphics.DrawString("DALTEVIO", headingFont, muted, 236f, 57f);
                graphics.DrawString("NEST", appFont, white, 232f, 83f);
                graphics.DrawString(stage, smallFont, muted, 50f, 236f);

                // Only the first three parts of the assembly version are shown.
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                SizeF versionSize = graphics.MeasureString("Version " + version, tinyFont);
                // Right-aligned so the text ends 50 px from the form's right edge.
                graphics.DrawString("Version " + version, tinyFont, muted, Width - 50 - versionSize.Width, 239f);

                RectangleF rail = new RectangleF(50f, 278f, 500f, 4f);
                graphics.FillRectangle(track, rail);
                // The phase swings between 0 and 1, repeating about every 2.24 s (2π / 2.8).
                double phase = (Math.Sin(clock.Elapsed.TotalSeconds * 2.8) + 1) / 2;
                float knob = 112f;
                // The knob's left edge ranges from 50 to 438, so the 112 px knob stays inside the
                // 500 px rail; for example, phase 0.5 gives 50 + 194 = 244.
                float x = rail.Left + ((float)phase * (rail.Width - knob));
                graphics.FillRectangle(white, x, rail.Top, knob, rail.Height);
                graphics.DrawString("Preparing your production workspace", tinyFont, muted, 50f, 297f);
            }
        }
    }
}
