/*
 * Draws the vertical scale to the left of a grid. It paints numbered rows and tick marks for the
 * dominant command and task sections and, on a TwoHandedGrid, for the non-dominant task and
 * command sections. It also adds rotated section labels and a dashed divider between the hands.
 * All drawing goes through PaintTo with x and y offsets, so the same code paints the on-screen
 * panel at offset 0 or any other Graphics. Positions come from the grid's row metrics, one row
 * every Diagram.HeightDivision.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ExperiScope {
    public class ScalePanel : Panel {
        private Grid grid;
        private SolidBrush brush;
        private Pen thickPen;
        private Pen thinPen;
        private Pen dashPen;

        /* constructor */
        public ScalePanel(Grid gridIn) {
            SetStyle(ControlStyles.UserPaint
                    | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer, true);
            grid = gridIn;
            // The height follows the grid's snapped height less two divisions, plus 30, and the
            // panel starts at the grid's top edge.
            Height = (int)grid.snapY(grid.Height - 2 * Diagram.HeightDivision) + 30;
            Width = 70;
            Location = new Point(0, grid.Top);
            BackColor = System.Drawing.Color.Transparent;
            Font = new System.Drawing.Font(FontFamily.GenericSerif, 10);
            brush = new SolidBrush(Color.Black);
            thickPen = new Pen(Color.LightBlue, 2);
            thinPen = new Pen(Color.LightBlue, 1);
            dashPen = new Pen(Color.Black, 1);
            dashPen.DashStyle = DashStyle.Dash;
        }

        /// <summary>
        /// Releases the font, brush and pens created in the constructor.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                Font.Dispose();
                brush.Dispose();
                thickPen.Dispose();
                thinPen.Dispose();
                dashPen.Dispose();
            }
            base.Dispose(disposing);
        }

        /* paints everything */
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            PaintTo(e.Graphics, 0, 0);
        }

        private void paintDomAndNonDom(Graphics graphics, int offsetX, int offsetY) {
            // The Dominant label is centered over the whole dominant height, and is drawn only
            // when that section has rows and ends above the grid's height.
            if ((grid.ContainsDomTask || grid.ContainsDomCommand) && grid.FirstDomLineY + grid.DominantHeight < grid.Height) {
                paintString(graphics, "Dominant", offsetX + 15,
                    grid.FirstDomLineY + offsetY,
                    grid.DominantHeight);
            }
            // The non-dominant bound check reduces to BottomY < Height, since NonDomHeight is
            // subtracted and then added back.
            if (grid is TwoHandedGrid && (((TwoHandedGrid)grid).ContainsNonDomCommand ||
                ((TwoHandedGrid)grid).ContainsNonDomTask) && grid.BottomY - ((TwoHandedGrid)grid).NonDomHeight +
                ((TwoHandedGrid)grid).NonDomHeight < grid.Height)
                paintString(graphics, "Non-Dom", offsetX + 15,
                    offsetY + grid.BottomY - ((TwoHandedGrid)grid).NonDomHeight,
                    ((TwoHandedGrid)grid).NonDomHeight);
        }
        private void paintString(Graphics graphics, String str, float offsetX, 
            float offsetY, float maxWidth) {
            // size comes from an unrotated measurement, so size.Width is the text's length along
            // the vertical column. Subtracting half of it centers the text in maxWidth: with
            // maxWidth 100 and a length of 40, the text starts 30 below offsetY.
            StringFormat drawFormat = new StringFormat(StringFormatFlags.DirectionVertical);
            SizeF size = graphics.MeasureString(str, Font, (int)Math.Round(maxWidth));
            graphics.DrawString(str, Font, brush,
                new RectangleF(offsetX, offsetY + maxWidth / 2 - size.Width / 2,
                    15, maxWidth), drawFormat);
            drawFormat.Dispose();
        }
        /// <summary>
        /// Draws 20-pixel lines: one at topY, one every HeightDivision while below bottomY, and a
        /// closing line at the first step at or past bottomY. With topY 0, bottomY 60 and a
        /// division of 20, lines fall at 0, 20, 40 and 60. A bold end marks an outer edge of a
        /// section.
        /// </summary>
        private void paintTicks(Graphics graphics, int xVal, float topY, float bottomY, bool boldTop, bool boldBottom) {
            float y = topY + Diagram.HeightDivision;
            Pen top = thinPen, bottom = thinPen, middle = thinPen;
            float end = xVal + 20;
            if (boldTop)
                top = thickPen;
            if (boldBottom)
                bottom = thickPen;
            graphics.DrawLine(top, xVal, topY, end, topY);
            while (y < bottomY) {
                graphics.DrawLine(middle, xVal, y, end, y);
                y += Diagram.HeightDivision;
            }
            graphics.DrawLine(bottom, xVal, y, end, y);

        }
        /// <summary>
        /// Writes one label per division from topY down to bottomY inclusive, stopping at the
        /// panel's height. Each label is right-aligned to x 60 and centered on its line. Value 4 is
        /// printed as +inf, so counting down from 4 gives +inf, 3, 2, 1, 0.
        /// </summary>
        public void paintNumbers(Graphics graphics, int xVal, int startVal, float topY, float bottomY, bool largeToSmall) {
            float y = topY;
            String text = null;
            int value = startVal;
            while (y <= bottomY && y < Height) {
                if (value == 4)
                    text = "+inf";
                else
                    text = value + "";
                SizeF size = graphics.MeasureString(text, Font);
                graphics.DrawString(text, Font, brush, new PointF(60 - size.Width + xVal, y - size.Height / 2));
                y += Diagram.HeightDivision;
                if (largeToSmall)
                    value--;
                else
                    value++;
            }
        }

        public void paintDomCommand(Graphics graphics, int offsetX, int offsetY) {
            if (grid.ContainsDomCommand) {
                float top = grid.FirstDomLineY + offsetY;
                float bottom = (grid.NumDomCommandLines + 1) * Diagram.HeightDivision + offsetY;
                // Labels run down from NumDomCommandLines - 1, so the top line carries the largest
                // value.
                int smallest = grid.NumDomCommandLines - 1;
                paintNumbers(graphics, offsetX, smallest, top, bottom, true);
                // Only the outer edges are bold: the bottom edge is thin when a task section
                // follows, matching the thin top edge paintDomTask draws in that case.
                paintTicks(graphics, offsetX + 60, top, bottom, true, !grid.ContainsDomTask);
                paintString(graphics, "Command", offsetX + 30,
                    grid.FirstDomLineY - Diagram.HeightDivision / 2 + offsetY,
                    grid.DomCommandHeight);
            }
        }
        public void paintDomTask(Graphics graphics, int offsetX, int offsetY) {
            if (grid.ContainsDomTask) {
                // The task section starts right under the command section and ends at the bottom
                // of the dominant block.
                float top = grid.FirstDomLineY + grid.DomCommandHeight + offsetY;
                float bottom = grid.FirstDomLineY + grid.DominantHeight + offsetY;
                int smallest = grid.NumDomTaskLines - 1;
                paintNumbers(graphics, offsetX, smallest, top, bottom, true);
                paintTicks(graphics, offsetX + 60, top, bottom, !grid.ContainsDomCommand, true);

                paintString(graphics, "Task", offsetX + 30, top - Diagram.HeightDivision / 2,
                    grid.DomTaskHeight);
            }
        }
        /// <summary>
        /// When the pointer enters the scale, any icon being dragged is removed from the grid and
        /// the drag state is cleared.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            grid.Controls.Remove(grid.GridState.CurrentlyDraggedIcon);
            grid.GridState.CurrentlyDraggedIcon = null;
        }

        public void paintNonDomTask(Graphics graphics, int offsetX, int offsetY) {

            // Assumes grid is a TwoHandedGrid; PaintTo calls this method and paintNonDomCommand
            // only for that type. Non-dominant labels count up from 0, mirroring the dominant
            // half.
            TwoHandedGrid twoHandedGrid = (TwoHandedGrid)grid;
            if (twoHandedGrid.ContainsNonDomTask) {
                float top = twoHandedGrid.TopNonDomY + offsetY;
                float bottom = top +
                    twoHandedGrid.NonDomTaskHeight - Diagram.HeightDivision;
                int smallest = 0;
                paintNumbers(graphics, offsetX, smallest, top, bottom, false);
                // Ticks are skipped when the section's last line would fall below the grid.
                if (bottom < grid.Height)
                    paintTicks(graphics, offsetX + 60, top, bottom, true, !twoHandedGrid.ContainsNonDomCommand);
                paintString(graphics, "Task", offsetX + 30,
                    top - Diagram.HeightDivision / 2,
                    twoHandedGrid.NonDomTaskHeight);
            }
        }
        public void paintNonDomCommand(Graphics graphics, int offsetX, int offsetY) {
            TwoHandedGrid twoHandedGrid = (TwoHandedGrid)grid;
            if (twoHandedGrid.ContainsNonDomCommand) {
                float top = twoHandedGrid.TopNonDomY +
                    twoHandedGrid.NonDomTaskHeight + offsetY;
                int smallest = 0;
                paintNumbers(graphics, offsetX, smallest, top, twoHandedGrid.BottomY + offsetY, false);
                paintTicks(graphics, offsetX + 60, top, twoHandedGrid.BottomY + offsetY, !twoHandedGrid.ContainsNonDomTask, true);
                paintString(graphics, "Command", offsetX + 30,
                    top - Diagram.HeightDivision / 2,
                    twoHandedGrid.NonDomCommandHeight);
            }

        }
        public void PaintTo(Graphics graphics, int offsetX, int offsetY) {
            paintDomCommand(graphics, offsetX, offsetY);
            paintDomTask(graphics, offsetX, offsetY);
            bool two = grid is TwoHandedGrid;
            if (two) {
                // The dashed divider sits half a division below the last dominant line. It is
                // drawn only when both hands have rows and it lands inside the grid.
                if ((grid.ContainsDomCommand || grid.ContainsDomTask) &&
                    (((TwoHandedGrid)grid).ContainsNonDomTask ||
                    ((TwoHandedGrid)grid).ContainsNonDomCommand))
                    if (grid.BottomDomLineY + Diagram.HeightDivision < grid.Height)
                        graphics.DrawLine(dashPen, 20 + offsetX, grid.BottomDomLineY +
                            Diagram.HeightDivision / 2 + offsetY, 50 + offsetX, grid.BottomDomLineY +
                            Diagram.HeightDivision / 2 + offsetY);
                paintNonDomTask(graphics, offsetX, offsetY);
                paintNonDomCommand(graphics, offsetX, offsetY);
            }
            paintDomAndNonDom(graphics, offsetX, offsetY);
        }
    }
}
