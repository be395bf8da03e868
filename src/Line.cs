using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

namespace ExperiScope
{
	/// <summary>
	/// Summary description for Line.
	/// </summary>
	public class Line
	{
		// constants
		private float penWidth = 2;

		// attributes
		public float slope, b;
		private Pen pen; // the pen the line will be drawn with
		/// <summary>
		/// Public and mutable. After editing these points directly, call adjust() so that slope and
		/// b match them again.
		/// </summary>
		public PointF StartPoint, EndPoint; // the points from which the line will be drawn
		/// <summary>
		/// A collection of TwoHandedLines connected to this line.
		/// </summary>
		private ArrayList connectedTwoHandLines;
		/// <summary>
		/// A collection of ActionIcons connected to this line.
		/// </summary>
		private ArrayList connectedIcons;
		private bool isDefaultConnector;
		private Line connectedToEnd;
		private Line connectedToStart;
		private Hatch hatch;
		private bool increase;

		public bool Increase
		{
			get { return increase; }
		}


		/// <summary>
		/// Hatch for this Line.
		/// </summary>
		public Hatch Hatch
		{
			get {return hatch;}
			set {hatch = value;}
		}
		/// <summary>
		/// Line to which this is connected to the beginning.
		/// </summary>
		public Line StartConnect
		{
			get {return connectedToStart;}
			set {connectedToStart = value;}
		}

		/// <summary>
		/// Line to which this is connected to the end.
		/// </summary>
		public Line EndConnect
		{
			get {return connectedToEnd;}
			set {connectedToEnd = value;}
		}

		/// <summary>
		/// A collection of ActionIcons connected to this line.
		/// </summary>
		public ArrayList Icons
		{
			get {return connectedIcons;}
		}

		public ArrayList TwoHandLines
		{
			get { return connectedTwoHandLines; }
		}

		public Pen Pen
		{
			get {return this.pen;}
			set {this.pen = value;}
		}

		public bool DefaultConnector
		{
			get {return isDefaultConnector;}
			set {isDefaultConnector = value;}
		}

		public Line(PointF startIn, PointF endIn, Color colorIn, bool increasing)
		{
			increase = increasing;
			//points for drawing	
			StartPoint = startIn;
			EndPoint = endIn;
			//slope = y2-y1/x2-x1
			slope = (EndPoint.Y-(StartPoint.Y))/(EndPoint.X-(StartPoint.X));

			// b is the y intercept, and therefore can be found by solving for b in the equation y=mx+b
			b = startIn.Y-slope*startIn.X;
			//pen
			pen = new Pen(colorIn,penWidth);

			connectedIcons = new ArrayList();
			connectedTwoHandLines = new ArrayList();

			connectedToEnd = null;
			connectedToStart = null;
		}

		/// <summary>
		/// Constructs a new Line with a given start and end point and color.
		/// Line is also given a flag to figure out if the line is increasing or not.
		/// </summary>
		/// <param name="startIn">Beginning location of the Line.</param>
		/// <param name="endIn">End location of the Line.</param>
		/// <param name="colorIn">Color of the Line.</param>
		/// <param name="increasing">Whether the Line is increasing (true) or decreasing (false)</param>
		public Line(PointF startIn, PointF endIn, string colorIn, bool increasing)
		{
			increase = increasing;
			//points for drawing	
			StartPoint = startIn;
			EndPoint = endIn;
			//slope = y2-y1/x2-x1
			slope = (EndPoint.Y-(StartPoint.Y))/(EndPoint.X-(StartPoint.X));

			// b is the y intercept, and therefore can be found by solving for b in the equation y=mx+b
			b = startIn.Y-slope*startIn.X;
			//pen
			Color c = convertToColor(colorIn);
			pen = new Pen(c, penWidth);

			connectedIcons = new ArrayList();
			connectedTwoHandLines = new ArrayList();

			connectedToEnd = null;
			connectedToStart = null;
		}

		/// <summary>
		/// Converts a string value that represents an ARGB value into
		/// a Color object.
		/// </summary>
		/// <param name="colorIn">ARGB to be converted into a Color.</param>
		/// <returns>Color whose argb represent the color in the string.</returns>
		public static Color convertToColor(string colorIn)
		{
			// An unknown name gives ToArgb() == 0, so the string is parsed as hex instead.
			// "FFFF0000" gives opaque red, while six digits leave alpha at 0. Text that is not hex
			// throws FormatException.
			Color c = Color.FromName(colorIn);
			// if it doesn't have any argb values, attempt to convert
			// it to an int from a hex string
			if (c.ToArgb() == 0)
				c = Color.FromArgb(Int32.Parse(colorIn, System.Globalization.NumberStyles.HexNumber));
			return c;
		}

