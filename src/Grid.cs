/*
 * Hosts one editable timeline grid, a WinForms Panel on which the user draws lines, drops action
 * icons, edits text events and makes rectangular selections, all snapped to a lattice of
 * WidthDivision columns and Diagram.HeightDivision rows. Mouse handlers drive a small state
 * machine held in GridState (CurrState, MouseState, the rubber-band StretchyLine, the icon being
 * dragged), and the handlers hand work to LineCollection, Selection, GridHelper and the parent
 * Diagram. Painting goes through GridHelper, and each edit invalidates only what changed where it
 * can. Helper methods convert between pixels and time, and between pixels and intensity levels, so
 * that other parts can place and read back items. Diagram must be assigned before lines are added
 * or text is edited, since those paths call it directly.
 */
using System;
using System.Data;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ExperiScope {

	public class Grid : Panel {

        #region fields
        /// <summary>
        /// Height presets in pixels. defaultHeight starts at the single value and caps how far the
        /// bottom edge can be dragged in OnMouseMove.
        /// </summary>
        public static int DEFAULT_SINGLE_HEIGHT = 150;
        public static int DEFAULT_DOUBLE_HEIGHT = 300;

		/// <summary>
		/// Context menu with a single Delete item, shown by rightClick when the click lands inside
		/// the current selection.
		/// </summary>
		private ContextMenu deleteMenu;
		
        /// <summary>
        /// Does this grid's painting and the delta label and aim marker shown while drawing.
        /// </summary>
        protected GridHelper helper;
        private Selection selection;

        /// <summary>
        /// Every line drawn on this grid. addLine keeps it sorted and the snapping and hit-testing
        /// helpers search it.
        /// </summary>
        protected LineCollection lines;
        protected Size halfGrid;

        /// <summary>
        /// Reset to null after a single-handed line is committed in OnMouseUp.
        /// </summary>
        protected Line currentCloseLine;

        private SpecialEventCollection specialEvents;
		
		// containers
		private Diagram diagram;
        /// <summary>
        /// Speed graphs whose visibility is toggled from the right-click menu, matched by device
        /// name.
        /// </summary>
        private List<SpeedGraph> graphs;
        private List<ActionIcon> icons;
        private List<Device> devices;
        private ScalePanel scalePanel;

        // window stuff
        private Box box;
        private String title;
        private Label categoryLabel;
		protected int defaultHeight;

        private DeviceKey deviceKey;
		protected GridState state;
        private Data data;
        private bool isBeingAligned;
        private int numDomTaskIntensities;
        private int numDomCommandIntensities;

        #region height info

        /// <summary>
        /// Y coordinates in pixels worked out once by the sizing constructor; the default
        /// constructor leaves them at zero.
        /// </summary>
        private float bottomDominantIntensityY, topLineY;
        private bool containsDomTask, containsDomCommand;
        private float domHeight;
        private float commandHeight;
        private float taskHeight;

        #endregion
        #region cursors

        /// <summary>
        /// Turns raw cursor bytes into a Cursor by writing them to a uniquely named temp file,
        /// loading that path, then deleting the file. The stream is closed before loading so that
        /// the Cursor constructor can read the whole file.
        /// </summary>
        private static Cursor createCursor(byte[] buffer)
        {
            //create random name for file
            string filename = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

            //instantiate file, write type
            System.IO.FileInfo fInfo = new System.IO.FileInfo(filename);
            System.IO.FileStream stream = fInfo.Create();
            stream.Write(buffer, 0, buffer.Length);

            //clean out
            stream.Close();

            //load cursor and Delete
            Cursor returnCursor = new Cursor(filename);
            fInfo.Delete();

            return returnCursor;
        }

        [DllImport("user32.dll", EntryPoint = "LoadCursorFromFileW", CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadCursorFromFile(String str);

        /// <summary>
        /// Tool cursors built once when the type is first used and shared by every grid.
        /// OnMouseMove picks one from the selected toolbar tool.
        /// </summary>
        private static Cursor penCursor = createCursor(Properties.Resources.pen1);
        private static Cursor twoHandCursor = createCursor(Properties.Resources.twohand);
        private static Cursor hatchCursor = createCursor(Properties.Resources.hatch);
        private static Cursor markingCursor = createCursor(Properties.Resources.marking1);
        private static Cursor homingCursor = createCursor(Properties.Resources.homing1);
        private static Cursor crossingCursor = createCursor(Properties.Resources.crossing1);
        private static Cursor timeoutCursor = createCursor(Properties.Resources.timeout1);
        private static Cursor gestureCursor = createCursor(Properties.Resources.gesture1);
        private static Cursor mentalCursor = createCursor(Properties.Resources.mental1);
        private static Cursor pointingCursor = createCursor(Properties.Resources.pointing1);

        #endregion

        /// <summary>
        /// Set while shift-click alignment is active; cleared by resetAlignment.
        /// </summary>
        public bool IsBeingAligned {
            get { return isBeingAligned; }
            set { isBeingAligned = value; }
        }

        /// <summary>
        /// Returns the first device flagged IsPrimary in list order, or null when none is flagged
        /// or the list is empty.
        /// </summary>
        public Device PrimaryDevice {
            get {
                foreach (Device d in devices) {
                    if (d.IsPrimary) { return d; }
                }
                return null;
            }
        }

        /// <summary>
        /// Lowest Y that snapY will return. The sizing constructor sets the backing field to the
        /// bottom dominant line; it stays zero after the default constructor alone.
        /// </summary>
        public virtual float BottomY
        {
            get { return bottomY; }
        }

		#endregion
        
		#region add-er funcs

		/// <summary>
		/// Creates the child controls, the collections and the default state. It does not size the
		/// grid or set any line positions, so snapY and the conversions are not ready until the
		/// sizing constructor has also run.
		/// </summary>
		public Grid() : base() {
			this.data = new Data();
			this.state = new GridState();

            this.box = new Box();
            this.categoryLabel = new Label();
            this.categoryLabel.MouseEnter += new EventHandler(categoryLabel_MouseEnter);
            this.categoryLabel.Left = 5;
            this.categoryLabel.BackColor = Color.Transparent;

            // Any show or hide of the text box sends the grid back to Idle (see
            // box_VisibleChanged).
            this.box.VisibleChanged += new EventHandler(box_VisibleChanged);
            this.deviceKey = new DeviceKey();

            defaultHeight = DEFAULT_SINGLE_HEIGHT;

			this.AllowDrop = true;

            graphs = new List<SpeedGraph>();

            // Double buffering with all painting in WM_PAINT prevents flicker while the
            // rubber-band line and selection are redrawn on each mouse move.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
				ControlStyles.OptimizedDoubleBuffer, true);

			// GridHelper gets this grid in its constructor, so it is created after the style flags
			// are set.
			this.helper = new GridHelper(this);

            this.MouseEnter += new EventHandler(Grid_MouseEnter);
			
            this.ResizeRedraw = true;
            this.selection = new Selection(this);
            this.specialEvents = new SpecialEventCollection();
            this.devices = new List<Device>();
            this.icons = new List<ActionIcon>();

            this.currentCloseLine = null;

            // The menu is built once and reused; its handler deletes whatever the Selection holds.
            MenuItem deleteMi = new MenuItem("Delete");
            deleteMi.Click += new EventHandler(delete_Click);
            this.deleteMenu = new ContextMenu(new MenuItem[] { deleteMi });

            this.lines = new LineCollection(this);
			
            // No button counts as pressed until OnMouseDown records one.
            state.MouseState = MouseButtons.None;
		}

        /// <summary>
        /// Moving onto the category label drops the floating icon preview so that it is not left
        /// behind outside the grid.
        /// </summary>
        private void categoryLabel_MouseEnter(object sender, EventArgs e) {
            this.Controls.Remove(state.CurrentlyDraggedIcon);
            state.CurrentlyDraggedIcon = null;
        }

        public int WidthDivision {
            get { return widthDivision; } set { widthDivision = value; }
        }

        /// <summary>
        /// Column width in pixels. snapX works on half and quarter columns, and the time
        /// conversions use two columns as the origin.
        /// </summary>
        private int widthDivision = 14;

        public Grid(int numTaskIntensity, int numCommandIntensity, int widthIn) : this() {
            Width = widthIn;

            containsDomTask = numTaskIntensity > 0;
            numDomTaskIntensities = numTaskIntensity;
            containsDomCommand = numCommandIntensity > 0;
            numDomCommandIntensities = numCommandIntensity;
            int taskPadding = 2;
            firstRealLineY = 2 * Diagram.HeightDivision;

            Height = (numTaskIntensity + numCommandIntensity + taskPadding) * Diagram.HeightDivision;
            // One row above the padded height, so one padding row lies below the bottom line and
            // one above the first real line.
            bottomDominantIntensityY = (numTaskIntensity + numCommandIntensity + taskPadding - 1) * Diagram.HeightDivision;
            topLineY = Diagram.HeightDivision;
            domHeight = (bottomDominantIntensityY) - firstRealLineY;

            taskHeight = numTaskIntensity * Diagram.HeightDivision;
            commandHeight = numCommandIntensity * Diagram.HeightDivision;

            // BottomY starts at the bottom dominant line; snapY clamps to it.
            bottomY = bottomDominantIntensityY;

			this.Update();
        }

        /// <summary>
        /// Takes keyboard focus on hover so that OnKeyDown sees the Delete key, but only while the
        /// text box is hidden, so that typing into an open box keeps its focus.
        /// </summary>
        private void Grid_MouseEnter(object sender, EventArgs e) {
            if (!box.Visible) this.Focus();
        }

        public DeviceKey DeviceKey {
            get { return deviceKey; }
        }

        public Label CategoryLabel {
            get { return categoryLabel; }
        }

        /// <summary>
        /// The setter changes only the label and only when a Diagram is attached; the getter reads
        /// data.Category, so the two can differ until setCategory copies the data value into the
        /// label.
        /// </summary>
        public string Category {
            set { if (diagram != null) {
                    this.categoryLabel.Text = value;
                    this.categoryLabel.Top = this.Top + 5;
                }
            }
            get { return data.Category; }
        }

        public String Title {
			set { title = value; } get { return title; }
        }

		/// <summary>
		/// True while the text box is shown; OnMouseDown uses it to make a click that closes an
		/// edit do nothing else.
		/// </summary>
		public bool AllowDraw {
            get { return box.Visible; }
		}

        public TextBox Box { get { return box; } }

        private Device dominantDevice;
        public Device DominantDevice {
            get { return dominantDevice; }
            set { dominantDevice = value; }
        }

        public bool ContainsDomTask {
            get { return containsDomTask; }
        }
        public bool ContainsDomCommand {
            get { return containsDomCommand; }
        }

        public float DomTaskHeight {
            get { return taskHeight; }
        }

        public float DomCommandHeight {
            get { return commandHeight; }
        }

        public float DominantHeight {
            get { return domHeight; }
        }

        public float bottomY;

        private float firstRealLineY;
        public float FirstDomLineY {
            get { return firstRealLineY; }
        }
        public float TopLineY {
            get { return topLineY; }
        }
        public float BottomDomLineY {
            get { return bottomDominantIntensityY; }
        }

        public int NumDomTaskLines { get { return numDomTaskIntensities; } }
        public int NumDomCommandLines { get { return numDomCommandIntensities; } }
        

		/// <summary>
		/// Hides the base Location so that the scale panel moves vertically with the grid.
		/// ScalePanel must be assigned first. Setting Title and Category to themselves runs their
		/// setters again, which moves the category label to the new Top.
		/// </summary>
		public Point Location {
            set {
                base.Location = value;
                this.scalePanel.Top = value.Y;
                Title = Title; // trick window to repaint text
                Category = Category; // same for Category
            }
            get { return base.Location; }
        }

		/// <summary>
		/// Same follow-up as Location for a change to Top alone: moves the scale panel and
		/// re-places the category label.
		/// </summary>
		public int Top { set { base.Top = value; this.scalePanel.Top = value; Title = Title; Category = Category; } get { return base.Top; } }

        public Data Data { set { data = value; } get { return data; } }

        public GridState GridState {
            get { return state; }
        }

        public ScalePanel ScalePanel {
            set { scalePanel = value; } get { return scalePanel; }
        }

        public List<Device> Devices {
            get { return devices; }
        }

        public List<ActionIcon> Icons {
            set { icons = value; }
            get { return icons; }
        }

        public List<SpeedGraph> SpeedGraphs {
            set {
                graphs = value;
            }
            get { return graphs; }
        }

        /// <summary>
        /// Setting the diagram also attaches the category label and the text box to it (see
        /// setCategory). That setter, and each later call to it, runs once more each time Diagram
        /// is set.
        /// </summary>
        public Diagram Diagram { set { diagram = value; setTitle(title); setCategory(data.Category); } get { return diagram; } }

        /// <summary>
        /// Smallest X that snapX returns, so nothing snaps into the left margin.
        /// </summary>
        public float MinSnapX {
            get { return 30f; }
        }

        public float MaxSnapX {
            // Largest X that snapX returns: Width rounded down to a whole number of double
            // columns. Width 500 with WidthDivision 14 gives 500 - 500 % 28 = 476.
            get { return this.Width - this.Width % (2 * WidthDivision); }
        }

        public SpecialEventCollection SpecialEvents {
            get { return specialEvents; }
        }

        public Line LineBeingDrawn {
            get { return state.StretchyLine; }
        }

        public LineCollection Lines {
            get { return lines; }
        }

        public Selection Selection {
            get { return selection; }
        }

		#endregion

        /// <summary>
        /// Registers a new line in the collection and in the state's drawn list, repaints its area,
        /// makes the diagram rebuild its polygons and repaint, then re-sorts. Needs Diagram to be
        /// set.
        /// </summary>
        public void addLine(Line l) {
            lines.Add(l);
            state.LinesDrawn.Add(l);
            // Invalidate runs before the sort, so only the area of the new line is repainted on
            // the grid itself.
            l.InvalidateLine(this);

            diagram.setUpPolygons();
            diagram.Invalidate();
            lines.Sort();
        }

        /// <summary>
        /// Invalidates the region first, while the line can still report its bounds, then drops the
        /// line and detaches its icon controls. Companion lines in TwoHandLines leave only the
        /// collection, not state.LinesDrawn.
        /// </summary>
        public void removeLine(Line l) {
            l.InvalidateLine(this);
            lines.Remove(l);
            state.LinesDrawn.Remove(l);

            foreach (ActionIcon icons in l.Icons) { this.Controls.Remove(icons); }
            foreach (Line line in l.TwoHandLines) { lines.Remove(line); }
        }

        /// <summary>
        /// Repaints the whole grid; the rectangle argument is not used.
        /// </summary>
        public void addRectangle(Rectangle rect) {
            Invalidate(); //This needs to stay for now.
        }

        /// <summary>
        /// Wires drag and drop handlers onto a new icon. When mouseUp is true the drop logic runs
        /// at once, which attaches the icon to a nearby or new connector line, and the drag state
        /// is cleared, so the icon is placed without a real mouse release.
        /// </summary>
        public void addIcon(ActionIcon icon, bool mouseUp) {
            icon.MouseMove += new MouseEventHandler(icon_MouseMove);
            icon.MouseUp += new MouseEventHandler(icon_MouseUp);
            if (mouseUp) {
                icon_MouseUp(icon, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                state.CurrentlyDraggedIcon = null;
            }
            Controls.Add(icon);
            icons.Add(icon);
        }

        /// <summary>
        /// Hit-tests the text rectangles of the special events at (X, Y). On a hit it opens the
        /// floating text box over that event for editing. With no hit and allowCreate set, it adds
        /// a "New Event" at the time of the snapped X.
        /// </summary>
        private void createOrEditSpecialEvent(bool allowCreate, int X, int Y) {
            state.CurrState = State.ChangingText;
            // A temporary Graphics is needed only to measure text rectangles and is disposed right
            // after.
            Graphics graphics = CreateGraphics();
            Hashtable textRectHash = specialEvents.textRectangles(graphics);
            graphics.Dispose();
            bool found = false;
            foreach (RectangleF rect in textRectHash.Keys) {
                if (rect.Contains(new Point(X, Y))) {
                    found = true;
                    box.Font = specialEvents.Font;
                    box.CurrTextObj = textRectHash[rect];
                    // The box lives on the diagram, not on this grid, so the rectangle is changed
                    // from grid coordinates to diagram coordinates through screen coordinates.
                    box.Location = diagram.PointToClient(this.PointToScreen(Point.Round(rect.Location)));
                    box.Width = (int)(rect.Width);
                    box.Text = ((SpecialEvent)textRectHash[rect]).Text;
                    box.Show();
                    box.BringToFront();
                    state.CurrState = State.ChangingText;
                    // The scroll bars are brought back in front so that the box does not cover
                    // them.
                    if (diagram != null) {
                        diagram.HorizScroll.BringToFront();
                        diagram.VertScroll.BringToFront();
                    }
                    break;
                }
            }
            Device d;
            // New events attach to the first device; with no devices a new Device is created for
            // this grid and is not added to the devices list.
            if (devices.Count > 0) { d = devices[0]; } else { d = new Device(this); }
            // The boolean argument is true only when the toolbar colour is exactly Color.Red. The
            // pen copies the current toolbar colour at width 1.
            if (!found && allowCreate) specialEvents.Add(new SpecialEvent(convertXtoTime(snapX(X)), DrawingToolBar.ToolBar.Color == Color.Red, "New Event", d, new Pen(DrawingToolBar.ToolBar.Color, 1)));
        }

        /// <summary>
        /// Losing focus removes the floating icon preview only when the pointer is really outside
        /// the client area; a focus change while hovering keeps it.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            if (!this.ClientRectangle.Contains(this.PointToClient(Control.MousePosition))) {
                this.Controls.Remove(state.CurrentlyDraggedIcon);
                state.CurrentlyDraggedIcon = null;
            }
        
        }

        /// <summary>
        /// Clears the endpoint aim marker, then applies the same rule as OnLostFocus to the
        /// floating icon preview.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            helper.resetAim();
            if (!this.ClientRectangle.Contains(this.PointToClient(Control.MousePosition))) {
                this.Controls.Remove(state.CurrentlyDraggedIcon);
                state.CurrentlyDraggedIcon = null;
            }
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e) {
            base.OnPaint(e);
            helper.OnPaint(e);
        }

        /// <summary>
        /// Paints into a caller's Graphics at an offset, for example for export, through the same
        /// helper code used on screen.
        /// </summary>
        public virtual void PaintTo(Graphics g, int offsetX, int offsetY) {
            helper.PaintTo(g, offsetX, offsetY);
        }

        public PointF snapPoint(float X, float Y) {
            return new PointF(snapX(X), snapY(Y));
        }

		/// <summary>
		/// Rounds X to the nearest half column, then clamps it to [MinSnapX, MaxSnapX]. With
		/// WidthDivision 14 the step is 7 and the tie point 3.5: X = 45 gives remainder 3 and snaps
		/// down to 42; X = 46 gives remainder 4 and snaps up to 49.
		/// </summary>
		public float snapX(float X) {
            float x;
            if (X % (WidthDivision / 2f) < (WidthDivision / 4f))
                x = X - X % (WidthDivision / 2f);
            else
                x = X + ((WidthDivision / 2f) - X % (WidthDivision / 2f));

            if (x < MinSnapX) {
                x = MinSnapX;
            } else if (x > MaxSnapX) {
                x = MaxSnapX;
            }
            return x;
		}

		/// <summary>
		/// Rounds Y to the nearest whole row, then clamps it between the first real line and
		/// BottomY. With HeightDivision 10, Y = 23 gives 20 and Y = 27 gives 30. If the result
		/// still lies below the panel height, it snaps again one row higher, so the result is at
		/// most Height.
		/// </summary>
		public float snapY(float Y) {
			float y;
            if (Y % Diagram.HeightDivision < Diagram.HeightDivision / 2f)
                y = Y - Y % Diagram.HeightDivision;
            else
                y = Y + (Diagram.HeightDivision - Y % Diagram.HeightDivision);

            if (y < firstRealLineY) {
                y = firstRealLineY;
            }
            if (y > BottomY) {
                y = BottomY;
            }

            if (y > this.Height)
                y = snapY(y - Diagram.HeightDivision);

            return y;
		}

        /// <summary>
        /// Classifies a Y by its row index: rows below 6 or above 15 are Command, rows 6 to 15 are
        /// Task. With HeightDivision 10, Y = 100 is row 10 and gives Task; Y = 40 is row 4 and
        /// gives Command.
        /// </summary>
        public Scope yScope(float Y) {
            float intensity = Y / Diagram.HeightDivision;
            if (intensity < 6 || intensity > 15) {
                return Scope.Command;
            } else {
                return Scope.Task;
            }
        }
		
		/// <summary>
		/// Shifts the whole grid sideways so that the snapped mouse column lands on the diagram's
		/// stationary alignment X, adding back the scroll offset. ShiftVal keeps the pixel shift so
		/// that resetAlignment and other code can undo or account for it.
		/// </summary>
		public void alignTo(float mouseX) {
            float snappedX = snapX(mouseX);

            Point pointToScreen = this.PointToScreen(new Point((int)Math.Round(snappedX), 0));
            Point p = diagram.PointToClient(pointToScreen);

            int oldLeft = this.Left;
            this.Left = this.Left - (p.X - diagram.StationaryAlignmentX) + diagram.HorizontalScrollOffset;
            
            state.ShiftVal = Left - oldLeft;
            diagram.setScrollBarValues();
            diagram.Invalidate();
        }

        /// <summary>
        /// Sorts out a press in this order: resize edges, aligning tool, text tool, then general
        /// selection, drawing and right-click handling. Later branches see a MouseState of None
        /// when a click only closes an open selection or text box.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            Point currMousePoint = new Point(e.X, e.Y);
            
			// check if mouseDown is within bounds
			if (e.X >= (this.Width - 5) || e.Y >= snapY(this.Height) - 5) {
				// Presses within 5 px of the right edge or the snapped bottom line only record the
				// button; OnMouseMove then treats the drag as a width or height change.
				state.MouseState = e.Button;
				return;
			}

            // Shift-click with the aligning tool moves the grid; a plain click instead sets the
            // ruler's stationary mark at the snapped column, in diagram coordinates without the
            // scroll offset.
            if (e.Button == MouseButtons.Left && Control.ModifierKeys == Keys.Shift
                && DrawingToolBar.ToolBar.IconSelected == DrawType.Aligning) {
                    alignTo(e.X);
                    isBeingAligned = true;
            } else if (e.Button == MouseButtons.Left && DrawingToolBar.ToolBar.IconSelected == DrawType.Aligning) {
                int snapped = (int)(snapX(e.X));
                Point pointToScreen = this.PointToScreen(new Point(snapped, e.Y));
                Point p = diagram.PointToClient(pointToScreen);
                diagram.Ruler.setStationary(p.X - diagram.HorizontalScrollOffset);
            } else if (!box.Visible && e.Button == MouseButtons.Left && DrawingToolBar.ToolBar.IconSelected == DrawType.Texting) {
                createOrEditSpecialEvent(true, e.X, e.Y);
            } else {


				// If a selection is shown and the click is outside it, or a text box is open, the
				// click only dismisses them. MouseState is set to None so that no drawing starts
				// from this press.
				bool allowSelection = selection.AllowDraw && !selection.Rectangle.Contains(currMousePoint);
				if(allowSelection || AllowDraw) {
					this.Invalidate();
					selection.clear();
					box.Hide();
					this.Invalidate();
                    state.MouseState = MouseButtons.None;
				} else {
					state.MouseState = e.Button;
				}
                

                // left mouse button specific functionality
                if (state.MouseState == MouseButtons.Left) {    
                    // if inside selection, set drag
                    if (selection.Rectangle.Contains(currMousePoint)) {
                        // Pressing inside the selection starts a move; Selection records the
                        // anchor point for later MouseMove deltas.
                        state.CurrState = State.MovingSelectedItems;
                        selection.MouseDown(currMousePoint);
                    // else if not inside selection…
                    } else {    
                        // if text tool, create new text
                        if (DrawingToolBar.ToolBar.IconSelected == DrawType.Texting)
                            createOrEditSpecialEvent(false, e.X, e.Y);
                        // else if not drawing, launch leftClickDraw()
                        else if (state.CurrState == State.Idle) {
                            // Drawing starts only from Idle, so a press during another operation
                            // does not restart the rubber-band line.
                            leftClickDraw(e);
                        }
                    }
                    
                // right Mouse Button specific functionality
                } else if(state.MouseState == MouseButtons.Right) {
                    rightClick(e.X, e.Y);
                }
            }
        }

        /// <summary>
        /// Picks up the line whose endpoint is nearest the click, only if it has no icons. It
        /// removes that line and restarts the rubber band from its other endpoint, so that the user
        /// re-draws the grabbed end.
        /// </summary>
        private void leftClickAdjust(MouseEventArgs e) {
            this.state.CurrState = State.DrawingNormalLine;
            Line line = lines.findClosestEndLine(e.X, e.Y);
            PointF point = lines.findClosestEndPoint(e.X, e.Y);

            if (line != null && line.Icons.Count == 0)
            {
                removeLine(line);
                if (line.StartPoint.Equals(point))
                    state.StretchyLine.StartPoint = line.EndPoint;
                else
                    state.StretchyLine.StartPoint = line.StartPoint;

                state.StretchyLine.EndPoint = snapPoint(e.X, e.Y);
                helper.showDelta();
                helper.adjustDeltaLabel((int)state.StretchyLine.EndPoint.X, (int)state.StretchyLine.EndPoint.Y);
                foreach (ActionIcon icon in line.Icons){
                    state.StretchyLine.addConnectedObject(icon);
                    Controls.Add(icon);
                }
            } 
        }

        /// <summary>
        /// Starts a single-handed line at the snapped press point. With Shift held and lines
        /// present, it continues from the nearest existing endpoint instead; a negative X from
        /// findClosestEndPoint means none was found, and then the last point of the collection is
        /// used.
        /// </summary>
        private void leftClickDraw(MouseEventArgs e) { 
            state.CurrState = State.DrawingNormalLine;
            if (DrawingToolBar.ToolBar.IconSelected == DrawType.SingleHanded) {
                if (Control.ModifierKeys == Keys.Shift && lines.Count > 0) {
                    PointF p = lines.findClosestEndPoint(e.X, e.Y);
                    if (p.X < 0)
                        p = lines.LastPoint;
                    state.StretchyLine.StartPoint = p;
                    state.StretchyLine.EndPoint = snapPoint(e.X, e.Y);
                } else
                    state.StretchyLine.StartPoint = snapPoint(e.X, e.Y);

                helper.showDelta();
                helper.adjustDeltaLabel(e.X, e.Y);
            }
        }

        /// <summary>
        /// Right click. In text mode over an event, it offers Remove Event and stores the event in
        /// state.EventToRemove for remove_Click. Then, inside the selection it refreshes the
        /// selection and shows the Delete menu; elsewhere it starts a new selection rectangle
        /// anchored at the snapped point.
        /// </summary>
        private void rightClick(int X, int Y) {
            Point currMousePoint = new Point(X, Y);
            
            if (DrawingToolBar.ToolBar.IconSelected == DrawType.Texting) {
                Graphics graphics = CreateGraphics();
                Hashtable textRectHash = specialEvents.textRectangles(graphics);
                graphics.Dispose();
                SpecialEvent ev = null;
                foreach (RectangleF rect in textRectHash.Keys) {
                    if (rect.Contains(currMousePoint)) {
                        ev = (SpecialEvent)textRectHash[rect];
                        break;
                    }
                }
                if (ev != null) {
                    ContextMenu removeMenu = new ContextMenu();
                    MenuItem remove = new MenuItem("Remove Event");
                    remove.Click += new EventHandler(remove_Click);
                    removeMenu.MenuItems.Add(remove);
                    state.EventToRemove = ev;
                    removeMenu.Show(this, currMousePoint);
                }
            }

            if (selection.Rectangle.Contains(currMousePoint)) {
                selection.adjust();
                deleteMenu.Show(this, currMousePoint);
            } else {
                //Selection Creation
				state.CurrState = State.DrawingSelection;
                this.Invalidate();
                selection.clear();
                selection.Location = Point.Round(snapPoint(X, Y));
                selection.AllowDraw = true;
            }
        }

		/// <summary>
		/// Removes the event stored by rightClick and clears the stored reference.
		/// </summary>
		private void remove_Click(object sender, EventArgs e) {
			specialEvents.Remove(state.EventToRemove);
			state.EventToRemove = null;
			this.Update();
		}

        /// <summary>
        /// Finds the graph named by the clicked menu item. The text after the first space must
        /// equal "&lt;device name&gt; Speed Graph", the form built in OnMouseUp; that graph's
        /// visibility is then flipped.
        /// </summary>
        private void hideGraph_Click(object sender, EventArgs e) {
			SpeedGraph removeMeGraph = null;
			foreach (SpeedGraph g in graphs) {
				if (((MenuItem)sender).Text.Split(new char[] { ' ' }, 2)[1] == g.Device.Name + " Speed Graph") {
					removeMeGraph = g;
					break;
				}
			}
			if (removeMeGraph != null) 	removeMeGraph.AllowPaint = (!removeMeGraph.AllowPaint);
		}

        /// <summary>
        /// Ends the current gesture. It collapses degenerate hatches, finishes right-click
        /// selection or shows the context menu, commits a drawn single-handed line, then resets the
        /// rubber band, MouseState and CurrState to Idle.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {

            // A hatch whose two connected lines start less than 1 px apart has no width, so its
            // second line and the hatch itself are dropped.
            if(state.CurrVertLine != null && state.CurrVertLine.Hatch != null &&
                Math.Abs(state.CurrVertLine.Hatch.FirstConnected.StartPoint.X -
                state.CurrVertLine.Hatch.SecondConnected.StartPoint.X) < 1f){
                    lines.Remove(state.CurrVertLine.Hatch.SecondConnected);
                    state.CurrVertLine.removeHatch();
            }

            if(DrawingToolBar.ToolBar.IconSelected != DrawType.Texting) {
                helper.hideDelta();

                if (state.MouseState == MouseButtons.Right) {
                    // After a right drag the selection gathers the items inside its rectangle; if
                    // it is still empty the click counts as a plain right click.
                    if (selection.isEmpty())
                        selection.collectItems();

                    if (selection.isEmpty()) {
                        selection.clear();
                        this.Invalidate();
                        // A plain right click selects the nearest line within 25 px, if any, and
                        // builds a fresh menu that toggles the category label and each speed
                        // graph, with labels that reflect their current visibility.
                        Line line = lines.findClosest(e.X, e.Y, 25f);
                        if (line != null) selection.selectSingleItem(line);
                        selection.AllowDraw = false;
                        ContextMenu cMenu = new ContextMenu();
                        String hideShow = "Show";
                        if (categoryLabel.Visible) hideShow = "Hide";
                        MenuItem hideGraphMi = new MenuItem(hideShow + " Category Label");
                        cMenu.MenuItems.Add(hideGraphMi);
                        hideGraphMi.Click += new EventHandler(hideCategoryLabel_Click);
                        foreach(SpeedGraph graph in graphs)
                        {
                            String hs = "Hide";
                            if(!graph.AllowPaint) hs = "Show";
                            MenuItem graphMI = new MenuItem(hs + " " + graph.Device.Name + " Speed Graph");
                            cMenu.MenuItems.Add(graphMI);
                            graphMI.Click += new EventHandler(hideGraph_Click);
                        }
                        cMenu.Show(this, new Point(e.X, e.Y));
                    } else
                        selection.adjust();
                }
            }

            // Commits the rubber-band line unless a same-coloured line already extends beyond it
            // on both sides in X. Example: existing line spanning X 50 to 200, new line spanning
            // 80 to 150, same colour: both flags are set and nothing is added.
            if(DrawingToolBar.ToolBar.IconSelected == DrawType.SingleHanded && state.CurrState == State.DrawingNormalLine) {
                bool foundLeft = false;
                bool foundRight = false;
                foreach (Line l in lines) {
                    if (state.StretchyLine.minX() < l.maxX() && state.StretchyLine.Pen.Color == l.Pen.Color) {
                        foundLeft = true;
                    } 
                    if (state.StretchyLine.maxX() > l.minX() && state.StretchyLine.Pen.Color == l.Pen.Color) {
                        foundRight = true;
                    }

                    if (foundRight && foundLeft) break;
                }
                if (!(foundLeft && foundRight)) {
                    // The boolean flag is true when the line goes down (greater end Y) from a
                    // start at or above BottomDomLineY, or goes up from a start below it.
                    Line l = new Line(state.StretchyLine.StartPoint, state.StretchyLine.EndPoint, DrawingToolBar.ToolBar.Color, (state.StretchyLine.StartPoint.Y < state.StretchyLine.EndPoint.Y && state.StretchyLine.StartPoint.Y <= BottomDomLineY) || state.StretchyLine.StartPoint.Y > state.StretchyLine.EndPoint.Y && state.StretchyLine.StartPoint.Y > BottomDomLineY);
                    // Only a left-button drag adds the line; the line's area is invalidated either
                    // way.
                    if (state.MouseState == MouseButtons.Left) addLine(l);
                    currentCloseLine = null;
                    l.InvalidateLine(this);
                }
            }

            // The rubber band is reset to its negative sentinel so that helpers treat it as absent
            // until the next press.
            state.StretchyLine.resetToNegative();
            state.MouseState = MouseButtons.None;
            this.Invalidate();
            state.CurrState = State.Idle;
        }

        void hideCategoryLabel_Click(object sender, EventArgs e) {
            if (categoryLabel.Visible) categoryLabel.Hide();
            else categoryLabel.Show();
        }

        /// <summary>
        /// Latest X among all line endpoints, truncated to int, then turned into a time; 0 when
        /// there are no lines, which converts to a negative time.
        /// </summary>
        private int duration() {
            int time = 0;
            foreach (Line l in lines) {
                if (l.StartPoint.X > time) time = (int)l.StartPoint.X;
                if (l.EndPoint.X > time) time = (int)l.EndPoint.X;
            }
            return convertXtoTime(time);
        }
        
        /// <summary>
        /// Called in OnMouseMove
        /// </summary>
        protected bool mouseIsOverBottomLine(MouseEventArgs e) {
            // True within 5 px above or below the snapped bottom of the panel.
            return e.Y >= snapY(this.Height)-5 && e.Y <= snapY(this.Height)+5;
        }

        /// <summary>
        /// Sets the cursor for the edge or tool under the pointer, updates the endpoint aim marker,
        /// then continues whichever drag is active: width, height, hatch, line drawing, selection,
        /// or the floating icon preview of an icon tool.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {

            // The width handle is checked first, at any state; the height handle only from Idle,
            // so it does not interrupt other drags.
            if (e.X >= this.Width - 5 && e.X <= this.Width + 5) {
                this.Cursor = Cursors.SizeWE;
                state.CurrState = State.MovingOverWidthChange;
            } else if (mouseIsOverBottomLine(e) && state.CurrState == State.Idle) {
                this.Cursor = Cursors.SizeNS;
                state.CurrState = State.MovingOverHeightChange;
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Aligning) {
                this.Cursor = Cursors.UpArrow; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Hatching) {
                this.Cursor = hatchCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.TwoHanded) {
                this.Cursor = twoHandCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Texting) {
                this.Cursor = Cursors.IBeam; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.SingleHanded) {
                this.Cursor = penCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Marking) {
                this.Cursor = markingCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Mental) {
                this.Cursor = mentalCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Pointing) {
                this.Cursor = pointingCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.TimeOut) {
                this.Cursor = timeoutCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Homing) {
                this.Cursor = homingCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Gesture) {
                this.Cursor = gestureCursor; 
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Crossing) {
                this.Cursor = crossingCursor; 
            } else this.Cursor = Cursors.Default;

            base.OnMouseMove(e);

            Point currMousePoint = new Point(e.X, e.Y);
            PointF newClosestPoint = lines.findClosestEndPoint(e.X, e.Y);
            Line line = lines.findClosest(e.X, e.Y, 5);

            // Shows the aim marker when a real endpoint (positive X) is within 10 px of the
            // pointer.
            if (newClosestPoint.X > 0 && Line.distanceBetweenPoints(newClosestPoint.X, newClosestPoint.Y, e.X, e.Y) < 10) {
                    helper.setAim(e.X, e.Y);
            } else { helper.resetAim(); }

            // Width drags are ignored at or below X = 300, which sets a minimum width.
            if (state.MouseState == MouseButtons.Left && state.CurrState == State.MovingOverWidthChange && e.X > 300) {
                this.Width = e.X;
                state.CurrState = State.MovingOverWidthChange;
            } else if (state.MouseState == MouseButtons.Left && state.CurrState == State.MovingOverHeightChange
                    && e.Y > 50 && e.Y <= defaultHeight + 2*Diagram.HeightDivision) {
                this.Height = e.Y;
                scalePanel.Height = (int)snapY(this.Height - 2*Diagram.HeightDivision) + 30;
                scalePanel.Invalidate();
                state.CurrState = State.MovingOverHeightChange;

			/*
			 * Hatching code
			 */
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Hatching) {
				// With no button down, hovering over a vertical line (equal endpoint X) arms it
				// for hatching and stores it in CurrVertLine.
				if(state.MouseState == MouseButtons.None) { // NO DRAW happening RIGHT NOW
					if(line != null && line.StartPoint.X == line.EndPoint.X) {
                        this.Cursor = Cursors.VSplit;
                        state.CurrState = State.MovingOverVerticalLine;
                        state.CurrVertLine = line;
					} else 
                        state.CurrState = State.Idle;
				} else if (state.MouseState == MouseButtons.Left 
						&& state.CurrState == State.MovingOverVerticalLine) {
                    // The first drag on an armed line creates its hatch at the snapped X; later
                    // drags move the vertical line to the new snapped column.
                    if (state.CurrVertLine.Hatch == null)
                        state.CurrVertLine.setHatch(snapX(e.X), lines);
                    else
                        state.CurrVertLine.StartPoint.X = state.CurrVertLine.EndPoint.X = (int)snapX(e.X);
                    Invalidate(); //this is a terrible hack...
				}
			/*
			 * any other button drawing
			 */
			} else if (state.MouseState != MouseButtons.None
				&& (DrawingToolBar.ToolBar.IconSelected == DrawType.SingleHanded
						|| DrawingToolBar.ToolBar.IconSelected == DrawType.TwoHanded)) {

                // With a button down and a drawing tool active, the rubber band, selection
                // rectangle or selection move follows the pointer.
                userDraw(currMousePoint);
            }

			#region ICON SNAPPING
			else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Crossing) {
                // For each icon tool the first move creates a floating preview icon at the snapped
                // point and adds it as a child control; later moves snap it along the lines.
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("crossing", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
			} else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Gesture) {
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("gesture", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
			} else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Homing) {
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("homing", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
			} else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Marking) {
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("marking", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
			} else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Mental) {
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("mental", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
			} else if (DrawingToolBar.ToolBar.IconSelected == DrawType.Pointing) {
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("pointing", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
            } else if (DrawingToolBar.ToolBar.IconSelected == DrawType.TimeOut) {
                if (state.CurrentlyDraggedIcon == null) {
                    state.CurrentlyDraggedIcon = ActionIcon.getIcon("timeout", Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y)), true, this);
                    this.Controls.Add(state.CurrentlyDraggedIcon);
                }
                else
                    snapIconTo(state.CurrentlyDraggedIcon, currMousePoint);
            } else state.CurrState = State.Idle;
            #endregion
        }

        /// <summary>
        /// Invalidates the old rubber-band area before any change so that the previous frame is
        /// erased, then either moves the selected items or stretches the rubber band to the snapped
        /// pointer.
        /// </summary>
        private void userDraw(Point currMousePoint) {

            state.StretchyLine.InvalidateLine(this);

            if (state.CurrState == State.MovingSelectedItems && 
                    state.MouseState != MouseButtons.Right) {
                selection.MouseMove(currMousePoint);
                Invalidate(); //this is a terrible hack...
            } else {
                state.StretchyLine.EndPoint = snapPoint(currMousePoint.X, currMousePoint.Y);
                helper.adjustDeltaLabel(currMousePoint.X, currMousePoint.Y);
                if (state.MouseState == MouseButtons.Right) {
                    Invalidate(); //this is a terrible hack...
                    Point p = Point.Round(snapPoint(currMousePoint.X, currMousePoint.Y));
                    // During a right drag the selection size is the snapped pointer minus the
                    // anchor, so dragging up or left gives a negative width or height.
                    selection.Size = new Size(p.X - selection.Location.X, p.Y - selection.Location.Y);
                }

            }
        }

        private void delete_Click(object sender, EventArgs e) {
			selection.delete();
        }

        /// <summary>
        /// Icons move only while their own left button is down; the position is taken from the
        /// screen mouse position changed to grid coordinates, because the event coordinates are
        /// relative to the icon.
        /// </summary>
        public void icon_MouseMove(Object sender, MouseEventArgs e) {
            ActionIcon icon = (ActionIcon)sender;
            Point panelPoint = this.PointToClient(Control.MousePosition);
            if (icon.mouseDown == MouseButtons.Left) snapIconTo(icon, panelPoint);
        }

        /// <summary>
        /// Snaps to the grid first, then to the nearest point on any line.
        /// </summary>
        public PointF snapToClosestLine(float X, float Y) {
            return lines.snapToClosest(snapX(X), snapY(Y));
        }

        /// <summary>
        /// On release, the icon is detached from every line. If it has no connector, the nearest
        /// line within 25 px of its centre is used, or else a new default connector is built under
        /// it. The icon is then attached to its connector.
        /// </summary>
        private void icon_MouseUp(Object sender, MouseEventArgs e) {
            
            ActionIcon icon = (ActionIcon)sender;
            if (e.Button == MouseButtons.Left) {
                
                foreach (Line line in lines) {
                    line.removeConnectedObject(icon);
                }
                
                Point panelPoint = this.PointToClient(Control.MousePosition);
                if (icon.Connector == null) {
                    icon.Connector = lines.findClosest(icon.Center.X, icon.Center.Y, 25f);
                if (icon.Connector == null) {
                    // The default connector spans the icon's width plus a quarter column on each
                    // side, at the icon's centre Y, both ends snapped.
                    icon.Connector = new Line(
                        snapPoint((icon.Location.X - WidthDivision/4), icon.Center.Y),
                        snapPoint((icon.Location.X + WidthDivision / 4 + icon.Width), icon.Center.Y),
                            DrawingToolBar.ToolBar.Color, false);
                icon.Connector.DefaultConnector = true;
                // With Shift held and lines present, a joining line runs from the last point of
                // the collection to the new connector's start, using the same hatch rule as in
                // OnMouseUp.
                if (Control.ModifierKeys == Keys.Shift && lines.Count > 0) {
                    PointF p = lines.LastPoint;
                    PointF q = icon.Connector.StartPoint;
                    Color c = DrawingToolBar.ToolBar.Color;
                    bool hatch = ((lines.LastPoint.Y < icon.Connector.StartPoint.Y && lines.LastPoint.Y <= BottomDomLineY)
                            || ((lines.LastPoint.Y > icon.Connector.StartPoint.Y && lines.LastPoint.Y > BottomDomLineY)));
                    addLine(new Line(p, q, c, hatch));
                }
                addLine(icon.Connector);
                    }
                }
                icon.Connector.addConnectedObject(icon);
                    }
                }

        /// <summary>
        /// Delete removes the selected items; the grid only gets key events while focused (see
        /// Grid_MouseEnter).
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Delete) {
                selection.delete();
            }
        }

        /// <summary>
        /// Every drag over the grid is shown as a copy.
        /// </summary>
        protected override void OnDragOver(DragEventArgs drgevent) {
            drgevent.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// When tree nodes are dropped, each selected node that is a file is opened in the
        /// diagram's window; other data is ignored.
        /// </summary>
        protected override void OnDragDrop(DragEventArgs drgevent) {
            base.OnDragDrop(drgevent);
            if (drgevent.Data.GetDataPresent(typeof(FileTreeNode)))
            {
                FileTreeNode originatingNode = (FileTreeNode)drgevent.Data.GetData(typeof(FileTreeNode));
                foreach (FileTreeNode ftn in ((FileTree)originatingNode.TreeListView).SelectedItems)
                {
                    if (ftn.IsFile)
                    {
                        ftn.selectAndView(diagram.Window, diagram, true);
                    }
                }
            }
        }
        protected override void OnDragEnter(DragEventArgs drgevent) {
            base.OnDragEnter(drgevent);
            drgevent.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// A drag leaving the grid discards the floating icon preview from both the child controls
        /// and the icon list.
        /// </summary>
        protected override void OnDragLeave(EventArgs e) {
            base.OnDragLeave(e);
            if (state.CurrentlyDraggedIcon != null) {
                this.Controls.Remove(state.CurrentlyDraggedIcon);
                this.icons.Remove(state.CurrentlyDraggedIcon);
                state.CurrentlyDraggedIcon = null;
            }
        }

        /// <summary>
        /// With Ctrl held, or for a default connector, the icon carries its whole connector line:
        /// the line is moved so that its point under the icon centre goes to the mouse, its start
        /// is re-snapped to the grid, and every icon on it moves by the whole-pixel change of the
        /// start point. Otherwise the icon centre snaps to the nearest line point and the icon
        /// loses its connector.
        /// </summary>
        private void snapIconTo(ActionIcon icon, Point mousePoint) {

            if (icon.Connector != null && 
                ((Control.ModifierKeys == Keys.Control)
                    || icon.Connector.DefaultConnector)) {
                
                PointF newPoint, oldPoint = new PointF(icon.Connector.StartPoint.X, icon.Connector.StartPoint.Y);

                icon.Connector.InvalidateLine(this);
                
                // The second shift corrects the first by the rounding difference, so the line ends
                // on grid points while the icons keep their offsets from it.
                icon.Connector.shift(icon.Connector.snapTo(icon.Center.X, icon.Center.Y), mousePoint);

                newPoint = snapPoint(icon.Connector.StartPoint.X, icon.Connector.StartPoint.Y);
                icon.Connector.shift(icon.Connector.StartPoint, newPoint);

                int changeX = (int)(icon.Connector.StartPoint.X - oldPoint.X);
                int changeY = (int)(icon.Connector.StartPoint.Y - oldPoint.Y);

                foreach (ActionIcon conIcon in icon.Connector.Icons) {
                    conIcon.Location = new Point(conIcon.Location.X + changeX, conIcon.Location.Y + changeY);
                }

            } else {
                PointF newPoint = snapToClosestLine(mousePoint.X, mousePoint.Y);
                icon.Location = new Point((int)Math.Round(newPoint.X - icon.HalfWidth), (int)Math.Round(newPoint.Y - icon.HalfHeight));
                icon.Connector = null;
            }
            // The selection's bounds are refreshed because a moved icon may be part of it.
            selection.invalidate();
            selection.adjust();
            icon.BringToFront();
        }

        private void setTitle(String title) {
            this.title = title;
        }

        /// <summary>
        /// Copies data.Category into the label (the text argument is not read), hooks the label's
        /// handlers, and adds both the label and the text box to the diagram, with the box hidden.
        /// Requires Diagram to be set.
        /// </summary>
        private void setCategory(String text) {
            categoryLabel.Text = data.Category;
            categoryLabel.Top = this.Top + 5;
            categoryLabel.AutoSize = true;
            categoryLabel.MouseDown += new MouseEventHandler(categoryLabel_MouseDown);
            categoryLabel.TextChanged += new EventHandler(categoryLabel_TextChanged);
            categoryLabel.MouseMove += new MouseEventHandler(categoryLabel_MouseMove);
            categoryLabel.MouseLeave += new EventHandler(categoryLabel_MouseLeave);
            categoryLabel.BackColor = Color.Transparent;
            categoryLabel.Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 8);

            diagram.Controls.Add(categoryLabel);
            diagram.Controls.Add(box);

            box.Visible = false;
            
            if (diagram != null) {
                diagram.HorizScroll.BringToFront();
                diagram.VertScroll.BringToFront();
            }

        }

        void categoryLabel_MouseLeave(object sender, EventArgs e) {
            diagram.Window.Cursor = Cursors.Default;
        }

        void categoryLabel_MouseMove(object sender, MouseEventArgs e) {
            if (DrawingToolBar.ToolBar.IconSelected == DrawType.Texting) diagram.Window.Cursor = Cursors.IBeam;
        }

        void categoryLabel_TextChanged(object sender, EventArgs e) {
        }

        /// <summary>
        /// In text mode a left click on the category label opens the text box over it with the same
        /// font, width and text, for in-place editing.
        /// </summary>
        void categoryLabel_MouseDown(object sender, MouseEventArgs e) {
            if (DrawingToolBar.ToolBar.IconSelected == DrawType.Texting && e.Button == MouseButtons.Left) {
                box.Font = categoryLabel.Font;
                box.CurrTextObj = categoryLabel;
                box.Left = categoryLabel.Left;
                box.Top = categoryLabel.Top - 3;
                box.Width = categoryLabel.Width;
                box.Text = categoryLabel.Text;
                box.Show();
                box.BringToFront();
                if (diagram != null) {
                    diagram.HorizScroll.BringToFront();
                    diagram.VertScroll.BringToFront();
                }
            }
        }

        /// <summary>
        /// Turns a pixel X into time, with two columns as time zero and two columns equal to 200
        /// units; integer division truncates. With WidthDivision 14: X = 42 gives 200 * 14 / 28 =
        /// 100; X = 28 gives 0.
        /// </summary>
        public int convertXtoTime(float X) {
            return (int)(200 * (X - 2 * WidthDivision)) / (2 * WidthDivision);
        }

        /// <summary>
        /// Parses with the current culture's number format and throws on text that is not a number.
        /// </summary>
        public float convertTimeToX(string time) {
            return convertTimeToX(float.Parse(time)); 
        }

        /// <summary>
        /// Inverse of convertXtoTime: 100 units per column, offset by two columns. With
        /// WidthDivision 14, time 100 gives 14 + 28 = 42.
        /// </summary>
        public float convertTimeToX(float time) {
            return (time / 100) * WidthDivision + 2*WidthDivision;
        }

        public float convertScopeToY(int intensity, Scope scope, Hand hand) {
            if (hand == Hand.Dominant) {
                if (scope == Scope.Command)
                    return ((numDomCommandIntensities - intensity) * Diagram.HeightDivision) + TopLineY;
                else
                    return bottomDominantIntensityY - (intensity * Diagram.HeightDivision);
            } else {
                if (scope == Scope.Command)
                    return ((TwoHandedGrid)this).BottomY
                            - (((TwoHandedGrid)this).NumNonDomCommandLines - intensity) * Diagram.HeightDivision;                    
                else
                    return ((TwoHandedGrid)this).TopNonDomY + intensity * Diagram.HeightDivision;                    
            }
        }

        /// <summary>
        /// Maps a Y back to an intensity label by its row index r. If 10 &lt; r &lt; 16 the result
        /// is r - 11; if r &gt;= 16 it is r - 16; if r &lt; 6 it is 5 - r; otherwise (6 &lt;= r
        /// &lt;= 10) it is 10 - r. A result of exactly 4 prints "+inf". Examples: r = 12 gives "1",
        /// r = 1 gives "+inf", r = 8 gives "2". Rows that are not whole numbers keep their fraction
        /// in the text.
        /// </summary>
        public String convertYToIntensity(float Y) {
            Y /= Diagram.HeightDivision;
            if (Y > 10 && Y < 16) { Y -= 11; } else if (Y >= 16) { Y -= 16; } else if (Y < 6) { Y = 5 - Y; } else { Y = 10-Y; }
            if (Y == 4) return "+inf";
            else return Y.ToString(); 
        }

        void box_VisibleChanged(object sender, EventArgs e) {
            state.CurrState = State.Idle;
        }

        /// <summary>
        /// Undoes alignTo: the grid goes back to the given left margin plus the scroll offset, and
        /// the recorded shift is cleared.
        /// </summary>
        public void resetAlignment(int leftMargin) {
            isBeingAligned = false;
            this.Left = leftMargin +  diagram.HorizontalScrollOffset;
            state.ShiftVal = 0;
            diagram.Invalidate();
        }
    }
}
