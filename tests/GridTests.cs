/*
 * Drives diagram grids the way a user would, through Helpers, which call the grid's protected
 * mouse and key handlers and the toolbar's click handler by reflection on the one shared main
 * window. The tests then check line coordinates, icons, events, selection, hatching and resizing.
 * Each test adds a fresh diagram through a menu handler and works on the first grid of the last
 * diagram. The drawing toolbar is reached through the static DrawingToolBar.ToolBar, so its
 * selected tool and colour carry from one test to the next. That is why tests that switch tools
 * put button 0 back before they end.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace ExperiScope.Tests
{
    public class GridTests
    {
        [Fact]
        public void AddDiagramOpensAnEmptySingleOrTwoHandedGrid()
        {
            TaxonomyWindow window = Helpers.Window;
            Helpers.Menu(window, "menuOneHanded_Click");
            // The single-handed grid is read now because the second menu call makes LastDiagram
            // return the new two-handed diagram instead.
            Grid single = Helpers.LastDiagram.Grids[0];
            Helpers.Menu(window, "menuTwoHanded_Click");

            Assert.False(single is TwoHandedGrid);
            Assert.Equal("Click To Set Title", single.Title);
            Assert.Equal("Click To Set Category", single.CategoryLabel.Text);
            Assert.Equal(0, single.Lines.Count);
            Assert.True(Helpers.LastDiagram.Grids[0] is TwoHandedGrid);
        }

        [Fact]
        public void ToolsDrawLinesPlaceIconsOnTheirLineAndWriteEvents()
        {
            TaxonomyWindow window = Helpers.Window;
            // DrawnGrid draws three joined lines, (56,90)-(126,90), (126,90)-(126,60) and
            // (126,60)-(196,60), and drops a pointing icon near (90,88), just above the first
            // line.
            Grid grid = Helpers.DrawnGrid(window);

            Assert.Equal(3, grid.Lines.Count);
            Assert.Equal(new PointF(56, 90), grid.Lines[0].StartPoint);
            Assert.Equal(new PointF(126, 90), grid.Lines[0].EndPoint);
            ActionIcon icon = Assert.Single(grid.Icons);
            Assert.Equal("pointing", icon.Name);
            Assert.Same(grid.Lines[0], icon.Connector);
            Assert.Contains(icon, grid.Lines[0].Icons.ToArray());

            // With button 2, one left press at (300,50) is expected to add a special event with
            // the default text "New Event". Tool(0) then restores the line tool for the steps
            // below.
            Helpers.Tool(2);
            Helpers.Mouse(grid, typeof(Grid), "OnMouseDown", MouseButtons.Left, 300, 50);
            Assert.Equal("New Event", grid.SpecialEvents[0].Text);
            Helpers.Tool(0);

            // the color button picks a color and keeps the tool
            Helpers.Tool(DrawingToolBar.ToolBar.Items.Count - 1);
            // The colour button is the last item, found by Items.Count - 1. The selected tool
            // stays the single-handed one chosen by Tool(0) above.
            Assert.Equal(DrawType.SingleHanded, DrawingToolBar.ToolBar.IconSelected);

            // a line up from the other hand into the task rows, ending where a command line starts:
            // the attention shift is marked over the dominant hand
            Helpers.Menu(window, "menuTwoHanded_Click");
            Grid two = Helpers.LastDiagram.Grids[0];
            // Two drags: a horizontal line at y 45 from x 126 to 196, and a vertical line going up
            // at x 126 from y 150 to y 90.
            Helpers.Drag(two, MouseButtons.Left, 126, 45, 196, 45);
            Helpers.Drag(two, MouseButtons.Left, 126, 150, 126, 90);
            // The grid is painted into a bitmap of its own size so one pixel, (121,20), can be
            // read back. Colours are compared by ToArgb because a read pixel is never a named
            // Color, so comparing the Color values directly would fail.
            Bitmap painted = new Bitmap(two.Width, two.Height);
            using (Graphics graphics = Graphics.FromImage(painted))
                two.PaintTo(graphics, 0, 0);
            Assert.Equal(Color.LightBlue.ToArgb(), painted.GetPixel(121, 20).ToArgb());
        }

        [Fact]
        public void HatchingAVerticalLineFillsToTheMouseAndAClickTakesItBack()
        {
            // The shared toolbar's colour dialog is set to white through its private field. The
            // finally block sets it to DarkMagenta and reselects tool 0 so later tests start from
            // that state.
            ColorDialog colors = (ColorDialog)Helpers.Get(DrawingToolBar.ToolBar, "colorDialog");
            colors.Color = Color.White;
            try
            {
                Grid grid = Helpers.DrawnGrid(Helpers.Window);
                Line vertical = grid.Lines[1];
                Helpers.Tool(3);
                // Hover, press and a one-pixel move at (126,75), the middle of the vertical line
                // from y 90 to 60, start a hatch. Its second connected line is captured before
                // mouse-up because the release is expected to clear both hatches and leave the
                // line count at 3.
                Helpers.Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.None, 126, 75);
                Helpers.Mouse(grid, typeof(Grid), "OnMouseDown", MouseButtons.Left, 126, 75);
                Helpers.Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.Left, 127, 75);
                Line second = vertical.Hatch.SecondConnected;
                Helpers.Mouse(grid, typeof(Grid), "OnMouseUp", MouseButtons.Left, 127, 75);
                Assert.Null(vertical.Hatch);
                Assert.Null(second.Hatch);
                Assert.Equal(3, grid.Lines.Count);

                Helpers.Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.None, 126, 75);
                // A real drag to x 168 keeps the hatch: its second line starts at the mouse x and
                // the grid gains a fourth line.
                Helpers.Drag(grid, MouseButtons.Left, 126, 75, 168, 75);
                Assert.Equal(168, vertical.Hatch.SecondConnected.StartPoint.X);
                Assert.Equal(4, grid.Lines.Count);
            }
            finally
            {
                colors.Color = Color.DarkMagenta;
                Helpers.Tool(0);
            }
        }

        [Fact]
        public void RightDragSelectsAndDeleteRemovesTheSelection()
        {
            TaxonomyWindow window = Helpers.Window;
            Grid grid = Helpers.DrawnGrid(window);
            ActionIcon icon = grid.Icons[0];

            // dragged up and left, round the first two lines and the icon only
            Helpers.Drag(grid, MouseButtons.Right, 130, 95, 40, 50);
            Helpers.Call(grid, typeof(Grid), "OnKeyDown", new KeyEventArgs(Keys.Delete));

            Line left = Assert.Single(grid.Lines.Lines);
            Assert.Equal(196, left.EndPoint.X);
            Assert.Empty(grid.Icons);
            // The icon must be gone from the grid's child controls as well as from its Icons list.
            Assert.False(grid.Controls.Contains(icon));
        }

        [Fact]
        public void DraggingInsideTheSelectionMovesItSnappedWithTheIcon()
        {
            TaxonomyWindow window = Helpers.Window;
            Grid grid = Helpers.DrawnGrid(window);
            Point icon = grid.Icons[0].Location;

            // The right drag boxes all three lines and the icon. The left drag inside the box
            // moves them 28 pixels right: start 56 + 28 = 84, end 196 + 28 = 224, with y unchanged
            // at 90 and 60.
            Helpers.Drag(grid, MouseButtons.Right, 40, 50, 220, 100);
            Helpers.Drag(grid, MouseButtons.Left, 100, 75, 128, 75);

            Assert.Equal(new PointF(84, 90), grid.Lines[0].StartPoint);
            Assert.Equal(new PointF(224, 60), grid.Lines[2].EndPoint);
            Assert.Equal(new Point(icon.X + 28, icon.Y), grid.Icons[0].Location);
        }

        [Fact]
        public void DraggingTheRightEdgeResizesTheGridAndMovesItsKey()
        {
            TaxonomyWindow window = Helpers.Window;
            Helpers.Menu(window, "menuOneHanded_Click");
            Grid grid = Helpers.LastDiagram.Grids[0];

            // the edge follows the mouse as long as each move stays near it
            Helpers.Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.None, 998, 60);
            // The press at x 998 grabs the right edge. The loop then sends 100 moves, two pixels
            // apart, from 1002 to 1200, and the width is expected to end at 1200 with the device
            // key 10 pixels past the grid's right side.
            Helpers.Mouse(grid, typeof(Grid), "OnMouseDown", MouseButtons.Left, 998, 60);
            for (int x = 1002; x <= 1200; x += 2)
                Helpers.Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.Left, x, 60);
            Helpers.Mouse(grid, typeof(Grid), "OnMouseUp", MouseButtons.Left, 1200, 60);

            Assert.Equal(1200, grid.Width);
            Assert.Equal(grid.Right + 10, grid.DeviceKey.Left);
        }
    }
}