		/// <summary>
		/// Determines the x value of the point where two lines intercept
		/// </summary>
		/// <param name="line">Line to find an intercept with.</param>
		/// <returns>The x value of the point where the lines intercept.
		/// or -1 if they don't intercept.</returns>
		public float intersectionX(Line line)
		{
			float x1From, x1To, x2From, x2To;
			x1From = Math.Min(this.StartPoint.X, this.EndPoint.X);
			x1To = Math.Max(this.StartPoint.X, this.EndPoint.X);
			x2From = Math.Min(line.StartPoint.X, line.EndPoint.X);
			x2To = Math.Max(line.StartPoint.X, line.EndPoint.X);
			float y1From, y1To, y2From, y2To;
			y1From = Math.Min(this.StartPoint.Y, this.EndPoint.Y);
			y1To = Math.Max(this.StartPoint.Y, this.EndPoint.Y);
			y2From = Math.Min(line.StartPoint.Y, line.EndPoint.Y);
			y2To = Math.Max(line.StartPoint.Y, line.EndPoint.Y);

			// Returns -1 for no intersection, so a real crossing at x = -1 cannot be told apart
			// from none.
			float xVal;
			// if slopes are different, the lines will intersect
			if (slope != line.slope)
			{
				// find the x-value of the intersection from these lines
				// you find this by figuring out where the lines are equal
				// meaning: mx + b = mx + b'
				// then, solving for x;
				// x = (-b + b')/(m-m')
				xVal = (line.b - b)/(slope-line.slope);

				// check to see if the x-value is between both
				// x-ranges of the lines
				if (xVal >= x1From && xVal >= x2From && xVal <= x1To && xVal <= x2To)
					return xVal; // if it is, we've found and intersection
				else
					return -1; // otherwise it's outside of the range, meaning their segments don't intersect
			}
			// check to see if it's a parallel line
			else if (b == line.b)
			{
				// check for an overlap from the y-values
				if (x1To <= x2To && x2From <= x1To)
					xVal = x1To;
				else if (x2To <= x1To && x1From <= x2To)
					xVal = x2To;
				else
					xVal = -1;
			}
			// the lines must not intersect, so return -1
			else
				xVal = -1;

			return xVal;
		}

		/// <summary>
		/// Add a TwoHandedLine or ActionIcon that is connected to this
		/// </summary>
		/// <param name="connectedObj">Object connected to this.</param>
		public void addConnectedObject(object connectedObj)
		{
			if (connectedObj is TwoHandedLine) // if its a line
				connectedTwoHandLines.Add(connectedObj); // add it to the line list
			else if (connectedObj is ActionIcon) // if its an icon
				connectedIcons.Add(connectedObj); // add it to the icon list
		}

		/// <summary>
		/// Remove a object that was connected to this
		/// </summary>
		/// <param name="connectedObj">Object connected to this.</param>
		public void removeConnectedObject(object connectedObj)
		{
			if (connectedObj is TwoHandedLine)
				connectedTwoHandLines.Remove(connectedObj);
			else if (connectedObj is ActionIcon)
				connectedIcons.Remove(connectedObj);
		}

		/// <summary>
		/// Draws this line on the given graphics w/ the given offset.
		/// </summary>
		/// <param name="graphics">Graphics to draw on.</param>
		/// <param name="offsetX">Offset in the X direction.</param>
		/// <param name="offsetY">Offset in the Y direction.</param>
		public virtual void drawLine(Graphics graphics, int offsetX, int offsetY)
		{
			graphics.DrawLine(pen,
				StartPoint.X + offsetX, StartPoint.Y + offsetY, EndPoint.X + offsetX, EndPoint.Y + offsetY);
		}

		/// <summary>
		/// Invalidates the area around the line
		/// </summary>
		/// <param name="c"></param>
		public void InvalidateLine(Control c)
		{
			// The padding of 20 adds 10 px on each side.
			c.Invalidate(generateSurroundingRectangle(StartPoint, EndPoint, 20), true);
		}

		/// <summary>
		/// Generates a rectangle just outside of the given back and front points.
		/// </summary>
		/// <param name="point1">One end of the rectangle.</param>
		/// <param name="point2">Opposite from the one end of the rectangle.</param>
		/// <param name="padding">Amount outside of the defined box you want the rectangle.</param>
		/// <returns>Rectangle that surrounds the two points.</returns>
		public static Rectangle generateSurroundingRectangle(PointF point1, PointF point2, int padding)
		{
			int maxX = (int)Math.Max(point1.X, point2.X);
			int maxY = (int)Math.Max(point1.Y, point2.Y);
			int minX = (int)Math.Min(point1.X, point2.X);
			int minY = (int)Math.Min(point1.Y, point2.Y);

			// For example, (10, 10) and (50, 30) with padding 20 give a rectangle at (0, 0) of
			// size 60 × 40. Coordinates are truncated to int first.
			Point locPoint = new Point(minX - padding/2, minY - padding/2);
			Size s = new Size(maxX - minX + padding, maxY - minY + padding);

			return new Rectangle(locPoint, s);
		}

