/*
 * Extends Grid with a non-dominant band beneath the dominant rows, and with a drag that draws a
 * two-handed connection between the two. The constructor sizes the grid and derives the band's Y
 * bounds from BottomDomLineY and Diagram.HeightDivision, and BottomY is overridden to the band's
 * bottom. While the toolbar's tool is TwoHanded, a left press near a line starts a TwoHandedLine
 * and mouse moves reshape and repaint it. On release the connection is kept only if it joins two
 * different lines with exactly one end in the non-dominant band.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ExperiScope
{
    public class TwoHandedGrid : Grid
    {
        /// <summary>
        /// Connection being dragged; null when no drag is active or when the press was not near any
        /// line.
        /// </summary>
        private TwoHandedLine twoHandConnection;
        /// <summary>
        /// True when the last press did not start a two-handed drag; OnMouseMove then leaves
        /// twoHandConnection untouched.
        /// </summary>
        private bool lineSelected;

        private int numNonDomTaskIntensities;
        private int numNonDomCommandIntensities;
        private float bottomNonDominantIntensityY;
        private float topNonDomY;
        private bool containsNonDomTask;
        private bool containsNonDomCommand;
        private float nonDomHeight;
        private float nonDomTaskHeight;
        private float nonDomCommandHeight;

        public float NonDomCommandHeight
        {
            get { return nonDomCommandHeight; }
        }

        public float NonDomTaskHeight
        {
            get { return nonDomTaskHeight; }
        }

        public float NonDomHeight
        {
            get { return nonDomHeight; }
        }

        public bool ContainsNonDomCommand 
        {
            get { return containsNonDomCommand; }
        }


        public bool ContainsNonDomTask
        {
            get { return containsNonDomTask; }
        }


        public float TopNonDomY
        {
            get { return topNonDomY; }
        }

        public int NumNonDomTaskLines
        {
            get { return numNonDomTaskIntensities; }
        }

        public int NumNonDomCommandLines
        {
            get { return numNonDomCommandIntensities; }
        }

        public float BottomNonDomY
        {
            get { return bottomNonDominantIntensityY; }
        }


        public override float BottomY
        {
            get { return bottomNonDominantIntensityY; }
        }

        public TwoHandedGrid(int nonDomTaskIntensities, int nonDomCommandIntensities, int numDomTaskIntensities, int numDomCommandIntensities, int width)
            : base(numDomTaskIntensities, numDomCommandIntensities, width)
        {
            containsNonDomTask = nonDomTaskIntensities > 0;
            numNonDomTaskIntensities = nonDomTaskIntensities;
            containsNonDomCommand = nonDomCommandIntensities > 0;
            numNonDomCommandIntensities = nonDomCommandIntensities;
            // One HeightDivision for every row of both hands plus one extra division, plus 11
            // pixels; for example, row counts of 2, 1, 2 and 1 give 7 divisions plus 11.
            this.Height = (numDomTaskIntensities + nonDomCommandIntensities + numDomCommandIntensities + nonDomTaskIntensities + 1) * Diagram.HeightDivision + 11;            
            defaultHeight = this.Height;
            // The band starts one HeightDivision below BottomDomLineY (B) and ends after its task
            // and command rows. With one task row and one command row, bottom is B + 2·HD and top
            // is B + HD, so nonDomHeight is one HD.
            bottomNonDominantIntensityY = this.BottomDomLineY + (nonDomTaskIntensities + nonDomCommandIntensities) * Diagram.HeightDivision;
            topNonDomY = this.BottomDomLineY + Diagram.HeightDivision;
            this.nonDomHeight = this.bottomNonDominantIntensityY - this.topNonDomY;
            this.nonDomTaskHeight = nonDomTaskIntensities * Diagram.HeightDivision;
            this.nonDomCommandHeight = nonDomCommandIntensities * Diagram.HeightDivision;
            twoHandConnection = null;
            lineSelected = false;
        }

        /// <summary>
        /// Leaves every layout field at zero, so TopNonDomY is 0 and isNonDominant treats any point
        /// with Y of 0 or more as non-dominant.
        /// </summary>
        public TwoHandedGrid() {
            twoHandConnection = null;
            lineSelected = false;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            base.OnPaint(e);

            // Draws the preview only while the two-handed tool is active and the left button is
            // held, after the base grid has painted, so the preview appears on top.
            if ((DrawingToolBar.ToolBar.IconSelected == DrawType.TwoHanded) &&
                state.MouseState == MouseButtons.Left && twoHandConnection != null)
                twoHandConnection.drawLine(e.Graphics, 0, 0);
        }

        private TwoHandedLine twoHandedLine(float X, float Y)
        {
            // A press farther than 35 from every line starts nothing; otherwise the start point
            // comes from lines.snapToClosest at the press and the end sits at the cursor.
            if (this.lines.findClosest(X, Y, 35f) != null)
                return new TwoHandedLine(this.lines.snapToClosest(X, Y), new PointF(X, Y), DrawingToolBar.ToolBar.Color, false);
            else
                return null;
        }

        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e)
        {
            // Nothing here runs while the selection allows drawing, but the base handler still
            // receives the event.
            if (!this.Selection.AllowDraw)
            {
                state.MouseState = e.Button;

                // A drag begins only with the left button, with currentCloseLine null and with the
                // cursor not over the bottom line.
                if (DrawingToolBar.ToolBar.IconSelected == DrawType.TwoHanded &&
                    e.Button == MouseButtons.Left && currentCloseLine == null && !mouseIsOverBottomLine(e))
                {
                    state.CurrState = State.DrawingTwoHandedLine;

                    lineSelected = false;
                    twoHandConnection = this.twoHandedLine(e.X, e.Y);

                    // Invalidating the new line's area makes OnPaint show it at once.
                    if (twoHandConnection != null)
                        twoHandConnection.InvalidateLine(this);

                }
                else
                {
                    // Any other press drops a leftover connection, so OnMouseUp and OnPaint ignore
                    // it.
                    twoHandConnection = null;
                    lineSelected = true;
                }

            }
            base.OnMouseDown(e);
        }


        protected override void OnMouseMove(System.Windows.Forms.MouseEventArgs e)
        {
            if (!lineSelected && (state.CurrState == State.DrawingTwoHandedLine))
            {
                if (twoHandConnection != null)
                {
                    // Invalidating before the endpoints move repaints the old area and erases the
                    // previous preview; the new position is invalidated by the next move.
                    twoHandConnection.InvalidateLine(this);
                    // Both endpoints are computed from the same snapX(e.X); the start keeps its
                    // own Y while the end follows the cursor's Y.
                    twoHandConnection.StartPoint = this.lines.snapToClosest(this.snapX(e.X), twoHandConnection.StartPoint.Y);
                    twoHandConnection.EndPoint = this.lines.snapToClosest(this.snapX(e.X), e.Y);

                }
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e)
        {

            // During a two-handed drag, the base release handling is skipped entirely.
            if (DrawingToolBar.ToolBar.IconSelected == DrawType.TwoHanded && twoHandConnection != null)
            {
                // A tolerance of 5, far tighter than the 35 used when starting, requires each
                // endpoint to lie on a line.
                Line startLine = this.lines.findClosest(twoHandConnection.StartPoint.X, twoHandConnection.StartPoint.Y, 5f);
                Line endLine = this.lines.findClosest(twoHandConnection.EndPoint.X, twoHandConnection.EndPoint.Y, 5f);

                // The drag ends here whether or not the connection is kept.
                state.CurrState = State.Idle;
                state.MouseState = MouseButtons.None;

                // Accepted only for two distinct lines with exactly one endpoint in the
                // non-dominant band; for example, a start above TopNonDomY with an end at or below
                // it passes, while both endpoints below it fails.
                if (startLine != null && endLine != null && !startLine.lineEquals(endLine) &&
                    ((isNonDominant(twoHandConnection.StartPoint) && !isNonDominant(twoHandConnection.EndPoint)) ||
                     ((isNonDominant(twoHandConnection.EndPoint) && !isNonDominant(twoHandConnection.StartPoint)))))
                {
                    // Links both ways: the connection records its end lines, and each line lists
                    // the connection among its connected objects.
                    twoHandConnection.StartConnect = startLine;
                    twoHandConnection.EndConnect = endLine;

                    this.addLine(twoHandConnection);

                    startLine.addConnectedObject(twoHandConnection);
                    endLine.addConnectedObject(twoHandConnection);

                    state.MouseState = MouseButtons.None;
                }
                else
                    twoHandConnection.InvalidateLine(this);

                // Cleared in both outcomes; a rejected preview has just been invalidated, so its
                // area repaints without it.
                twoHandConnection = null;
            }
            else
                base.OnMouseUp(e);

        }


        public bool isNonDominant(PointF point)
        {
            // Screen Y grows downward, so points at or below the band's top count as non-dominant.
            return point.Y >= this.TopNonDomY;
        }


        public bool isNonDominant(Line line)
        {
            // Only the start point decides, so a line is classed by where it begins.
            return line.StartPoint.Y >= this.TopNonDomY;
        }

    }
}
