/*
 * A progress bar that paints itself with the visual-style renderer: first the background, then a
 * fill proportional to Value over Maximum, then CustomText centred on top. When visual styles are
 * not supported, painting is left to the base control and the text is not drawn.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Downloader
{
    public class CustomProgressBar : ProgressBar
    {
        #region Properties

        /// <summary>
        /// Setting this does not repaint the bar by itself. The new text appears only on the next
        /// paint.
        /// </summary>
        public string CustomText
        {
            get;
            set;
        }
        #endregion

        #region Initialization
        public CustomProgressBar()
        {
            // Modify the ControlStyles flags
            //http://msdn.microsoft.com/en-us/library/system.windows.forms.controlstyles.aspx
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
              ControlStyles.OptimizedDoubleBuffer, true);
        }
        #endregion
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x02000000;  // Turn on WS_EX_COMPOSITED
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rec = ClientRectangle;
            Graphics g = e.Graphics;

            if (!VisualStyleRenderer.IsSupported)
            {
                base.OnPaint(e);
                return;
            }

            // Draw the background
            ProgressBarRenderer.DrawHorizontalBar(g, rec);

            // Shrink the rectangle by 1 pixel around.
            rec.Inflate(-1, -1);

            // Calculate the width of the fill area.
            if (Value >= 0)
            {
                // The fill covers the fraction Value / Maximum of the inner width. For example,
                // Value 25, Maximum 100 and an inner width of 198 give 49.5, which Math.Round
                // turns into 50.
                rec = new Rectangle(rec.X, rec.Y, (int)Math.Round((float)Value / Maximum * rec.Width), rec.Height);

                ProgressBarRenderer.DrawHorizontalChunks(g, rec);
            }

            // Text
            var text = CustomText;
            if (!string.IsNullOrEmpty(text))
            {
                // A new font is created and disposed on every paint that has text to draw.
                using(var font = new Font(FontFamily.GenericSansSerif, 10f))
                {
                    var len = g.MeasureString(text, font);
                    // The text is centred on the control's full Width and Height, not on the
                    // shrunken rectangle. With Width 200 and text 60 pixels wide, x = 100 - 30 =
                    // 70.
                    var location = new Point(System.Convert.ToInt32((Width / 2) - len.Width / 2), System.Convert.ToInt32((Height / 2) - len.Height / 2));
                    g.DrawString(text, font, Brushes.Black, location);
                }
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