		/// <summary>
		/// Generates the y value for a given x value.
		/// </summary>
		/// <param name="X">x value</param>
		/// <returns>the y value for the line, given an x</returns>
		public float getY(float X)
		{
			if (X >= Math.Min(StartPoint.X, EndPoint.X) && 
				X <= Math.Max(EndPoint.X, StartPoint.X))
			{
				// A vertical line has no single Y, so its midpoint is used.
				if (!Single.IsInfinity(slope))
					return (slope*X + b);
				else
					return (EndPoint.Y + StartPoint.Y)/2;
			}
			else
				return -1;
		}

		/// <summary>
		/// Generate the x value for a given y value.
		/// </summary>
		/// <param name="Y">y value</param>
		/// <returns>the x value for the line, given an y</returns>
		public float getX(float Y)
		{
			if (Y >= Math.Min(StartPoint.Y, EndPoint.Y) && 
				Y <= Math.Max(EndPoint.Y, StartPoint.Y))
			{
				// Horizontal and vertical lines return the midpoint X.
				if (slope != 0 && !Single.IsInfinity(slope))
					return (Y - b)/slope;
				else
					return (EndPoint.X + StartPoint.X)/2;
			}
			else
				return -1;
		}

		/// <summary>
		/// Determine the distance of a point from the line.
		/// </summary>
		/// <param name="X">x location of the point.</param>
		/// <param name="Y">y location of the point.</param>
		/// <returns>Distance of the point from the line.</returns>
		public float distance(float X, float Y)
		{
			float xVal, yVal, retVal;

			// the smallest and largest x and y of the line
			float xMax = Math.Max(StartPoint.X, EndPoint.X);
			float yMax = Math.Max(StartPoint.Y, EndPoint.Y);
			float xMin = Math.Min(StartPoint.X, EndPoint.X);
			float yMin = Math.Min(StartPoint.Y, EndPoint.Y);

			// just so we don't divide by zero, and for use in determining what kind of line this is.
			bool vertHorLine = Single.IsInfinity(slope) || slope == 0; 

			// retrieve the x value that works with y.
			if (!vertHorLine)
			{
				// Foot of the perpendicular from (X, Y) to y = mx + b. For example, m = 1, b = 0
				// and the point (0, 2) give a foot at (1, 1) and a distance of √2.
				xVal = (X/slope + Y - b)/(slope + 1/slope);
				yVal = slope*xVal + b;
			}
			// retrieve the y value that works with x.
			else
			{
				if (slope != 0)
				{
					xVal = StartPoint.X;
					if (Y <= yMin)
						yVal = yMin;
					else if (Y <= yMax)
						yVal = Y;
					else
						yVal = yMax;
				}
				else
				{
					xVal = X;
					yVal = StartPoint.Y;
				}
			}

			// if the x coordinate is between the min and the max
			if (xVal <= xMax && xVal >= xMin)
				retVal = distanceBetweenPoints(X, Y, xVal, yVal);
			else
				retVal = -1;

			return retVal;
		}

		/// <summary>
		/// Determines if two lines are Equal, because they have the same attributes.
		/// </summary>
		/// <param name="l">Line to compare this to.</param>
		/// <returns>Whether this Line and l are equal.</returns>
		public bool lineEquals(Line l)
		{
			// Compares the points only, so a reversed copy of the same segment is not equal.
			return l.EndPoint.Equals(EndPoint) && l.StartPoint.Equals(StartPoint);
		}

		/// <summary>
		/// Calculates the distance between two points, given just the x and y values of each.
		/// </summary>
		/// <param name="X1"></param>
		/// <param name="Y1"></param>
		/// <param name="X2"></param>
		/// <param name="Y2"></param>
		/// <returns></returns>
		public static float distanceBetweenPoints(float X1,float Y1, float X2, float Y2)
		{
			return (float)Math.Sqrt(Math.Pow(X1-X2,2) + Math.Pow(Y1-Y2,2));
		}

		/// <summary>
		/// Shifts the current line by moving the difference of these two points
		/// </summary>
		/// <param name="from">Point to move from.</param>
		/// <param name="to">Point to move to.</param>
		public void shift(PointF from, PointF to)
		{
			shift(from.X, from.Y, to.X, to.Y);
		}

