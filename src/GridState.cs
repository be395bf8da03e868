using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace ExperiScope
{
    /// <summary>
    /// Holds per-grid interaction state: the current mode, mouse button, dragged icon and lines
    /// drawn so far.
    /// </summary>
    public class GridState
    {
        //we've got nine possible states; Idle, which means we aren't currently doing
        //anything important; drawn, which means that we are currently drawing a line;
        //the command window specific states, puckCommand, marking, mousingDown, and 
        //vertLineDrawn; the palette specific state like hyperlink; and pointing. To 
        //the ends and purposes that are needed, there will be various simulated FSMs
        //so that I can make some parts easier to deal with for the purpose of not
        // being confusing. The mouseDown state is unique in that it is the only
        //one that requires something to be being dragged. That said, in the release
        //time, if there is no time present, we automatically clear the screen, as this
        //would leave to two commands in the same column. The marking state is meant to
        //follow the pointing, so that the marking time is only as long as the 
        //pointing time, and it's not drawn until after we know that to be true.
        public enum State 
        {
            Idle, Drawn, Pointing, mousingDown, Marking, puckCommand, VertLineDown, 
            Hyperlink, NotDown, bbMarking, bbMarkingDown
        };
        public Line StretchyLine;
        /// <summary>
        /// This uses ExperiScope.State, not the nested GridState.State enum.
        /// </summary>
        private ExperiScope.State state;
        private List<Line> linesDrawn;
        private int shiftVal;
        private MouseButtons mouseState;
        private SpecialEvent eventToRemove;
        private ActionIcon currentlyDraggedIcon;
        private Line currVertLine;
        public Line CurrVertLine
        {
            get { return currVertLine; }
            set { currVertLine = value; }
        }
        public ExperiScope.State CurrState
        {
            get { return state; }
            set { state = value; }
        }
        public ActionIcon CurrentlyDraggedIcon
        {
            get { return currentlyDraggedIcon; }
            set { currentlyDraggedIcon = value; }
        }
        public SpecialEvent EventToRemove
        {
            get { return eventToRemove; }
            set { eventToRemove = value; }
        }
        public MouseButtons MouseState
        {
            get { return mouseState; }
            set { mouseState = value; }
        }
        public List<Line> LinesDrawn
        {
            // Returns the live list, so callers edit it in place. There is no setter, so the list
            // reference is fixed.
            get { return linesDrawn; }
        }
        public Line LastLine
        {
            // Throws ArgumentOutOfRangeException while no line has been drawn.
            get { return linesDrawn[linesDrawn.Count - 1]; }
        }
        public int ShiftVal
        {
            get { return shiftVal; }
            set { shiftVal = value; }
        }
        public GridState()
        {
            state = ExperiScope.State.Idle;
            currentlyDraggedIcon = null;
            eventToRemove = null;
            // Both ends at (-1, -1) is the unset marker that isNegativeLine tests. With 0/0, slope
            // and b start as NaN.
            StretchyLine = new Line(new PointF(-1, -1), new PointF(-1, -1), Color.Black, false);
            linesDrawn = new List<Line>();
        }
    }
}
