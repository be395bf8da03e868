/*
 * A transparent, double-buffered panel that shows one action's image on a Grid. getIcon picks one
 * of the shared static bitmaps by name and builds the icon. Draggable icons are 16 by 16, get a
 * Delete context menu and mouse handlers, while the others are 30 by 30 drop targets. The grid's
 * GridState.CurrentlyDraggedIcon links the icon to its grid: a left press on the icon that the
 * grid state names hands it to the grid's addIcon. center is kept in parent coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope
{
    public class ActionIcon : Panel
    {

        private Grid container;
        private Bitmap image;
        public bool draggable;
        public MouseButtons mouseDown;
        /// <summary>
        /// Midpoint in parent coordinates, recomputed when Location is set through this class and
        /// again once the constructor has fixed the size.
        /// </summary>
        public Point center;

        protected Pen pen;

        /// <summary>
        /// Line attached to this icon. delete_Click erases it and, if it is a default connector,
        /// removes it from the grid's lines.
        /// </summary>
        public Line Connector = null;
        
        public Grid ContainingGrid
        {
            get { return container; }
            set { container = value; }
        }

        /// <summary>
        /// Hides rather than overrides Control.Location, so center is refreshed only when the
        /// property is set through an ActionIcon reference. Setting Location through a Control or
        /// Panel reference leaves center unchanged.
        /// </summary>
        public new Point Location
        {
            get { return base.Location; }
            set {
                base.Location = value;
                center = new Point(base.Location.X + HalfWidth, 
                    base.Location.Y + HalfHeight);
            }
        }

        public Bitmap Image
        {
            get { return image; }
            set { this.image = value; }
        }

        public Point Center
        {
            get { return center; }
        }


        public int HalfWidth
        {
            get { return this.Width / 2; }
        }

        public int HalfHeight
        {
            get { return this.Height / 2; }
        }

        static public Bitmap marking = Properties.Resources.line3;
        static public Bitmap gesture = Properties.Resources.gesture3;
        static public Bitmap pointing = Properties.Resources.pointing3;
        static public Bitmap crossing = Properties.Resources.crossing4;
        static public Bitmap timeout = Properties.Resources.timeout3;
        static public Bitmap mental = Properties.Resources.mental3;
        static public Bitmap homing = Properties.Resources.homing3;
        static public Bitmap visual = Properties.Resources.visual3;
        static public Bitmap twohanded = Properties.Resources.twohanded;

        /// <summary>
        /// Holds eight of the nine bitmaps above; twohanded is not in this array.
        /// </summary>
        static public Bitmap[] IconImages = {marking,
                                            gesture,
                                            pointing,
                                            crossing,
                                            timeout,
                                            mental,
                                            homing,
                                            visual
                                            };

        public virtual void paintTo(Graphics graphics, int offsetX, int offsetY)
        {
            // Width - 1 and Height - 1 keep the outline inside a box the size of the panel.
            graphics.DrawEllipse(pen, offsetX, offsetY, this.Width - 1, this.Height - 1);
        }

        static public ActionIcon getIcon(string nameIn, Point locationIn, bool draggable, Grid grid)
        {
            ActionIcon icon = null;
            // Matching ignores case and works by substring, in the order below, so the first
            // keyword found wins. A name containing both pointing and homing gets the pointing
            // image. A name with none of the keywords returns null, and the lowercased name
            // becomes the control's Name.
            nameIn = nameIn.ToLower();

            if(nameIn.Contains("pointing"))
                icon = new ActionIcon(nameIn, pointing, locationIn, draggable, grid);
            else if (nameIn.Contains("homing"))
                icon = new ActionIcon(nameIn, homing, locationIn, draggable, grid);
            else if (nameIn.Contains("marking"))
                icon = new ActionIcon(nameIn, marking, locationIn, draggable, grid);
            else if (nameIn.Contains("mental"))
                icon = new ActionIcon(nameIn, mental, locationIn, draggable, grid);
            else if (nameIn.Contains("timeout"))
                icon = new ActionIcon(nameIn, timeout, locationIn, draggable, grid);
            else if (nameIn.Contains("gesture"))
                icon = new ActionIcon(nameIn, gesture, locationIn, draggable, grid);
            else if (nameIn.Contains("visual"))
                icon = new ActionIcon(nameIn, visual, locationIn, draggable, grid);
            else if (nameIn.Contains("crossing"))
                icon = new ActionIcon(nameIn, crossing, locationIn, draggable, grid);
            else if (nameIn.Contains("twohanded"))
                icon = new ActionIcon(nameIn, twohanded, locationIn, draggable, grid);

            return icon;
        }

        public ActionIcon(string nameIn, Bitmap imageIn, Point locationIn, bool draggable, Grid grid)
        {               
            this.container = grid;
            this.pen = new Pen(Color.Black, 1.5f);
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer,
                     true);
            this.draggable = draggable;
            this.mouseDown = MouseButtons.None;
            this.BackColor = Color.Transparent;

            this.Name = nameIn;
            // Location is set before Size, so the center computed here uses the panel's earlier
            // size. It is recomputed once the size is final.
            this.Location = locationIn;

            this.mouseDown = MouseButtons.None;
            if (draggable)
            {
                this.Size = new Size(16, 16);
                center = new Point(Location.X + HalfWidth,
                   Location.Y + HalfHeight);
                // Only draggable icons get mouse handlers; setDraggable builds their context menu.
                this.MouseDown += new MouseEventHandler(ActionIcon_MouseDown);
                this.MouseUp += new MouseEventHandler(ActionIcon_MouseUp);
                setDraggable();
            }
            else
            {
                // Non-draggable icons are 30 by 30 drop targets with no mouse handlers or menu.
                this.AllowDrop = true;
                this.Size = new Size(30, 30);
            }
            // A scaled 16 by 16 copy of the shared static bitmap, so Dispose can release it
            // without touching the bitmap other icons use.
            this.BackgroundImage = new Bitmap(imageIn, new Size(16, 16));
            // Final center for the chosen size: a draggable icon at (40, 60) is 16 by 16, so its
            // center is (48, 68).
            center = new Point(Location.X + HalfWidth,
                    Location.Y + HalfHeight);


        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && BackgroundImage != null)
                BackgroundImage.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Marks the icon draggable and replaces any context menu with a single Delete item.
        /// </summary>
        public void setDraggable()
        {
            draggable = true;
            MenuItem del = new MenuItem("Delete");
            del.Click += new EventHandler(delete_Click);
            ContextMenu = new ContextMenu(new MenuItem[] { del });
        }


        private void ActionIcon_MouseDown(object sender, MouseEventArgs e)
        {
            // The pressed button is kept until MouseUp resets it to None.
            this.mouseDown = e.Button;
            if (draggable)
            {
                if (mouseDown == MouseButtons.Right)
                    this.ContextMenu.Show(this, new Point(e.X, e.Y));
            }
            // A left press on the icon the grid names as currently dragged commits it through
            // addIcon. The dragged-icon slot is then cleared on every press, whatever the button.
            if (container.GridState.CurrentlyDraggedIcon == this && e.Button == MouseButtons.Left)
                container.addIcon(this, true);
            container.GridState.CurrentlyDraggedIcon = null;
        }

        private void ActionIcon_MouseUp(object sender, MouseEventArgs e)
        {
           
                this.mouseDown = MouseButtons.None;
            
        }

        private void delete_Click(object sender, EventArgs e)
        {
            // The connector's area on the parent is repainted before removal. Only a default
            // connector is taken out of the line list, which casts the parent to Grid.
            if (Connector != null)
            {
                Connector.InvalidateLine(this.Parent);
                if (Connector.DefaultConnector)
                    ((Grid)(this.Parent)).Lines.Remove(Connector);
            }
            // The icon is removed from the parent's controls before disposal, so the parent no
            // longer paints it or routes events to it.
            this.Parent.Controls.Remove(this);
            this.Dispose();                      
        }

        
    }
}