		/// <summary>
		/// Shifts the line given the difference of two points see above method.
		/// </summary>
		/// <param name="fromX"></param>
		/// <param name="fromY"></param>
		/// <param name="toX"></param>
		/// <param name="toY"></param>
		public void shift(float fromX, float fromY, float toX, float toY)
		{
			float xShift = toX - fromX;
			float yShift = toY - fromY;

			StartPoint.X += xShift;
			StartPoint.Y += yShift;
			
			EndPoint.X += xShift;
			EndPoint.Y += yShift;

			adjust();
		}

		/// <summary>
		/// Determines the y value from the x value, then produces a point.
		/// </summary>
		/// <param name="X">X value to find a corresponding y value for and return a point.</param>
		/// <param name="Y"></param>
		/// <returns></returns>
		public PointF snapTo(float X, float Y)
		{
			float val = getY(X);

			if( val >= 0)
				return new PointF(X, val);
			else
				return new PointF(X, Y);
		}

		public PointF pointDistanceFromStart(float xDist)
		{
			// Uses slope and b, so a vertical line gives a NaN Y.
			float y = slope*(xDist+StartPoint.X) + b;
			return new PointF(StartPoint.X + xDist,y);
		}

		public bool containsPoint(PointF point)
		{
			return containsPoint(point.X, point.Y);
		}

		public bool containsPoint(float X, float Y)
		{
			// Exact float equality, so rounding makes most nearby points fail.
			return(getY(X) == Y);
		}

		/// <summary>
		/// Redoes the attributes slope and b.
		/// </summary>
		public void adjust()
		{
			slope = (EndPoint.Y-(StartPoint.Y))/(EndPoint.X-(StartPoint.X));

			// b is the y intercept, and therefore can be found by solving for b in the equation y=mx+b
			b = StartPoint.Y-slope*StartPoint.X;
		}

		/// <summary>
		/// Gets the distance between the two X points.
		/// </summary>
		/// <returns>Horizontal distance.</returns>
		public float deltaX()
		{
			return Math.Abs(StartPoint.X - EndPoint.X);
		}

		/// <summary>
		/// Checks if the line is vertical.
		/// </summary>
		/// <returns>Whether the line is vertical.</returns>
		public bool isVertical()
		{
			return StartPoint.X == EndPoint.X;
		}

		public bool isNegativeLine()
		{
			return StartPoint.X == -1 && EndPoint.X == -1;
		}

		public float maxX()
		{
			return Math.Max(StartPoint.X, EndPoint.X);
		}

		public float minX()
		{
			return Math.Min(StartPoint.X, EndPoint.X);
		}

		public void resetToNegative()
		{
			StartPoint.X = -1;
			StartPoint.Y = -1;

			// PointF is a struct, so both ends become (-1, -1) independently. slope and b are left
			// stale.
			EndPoint = StartPoint;
		}

		public float height()
		{
			return Math.Max(StartPoint.Y, EndPoint.Y) - Math.Min(StartPoint.Y, EndPoint.Y);
		}

		/// <summary>
		/// Sets the hatch string for this line based on the X coordinate of the mouse passed.
		/// </summary>
		/// <param name="mouseXCoord">X coordinate of the mouse.</param>
		/// <param name="lines">LineCollection is used for finding other lines that are also in the hatch.</param>
		public void setHatch(float mouseXCoord, LineCollection lines)
		{
			// Only vertical lines carry a hatch. The first call creates it with a width of mouse X
			// minus StartPoint.X. Later calls move the partner line to the mouse X.
			if (StartPoint.X == EndPoint.X)
			{
				if (hatch == null)
					hatch = new Hatch(this, (mouseXCoord - StartPoint.X), lines);
				else
				{
					Line changeLine;
					if (hatch.FirstConnected == this)
						changeLine = hatch.SecondConnected;
					else
						changeLine = hatch.FirstConnected;

					changeLine.shift(changeLine.StartPoint.X, changeLine.StartPoint.Y, mouseXCoord, changeLine.StartPoint.Y);
				}
			}
		}

		/// <summary>
		/// Removes the hatch from the lines that the hatch covers.
		/// </summary>
		public void removeHatch()
		{
			// Clears the link on both lines. The partner line that Hatch created stays in its
			// LineCollection.
			if (hatch != null)
			{
				Hatch oldHatch = hatch;
				if (oldHatch.FirstConnected != null)
					oldHatch.FirstConnected.Hatch = null;

				if (oldHatch.SecondConnected != null)
					oldHatch.SecondConnected.Hatch = null;
			}
		}

	}
}
