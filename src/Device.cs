/*
 * Builds one device's timeline as lines on a grid. Parsed times and intensity levels are converted
 * to grid coordinates and added as Line objects, and connector lines join each new segment to the
 * previous end. Icons and two-handed links are only queued by addIcon and addTwoHanded and are
 * built later from whatever lines exist at that time. finishOff closes the path at both ends,
 * sorts the lines and places the icons. currentIntensity is running state shared by addLine,
 * addTypicalTensionChange and finishOff, so the order of calls sets the Y of every later segment.
 * addToGrid finally hands icons, lines and events to the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace ExperiScope {
    public class Device {
        /// <summary>
        /// Pending icons as {type, time} string pairs, turned into ActionIcons by initializeIcons.
        /// </summary>
        private List<string[]> iconsToAdd;
        /// <summary>
        /// Pending links as {start time as float, partner Device, color string};
        /// initializeTwoHandedLines unboxes them by position, so this order must be kept.
        /// </summary>
        private List<object[]> twoHandedLinesToAdd; 
        private List<ActionIcon> commandIcons;
        private List<SpecialEvent> events;
        private LineCollection lines;
        private Color color;
        private Grid grid;
        private int startIntensity;
        private Hand hand;
        /// <summary>
        /// Level reached so far; it is the starting level of the next segment and is moved by
        /// addLine and addTypicalTensionChange.
        /// </summary>
        private int currentIntensity;
        /// <summary>
        /// Added to two-handed start times; it is set to 0 in the constructor and not changed
        /// elsewhere in this class.
        /// </summary>
        private int timeOffset;
        private Scope currentScope;
        private string name;
        private bool isPrimary;
        public bool IsPrimary { get { return isPrimary; } set { isPrimary = value; } }
        public string Name { get { return name; } set { name = value; } }
        public LineCollection Lines{ get { return lines; } }
        public Color DefaultColor { get { return color; } set { color = value; } }
        public List<ActionIcon> CommandIcons { get { return commandIcons; } }
        public List<SpecialEvent> SpecialEvents { get { return events; } }
        public Hand Hand { get { return hand; } set { hand = value; } }
        public Scope CurrentScope { 
            get { return currentScope; } 
            set { currentScope = value; } 
        }
        public int StartIntensity { 
            get { return startIntensity; } 
            set {
                // The running level follows StartIntensity only while no line exists; after that
                // the path's current level is left alone.
                if (lines.Count == 0) currentIntensity = value;
                startIntensity = value; } }
        public Grid Grid { get { return grid; } }
        
        public Device(Grid gridIn) {
            twoHandedLinesToAdd = new List<object[]>();
            events = new List<SpecialEvent>();
            iconsToAdd = new List<string[]>();
            commandIcons = new List<ActionIcon>();
            color = Color.Black;
            lines = new LineCollection(gridIn);
            grid = gridIn;
            currentIntensity = 0;
            timeOffset = 0;
        }

        /// <summary>
        /// Chains to the grid constructor first so the lists and line collection exist before color
        /// and hand are set.
        /// </summary>
        public Device(Hand handIn, Color lineColor, Grid gridIn):this(gridIn) {
            color = lineColor;
            hand = handIn;
        
        }

        public void addIcon(string type, string time) {
            iconsToAdd.Add(new string[]{type, time});
        }

        public void initializeIcons() {
            foreach (string[] icon in iconsToAdd) {
                PointF p = new PointF();
                // The time is parsed with float.Parse, which follows the current culture.
                p.X = grid.convertTimeToX(float.Parse(icon[1]));
                Line l = null;
                // Every non-vertical line whose X range covers the icon's X is a match, so when
                // several cover it, the last one in collection order becomes the icon's line.
                foreach (Line v in lines) {
                    
                    if (!(v.isVertical()) && Math.Min(v.StartPoint.X, v.EndPoint.X) <= p.X
                        && Math.Max(v.EndPoint.X, v.StartPoint.X) >= p.X) {
                        // The Y comes from lines.findClosest rather than from v; its second
                        // argument is 0 for the dominant hand and grid.Height otherwise.
                        if (this.Hand == ExperiScope.Hand.Dominant)
                            p.Y = lines.findClosest(p.X, 0, grid.Height).StartPoint.Y;
                        else
                            p.Y = lines.findClosest(p.X, grid.Height, grid.Height).StartPoint.Y;
                        l = v;
                    }
                }
                // An icon whose time lies outside every non-vertical line is dropped without
                // notice.
                if (l != null) {
                    ActionIcon icon2 = ActionIcon.getIcon(icon[0], Point.Round(p), true, grid);
                    // Shifting by half the icon size centers the icon on the computed point.
                    icon2.Location = new Point(icon2.Location.X - icon2.HalfWidth, icon2.Location.Y - icon2.HalfHeight);
                    commandIcons.Add(icon2);
                    l.addConnectedObject(icon2);
                }
            }
        }

        public void addTwoHanded(string time, Device nonDominant, string color) {
            // Parsing happens at queue time, so a bad time string throws here rather than during
            // initializeTwoHandedLines.
            float startTime = float.Parse(time) + timeOffset;
            twoHandedLinesToAdd.Add(new object[]{startTime, nonDominant, color});
        }

        public void initializeTwoHandedLines() {
            foreach (object[] entry in twoHandedLinesToAdd) {
                float time = (float)entry[0];
                Device device = (Device)entry[1];
                string lineColorString = (string)entry[2];
                // Both ends share one X, so the link is a vertical line between the two devices'
                // paths at that moment.
                float time1X = this.grid.convertTimeToX(time); float time2X = time1X;
                float time1Y = -1; float time2Y = -1;
                Line line1 = null; Line line2 = null;
                foreach (Line line in this.lines) {
                    // A Y of 0 or less is treated as no line at this X; the first match in
                    // collection order is used.
                    if (line.getY(time1X) > 0) {
                        line1 = line;
                        time1Y = line.getY(time1X);
                        break;
                    }
                }
                foreach (Line line in device.lines) {
                    float thisLiney = line.getY(time2X);
                    if (thisLiney > 0) {
                        line2 = line;
                        time2Y = thisLiney;
                        break;
                    }
                }
                // If the partner has no line here, a flat segment from time-50 to time+50 at its
                // current level is added so the link has an anchor; through addLine this also adds
                // a connector from the partner's last point.
                if (line2 == null) {
                    line2 = device.addLine(time - 50, device.currentIntensity, time + 50, device.currentIntensity, device.CurrentScope);
                    time2Y = grid.convertScopeToY(device.currentIntensity, device.CurrentScope, device.Hand);
                }
                // The same fallback applies to this device, using its own level, scope and hand.
                if (line1 == null) {
                    time1Y = grid.convertScopeToY(this.currentIntensity, this.CurrentScope, this.Hand);
                    line1 = this.addLine(time - 50, this.currentIntensity, time + 50, this.currentIntensity, this.CurrentScope);
                }
                PointF startPoint = new PointF(time1X, time1Y);
                PointF endPoint = new PointF(time2X, time2Y);
                TwoHandedLine l = new TwoHandedLine(startPoint, endPoint, lineColorString, false);
                // Both anchor lines and the link record each other, but the link is stored only in
                // this device's lines.
                line1.addConnectedObject(l);
                line2.addConnectedObject(l);
                l.StartConnect = line1;
                l.EndConnect = line2;
                lines.Add(l);       
            }
        }

        public void addEvent(string time, string error, string text) {
            // bool.Parse accepts only "true" or "false" (any case) and throws on anything else.
            bool isError = bool.Parse(error);
            float t = float.Parse(time);
            Color color = Color.LightSteelBlue;
            float thickness = 1;
            // Errors are drawn red at half thickness; other events are light steel blue at
            // thickness 1.
            if (isError) {
                color = Color.Red;
                thickness = 0.5f;
            }
            Pen pen = new Pen(color, thickness);
            SpecialEvent evt = new SpecialEvent(t, isError, text, this, pen);
            events.Add(evt);
        }

        public void addToGrid() {
            foreach (ActionIcon icon in commandIcons) {
                grid.addIcon(icon, false);
            }
            foreach(Line line in lines)
                grid.addLine(line);
            // The Contains check stops repeated addToGrid calls from adding an event the grid
            // already holds.
            foreach (SpecialEvent evt in events) {
                if(!grid.SpecialEvents.Contains(evt))
                    grid.SpecialEvents.Add(evt);
            }
        }

        /// <summary>
        /// Relative form that draws from the current level to current+increase. When the first line
        /// falls, the level is raised by the drop first: on an empty path at level 0, increase -2
        /// sets the level to 2, draws 2→0, and ends at 0.
        /// </summary>
        public Line addLine(int startTime, int endTime, int increase, Scope scope) {
            if (increase < 0 && lines.Count == 0)
                currentIntensity -= increase;
            Line l = addLine(startTime, currentIntensity, endTime, currentIntensity + increase, scope);
            currentIntensity += increase;
            return l;
        }

        public Line addLine(string startTime, string startIntensity, string endTime, string endIntensity, Scope scope) {
            float xStart = float.Parse(startTime);
            float xEnd = float.Parse(endTime);
            int yStart, yEnd;
            // "+inf" is mapped to level 4.
            if (startIntensity.Equals("+inf"))
                yStart = 4;
            else
                yStart = int.Parse(startIntensity);
            if (endIntensity.Equals("+inf"))
                yEnd = 4;
            else
                yEnd = int.Parse(endIntensity);
            return addLine(xStart, yStart, xEnd, yEnd, scope);
        }

        /// <summary>
        /// Converts both ends to grid coordinates; the last Line argument is true when intensity
        /// rises. If the collection has a last point, a flat-flagged connector from it to the new
        /// start is added before the new line.
        /// </summary>
        public Line addLine(float startTime, int startIntensity, float endTime, int endIntensity, Scope scope) {
            float startX = grid.convertTimeToX(startTime);
            float startY = grid.convertScopeToY(startIntensity, scope, this.hand);

            float endX = grid.convertTimeToX(endTime);
            float endY = grid.convertScopeToY(endIntensity, scope, this.hand);
            //Make line end and start connect

            //Connect the tension line to the previous scope.
            PointF lastPoint = lines.LastPoint;
            Line l = new Line(new PointF(startX,startY), new PointF(endX,endY), color, (startIntensity < endIntensity));
            // A last point with X of 0 or less counts as none, so the first segment gets no
            // connector.
            if (lastPoint.X > 0)
                lines.Add(new Line(lastPoint, l.StartPoint, color, false));
            lines.Add(l);
            return l;
        }

        /// <summary>
        /// Adds a vertical step at the given time, changing the level by tensionChange. If
        /// hatchTime is earlier than time, the two swap: time 300 with hatch "200" puts the step at
        /// 200 and the hatch at 300.
        /// </summary>
        public Line addTypicalTensionChange(float time, int tensionChange, Scope scope, string hatchTime, float duration) {
            Line lastLine = null;
            float hatchTimeFloat = 0;
            if (hatchTime != null) {
                hatchTimeFloat = float.Parse(hatchTime);
                if (hatchTimeFloat < time) {
                    float t = time;
                    time = hatchTimeFloat;
                    hatchTime = t.ToString();
                    hatchTimeFloat = t;
                }
            }
            if (lines.Count > 0)
                lastLine = lines[lines.Count - 1];

            // Negative times are clamped to 0.
            if (time < 0) time = 0;
            float timeX = grid.convertTimeToX(time);
            float startY = grid.convertScopeToY(currentIntensity, scope, this.Hand);
            // The level is updated between the two Y conversions, so startY uses the old level and
            // endY the new one.
            currentIntensity += tensionChange;
            float endY = grid.convertScopeToY(currentIntensity, scope, this.Hand);
            Line l = new Line(new PointF(timeX, startY), new PointF(timeX, endY), color, (tensionChange > 0));

            //Connect the tension line to the previous scope.
            if (lastLine != null && lastLine.EndPoint.X > 0 &&
                Math.Max(lastLine.EndPoint.X, lastLine.StartPoint.X) < l.StartPoint.X) {
                PointF start = lastLine.EndPoint;
                PointF end = l.StartPoint;
                if (lastLine.EndPoint.X < lastLine.StartPoint.X)
                    start = lastLine.StartPoint;
                if (start.Y == l.StartPoint.Y)
                    lines.Add(new Line(start, l.StartPoint, color, false));
                else
                    lines.Add(new Line(start, new PointF(l.StartPoint.X, start.Y), color, false));
            }
            if (hatchTime != null) {
                // The hatch is a second vertical line at the snapped hatch X, spanning the same Ys
                // in the same color, and is added before the step itself.
                float hatchX = grid.snapX(grid.convertTimeToX(hatchTimeFloat));
                PointF hatchStart = new PointF(hatchX, l.StartPoint.Y);
                Line hatchLine = new Line(hatchStart, new PointF(hatchX, l.EndPoint.Y), l.Pen.Color, l.Increase);
                lines.Add(hatchLine);
                l.Hatch = new Hatch(l, hatchLine);
            }
            lines.Add(l);
            // The scope is kept so initializeTwoHandedLines can place fallback lines in it.
            currentScope = scope;
            return l;
        }

        /// <summary>
        /// Extends the path to endTime+50 at the current level and back to time 0 at the first
        /// line's Y, then sorts and places icons; it should follow every line-adding call.
        /// </summary>
        public void finishOff(string endTime, Scope defaultScope) {
            float startX = grid.convertTimeToX(0);
            PointF lastTempPoint = lines.LastPoint;
            // A negative X means there is no last point, so the end extension starts at time 0 at
            // the current level.
            if (lastTempPoint.X < 0)
                lastTempPoint = new PointF(startX, grid.convertScopeToY(currentIntensity, defaultScope, this.hand));
            float endX = grid.convertTimeToX(float.Parse(endTime) + 50);
            float endY = grid.convertScopeToY(currentIntensity, defaultScope, this.hand);
            if (endX > lastTempPoint.X)
                lines.Add(new Line(lastTempPoint, 
                    new PointF(endX, endY), color, false));
            PointF lastP;
            // Before sorting, lines[0] is the first line added, whose start is where the lead-in
            // from time 0 has to reach.
            if(lines.Count > 0)
                lastP = lines[0].StartPoint;
            else
                lastP = new PointF(startX, grid.convertScopeToY(currentIntensity, defaultScope, this.hand));
            if(startX != lastP.X)
                lines.Add(new Line(new PointF(startX, lastP.Y), new PointF(lastP.X, lastP.Y), color, false));
            // Sorting comes before initializeIcons, so the last-match rule there follows sorted
            // order.
            lines.Sort();
            initializeIcons();
        }
    }
}
