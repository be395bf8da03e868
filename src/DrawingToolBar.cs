/*
 * Provides a single tool strip that picks the active drawing tool and the stroke color for
 * diagrams. One lazily created instance is reached through ToolBar. Assigning Window places it
 * inside a TaxonomyWindow, and that assignment must happen before any tool click, because the
 * click handler reads the window's active MDI child. Clicking a tool button unchecks every other
 * button, resets alignment on an active Diagram and records the matching DrawType in IconSelected,
 * which TwoHandedGrid reads while handling mouse and paint events. The color button instead opens
 * a ColorDialog, whose chosen color is exposed through Color.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope
{
    public class DrawingToolBar : ToolStrip
    {
        private ToolStripButton normal;
        private ToolStripButton twoHanded;
        private ToolStripButton text;
        private ToolStripButton hatch;
        private ToolStripButton align;
        private ToolStripButton crossing;
        private ToolStripButton pointing;
        private ToolStripButton homing;
        private ToolStripButton mental;
        private ToolStripButton marking;
        private ToolStripButton timeout;
        private ToolStripButton gesture;
        /// <summary>
        /// Starts as DrawType.SingleHanded, the enum's first value, which matches the normal button
        /// checked in the constructor, so a plain line can be drawn before any click.
        /// </summary>
        private DrawType iconSelected;
        private TaxonomyWindow window;
        /// <summary>
        /// The dialog's Color is the stroke color handed out by the Color property; colorButton
        /// only shows it as a swatch.
        /// </summary>
        private ToolStripButton colorButton;
        private ColorDialog colorDialog;

        /*set is called from Taxonomy Window which is a member of this class's ActiveMDI Child*/
        /*We are using the Window function to add this menuitem onto the TaxonomyWindow*/
        public TaxonomyWindow Window
        {
            // Adding this toolbar to the window's Controls moves the one shared instance into that
            // window; the value is also kept because DrawingToolBar_ItemClicked consults its
            // ActiveMdiChild.
            set
            {
                this.window = value;
                this.window.Controls.Add(this);
            }
        }

        public Color Color
        {
            get { return colorDialog.Color; }
        }

  
        /// <summary>
        /// Returns the alignment button object itself rather than a DrawType.
        /// </summary>
        public ToolStripButton Align
        {
            get { return align; }
        }


        public DrawType IconSelected
        {
            get { return iconSelected; }
        }

        private static DrawingToolBar toolBar = null;
        private static readonly Object padlock = new Object(); 
        /// <summary>
        /// Builds the one instance on first access; the lock stops two threads from both seeing
        /// null and constructing two toolbars.
        /// </summary>
        public static DrawingToolBar ToolBar
        {
            get
            {
                lock (padlock)
                {
                    if (toolBar == null)
                    {
                        toolBar = new DrawingToolBar();
                    }
                    return toolBar;
                }
            }
        }

        private DrawingToolBar() {

            this.colorDialog = new ColorDialog();
            this.colorDialog.Color = Color.DarkMagenta;

            this.colorDialog.AnyColor = true;
            this.colorDialog.SolidColorOnly = false;
            // Seeds the dialog's custom palette with the default DarkMagenta, so it can be picked
            // again after another color has been chosen.
            this.colorDialog.CustomColors = new int[] { Color.DarkMagenta.ToArgb() };

            // With AutoSize off, the strip keeps a fixed height of 30 pixels, and buttons that do
            // not fit move to the overflow menu.
            this.AutoSize = false;
            this.Height = 30;
            this.Dock = DockStyle.Top;
            this.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;

            normal = new ToolStripButton();
            twoHanded = new ToolStripButton();
            text = new ToolStripButton();
            hatch = new ToolStripButton();
            align = new ToolStripButton();
            crossing = new ToolStripButton();
            pointing = new ToolStripButton();
            homing = new ToolStripButton();
            mental = new ToolStripButton();
            marking = new ToolStripButton();
            timeout = new ToolStripButton();
            gesture = new ToolStripButton();

            this.ImageList = new ImageList();
            this.ImageList.TransparentColor = Color.Transparent;
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.pen);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.twohanded);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.text);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.hatch1);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.alignment1);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.crossing4);

            this.ImageList.Images.Add(ExperiScope.Properties.Resources.line3);

            this.ImageList.Images.Add(ExperiScope.Properties.Resources.mental3);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.homing3);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.pointing3);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.timeout3);
            this.ImageList.Images.Add(ExperiScope.Properties.Resources.gesture3);

            // ImageIndex values refer to images by their insertion order above, so reordering the
            // Add calls would change the picture each button shows; marking, for instance, takes
            // the seventh image added, index 6.
            normal.ImageIndex = 0;
            twoHanded.ImageIndex = 1;
            text.ImageIndex = 2;
            hatch.ImageIndex = 3;
            align.ImageIndex = 4;
            crossing.ImageIndex = 5;
            marking.ImageIndex = 6;
            mental.ImageIndex = 7;
            homing.ImageIndex = 8;
            pointing.ImageIndex = 9;
            timeout.ImageIndex = 10;
            gesture.ImageIndex = 11;
   
            // Both sizes are 25 by 25, so the images are not resized again by the strip after the
            // list has sized them.
            this.ImageList.ImageSize = new Size(25, 25);
            this.ImageScalingSize = new Size(25, 25);

            // Buttons appear left to right in this order, and the color button is appended after
            // them.
            this.Items.AddRange(new ToolStripItem[] { this.normal, this.twoHanded, this.text, this.hatch, this.align, this.crossing, this.marking, this.mental, this.homing, this.pointing, this.timeout, this.gesture });

            // Add Tool tips to the pushbuttons
            this.normal.ToolTipText = "Draw a line";
            // CheckOnClick lets each button toggle its own Checked state; the ItemClicked handler
            // then clears the others, so the tool buttons behave like a radio group.
            this.normal.CheckOnClick = true;

            this.twoHanded.CheckOnClick = true;
            this.twoHanded.ToolTipText = "Draw a two-handed line";

            this.text.CheckOnClick = true;
            this.text.ToolTipText = "Change/Write Text";

            this.hatch.CheckOnClick = true;
            this.hatch.ToolTipText = "Draw a hatch";

            this.align.CheckOnClick = true;

            this.crossing.CheckOnClick = true;
            this.crossing.ToolTipText = "Crossing";

            this.marking.CheckOnClick = true;
            this.marking.ToolTipText = "Marking";

            this.mental.CheckOnClick = true;
            this.mental.ToolTipText = "Mental Preparation";

            this.homing.CheckOnClick = true;
            this.homing.ToolTipText = "Homing";

            this.pointing.CheckOnClick = true;
            this.pointing.ToolTipText = "Pointing";

            this.timeout.CheckOnClick = true;
            this.timeout.ToolTipText = "Timeout";

            this.gesture.CheckOnClick = true;
            this.gesture.ToolTipText = "Gesture";

            // The plain line tool is shown as active at start.
            normal.Select();
            normal.Checked = true;
            colorButton = new ToolStripButton();
            // The swatch starts with the same DarkMagenta as the dialog, so it shows the initial
            // stroke color.
            colorButton.BackColor = Color.DarkMagenta;

            colorButton.Click += new EventHandler(colorButton_Click);
            this.Items.Add(colorButton);

            this.BackColor = System.Windows.Forms.Control.DefaultBackColor;

            // Every item click goes through this handler, including clicks on the color button.
            this.ItemClicked += new ToolStripItemClickedEventHandler(DrawingToolBar_ItemClicked);
        }

        private void colorButton_Click(object sender, EventArgs e)
        {
            // The swatch is updated only when the user confirms the dialog with OK.
            if (this.colorDialog.ShowDialog() == DialogResult.OK)
            {
                colorButton.BackColor = colorDialog.Color;
            }
        }


        /// <summary>
        /// Method called when an icon is selected
        /// </summary>
        private void DrawingToolBar_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // the color button picks a color, not a tool
            if (e.ClickedItem == colorButton)
                return;
            // Runs on each tool change while a Diagram is the active MDI child; a null child or
            // another form type fails the is test and is skipped.
            if (this.window.ActiveMdiChild is Diagram)
                ((Diagram)this.window.ActiveMdiChild).resetAlignment();

            // Every item, colorButton included, is a ToolStripButton, so the cast in the foreach
            // holds; the clicked button is left alone because CheckOnClick has already toggled it.
            foreach (ToolStripButton button in this.Items)
            {
                if (button != e.ClickedItem)
                    button.Checked = false;
            }
            

            // Maps the clicked button to its DrawType. The final else is reached only by the
            // crossing button, because the color button returned earlier and every other button
            // has its own branch.
            if (e.ClickedItem == this.homing)
                iconSelected = DrawType.Homing;
            else if (e.ClickedItem == this.marking)
                iconSelected = DrawType.Marking;
            else if (e.ClickedItem == this.gesture)
                iconSelected = DrawType.Gesture;
            else if (e.ClickedItem == this.align)
                iconSelected = DrawType.Aligning;
            else if (e.ClickedItem == this.pointing)
                iconSelected = DrawType.Pointing;
            else if (e.ClickedItem == this.hatch)
                iconSelected = DrawType.Hatching;
            else if (e.ClickedItem == this.normal)
                iconSelected = DrawType.SingleHanded;
            else if (e.ClickedItem == this.text)
                iconSelected = DrawType.Texting;
            else if (e.ClickedItem == this.twoHanded)
                iconSelected = DrawType.TwoHanded;
            else if (e.ClickedItem == this.timeout)
                iconSelected = DrawType.TimeOut;
            else if (e.ClickedItem == this.mental)
                iconSelected = DrawType.Mental;
            else
                iconSelected = DrawType.Crossing;

        }



    }
}
