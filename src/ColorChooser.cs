/*
 * Shows a small square color swatch that opens a color dialog when pressed. The chosen color lives
 * in the dialog, which the Color property reads. A separate brush holds a copy used only for
 * painting, and the mouse handler is what keeps the two in step.
 */
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope {
    public class ColorChooser : Panel {

        private ColorDialog colorDialog;
        private SolidBrush brush;

        public ColorChooser() {
            this.Width = 20; this.Height = 20;
            colorDialog = new ColorDialog();
            colorDialog.Color = Color.DarkMagenta;
            colorDialog.AnyColor = true;
            colorDialog.SolidColorOnly = false;
            colorDialog.CustomColors = new int[] { Color.DarkMagenta.ToArgb() };
            this.MouseDown += new MouseEventHandler(ColorChooser_MouseDown);
            this.Paint += new PaintEventHandler(ColorChooser_Paint);
            brush = new SolidBrush(Color.DarkMagenta);
        }

        void ColorChooser_MouseDown(object sender, MouseEventArgs e) {
            // Only an OK result copies the dialog color into the brush. Refresh then repaints at
            // once, so the swatch shows the new choice.
            if (colorDialog.ShowDialog() == DialogResult.OK) {
                brush.Color = colorDialog.Color;
                this.Refresh();
            }
        }

        public Color Color {
            get { return colorDialog.Color; }
        }

        void ColorChooser_Paint(object sender, PaintEventArgs e) {
            ControlPaint.DrawBorder3D(e.Graphics, this.ClientRectangle, Border3DStyle.Sunken, Border3DSide.All);
            // The 5-pixel inset keeps the fill inside the sunken border; on the default 20x20
            // panel it fills a 10x10 square from (5,5).
            e.Graphics.FillRectangle(brush, 5, 5, this.Width - 10, this.Height - 10);
        }
    }
}
