/*
 * xUnit tests that import sample logs through Helpers, open patterns and logs in diagrams, and
 * check what the grids hold and draw. They cover viewing one-handed and two-handed patterns,
 * hiding a speed graph from the grid menu, closing a diagram, stacking two logs with polygons
 * between them and painting them for print, aligning a grid to a ruler bar, and scrolling. Several
 * tests write altered copies of a sample log into a temporary folder and import that instead;
 * private members are reached through Helpers by name.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ExperiScope.Tests
{
    public class DiagramTests
    {
        private static TaxonomyWindow Imported()
        {
            // Each call imports the sample data into a new structure file in a fresh temporary
            // folder.
            return Helpers.Import(Helpers.Data, Path.Combine(Helpers.TempFolder(), "structure.xml"));
        }

        [Fact]
        public void ViewingAPatternDrawsItsDevicesLinesIconsEventsAndSpeedGraph()
        {
            TaxonomyWindow window = Imported();
            FileTreeNode pattern = Helpers.Find(window.Tree.Items, "menu", "marking", "correct", "kpkvlrrv");
            pattern.selectAndView(window, new Diagram(), false);

            // A one-handed pattern gives exactly one plain Grid, whose diagram is registered in
            // the window's list.
            Grid grid = Assert.Single(pattern.GridsShown);
            Assert.False(grid is TwoHandedGrid);
            Assert.Contains(grid.Diagram, window.diagrams.ToArray());
            Assert.Equal("kpkvlrrv", grid.Title);
            Assert.Equal("pen", Assert.Single(grid.Devices).Name);
            Assert.True(grid.Lines.Count >= 6);
            // The first two icons come in this order.
            Assert.Equal(new[] { "pointing", "marking" }, new[] { grid.Icons[0].Name, grid.Icons[1].Name });
            Assert.Single(grid.SpeedGraphs);
            Assert.Same(pattern, grid.Data.MatchingNode);

            // The first child under the error category.
            FileTreeNode error = (FileTreeNode)Helpers.Find(window.Tree.Items, "menu", "marking", "error").Items[0];
            error.selectAndView(window, new Diagram(), false);
            Assert.Equal("wrong item", error.GridsShown[0].SpecialEvents[0].Text);

            FileTreeNode twoHanded = Helpers.Find(window.Tree.Items, "palette", "toolglass", "correct", "kk2hrr");
            twoHanded.selectAndView(window, new Diagram(), false);
            Grid two = twoHanded.GridsShown[0];
            Assert.True(two is TwoHandedGrid);
            Assert.Equal(2, two.Devices.Count);
            Assert.Contains(two.Lines.Lines, line => line is TwoHandedLine);

            // one row of the device key for each device, 20 pixels apart
            Bitmap key = new Bitmap(100, two.DeviceKey.Height);
            using (Graphics graphics = Graphics.FromImage(key))
                two.DeviceKey.paintTo(graphics, 0, 0);
            // Pixels are sampled at x = 15 on rows y = 5 and y = 25: the first device's row is
            // green, the second's red.
            Assert.Equal(new[] { Color.Green.ToArgb(), Color.Red.ToArgb() },
                new[] { key.GetPixel(15, 5).ToArgb(), key.GetPixel(15, 25).ToArgb() });

            // a third trial with a later command and a higher speed: the averaged times fall on
            // the 50 ms ticks, the averaged speeds keep their fractions
            string folder = Helpers.TempFolder();
            string log = File.ReadAllText(Path.Combine(Helpers.Data, "menu_marking_user1.xml"));
            // Three copies of one log: the second differs only by id, the third also by a time of
            // 350 in place of 300 and a y_value of 41 in place of 40.
            File.WriteAllText(Path.Combine(folder, "1.xml"), log);
            File.WriteAllText(Path.Combine(folder, "2.xml"), log.Replace("id=\"1\"", "id=\"2\""));
            File.WriteAllText(Path.Combine(folder, "3.xml"), log.Replace("id=\"1\"", "id=\"3\"").Replace("time=\"300\"", "time=\"350\"").Replace("y_value=\"40\"", "y_value=\"41\""));
            window = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml"));
            pattern = Helpers.Find(window.Tree.Items, "menu", "marking", "correct", "kpkvlrrv");
            pattern.selectAndView(window, new Diagram(), false);
            grid = pattern.GridsShown[0];
            // Every line starts a whole number of half WidthDivisions past 2 WidthDivisions; with
            // a WidthDivision of 20, starts may be 40, 50, 60 and so on.
            Assert.All(grid.Lines.Lines, line => Assert.Equal(0, (line.StartPoint.X - 2 * grid.WidthDivision) % (grid.WidthDivision / 2f)));
            SpeedGraph speed = grid.SpeedGraphs[0];
            // Speed points are scaled so the largest raw speed reaches DominantHeight above
            // BottomDomLineY: with a top of 40, a raw speed of 20 and a DominantHeight of 100, the
            // point sits 50 above that line, checked to 3 decimals.
            float top = speed.RawPoints.Max(point => point.Y);
            for (int i = 0; i < speed.Points.Count; i++)
                Assert.Equal(grid.BottomDomLineY - speed.RawPoints[i].Y / top * grid.DominantHeight, speed.Points[i].Y, 3);
        }

        [Fact]
        public void TheGridMenuHidesTheSpeedGraphOfTheDeviceItNames()
        {
            string folder = Helpers.TempFolder();
            string log = File.ReadAllText(Path.Combine(Helpers.Data, "menu_marking_user1.xml"));
            int graph = log.IndexOf("  <graph_data");
            // Inserts before the first graph_data a copy of everything from there on, renamed from
            // pen to pen3 and without the closing command_diagram tag so the file keeps just one,
            // and declares pen3 as a dominant device.
            File.WriteAllText(Path.Combine(folder, "pens.xml"), log.Insert(graph, log.Substring(graph).Replace("\"pen\"", "\"pen3\"").Replace("</command_diagram>", ""))
                .Replace("<devices>", "<devices><pen3 hand=\"dominant\" start_intensity=\"0\" color=\"Green\"/>"));
            TaxonomyWindow window = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml"));
            FileTreeNode pattern = Helpers.Find(window.Tree.Items, "menu", "marking", "correct", "kpkvlrrv");
            pattern.selectAndView(window, new Diagram(), false);
            Grid grid = pattern.GridsShown[0];
            Assert.Equal(2, grid.SpeedGraphs.Count);

            foreach (string name in new[] { "pen", "pen3" })
            {
                // hideGraph_Click is called by reflection with a menu item whose text names the
                // device; the Show item afterwards restores it, so each pass begins with both
                // graphs shown.
                Helpers.Call(grid, typeof(Grid), "hideGraph_Click", new MenuItem("Hide " + name + " Speed Graph"), EventArgs.Empty);
                // Only the named device's graph stops painting.
                Assert.Equal(new[] { name }, grid.SpeedGraphs.Where(speed => !speed.AllowPaint).Select(speed => speed.Device.Name));
                Helpers.Call(grid, typeof(Grid), "hideGraph_Click", new MenuItem("Show " + name + " Speed Graph"), EventArgs.Empty);
            }
        }

        [Fact]
        public void ClosingADiagramLetsItsNodeOpenItAnew()
        {
            TaxonomyWindow window = Imported();
            FileTreeNode log = (FileTreeNode)Helpers.Find(window.Tree.Items, "menu", "marking", "correct", "kpkvlrrv", "user=1").Items[0];
            log.selectAndView(window, new Diagram(), false);
            Grid first = log.GridsShown[0];
            // Viewing the same log a second time reuses its grid.
            log.selectAndView(window, new Diagram(), false);
            Assert.Same(first, Assert.Single(log.GridsShown));

            first.Diagram.Close();
            // Closing empties the node's GridsShown and takes the diagram out of the window's
            // list, so the next view builds a new grid.
            Assert.Empty(log.GridsShown);
            Assert.DoesNotContain(first.Diagram, window.diagrams.ToArray());
            log.selectAndView(window, new Diagram(), false);
            Assert.NotSame(first, Assert.Single(log.GridsShown));

            // a diagram made before there is any tree
            FileTree tree = window.Tree;
            // The private tree field is cleared by reflection and put back in finally, so later
            // steps still have the tree.
            Helpers.Set(window, "tree", null);
            try
            {
                Helpers.Menu(window, "menuOneHanded_Click");
                Diagram diagram = Helpers.LastDiagram;
                bool closed = false;
                // The flag shows that Close runs through to FormClosed even with no tree.
                diagram.FormClosed += delegate { closed = true; };
                diagram.Close();
                Assert.True(closed);
                Assert.DoesNotContain(diagram, window.diagrams.ToArray());
            }
            finally
            {
                Helpers.Set(window, "tree", tree);
            }
        }

        [Fact]
        public void ComparedTwoHandedLogsStackWithPolygonsBetweenAndPaintForPrinting()
        {
            TaxonomyWindow window = Imported();
            FileTreeNode pattern = Helpers.Find(window.Tree.Items, "palette", "toolglass", "correct", "kk2hrr");
            Diagram diagram = new Diagram();
            // Both logs are viewed into the same diagram, which stacks their grids.
            foreach (string user in new[] { "user=1", "user=2" })
                ((FileTreeNode)Helpers.Find(pattern.Items, user).Items[0]).selectAndView(window, diagram, true);

            Assert.Equal(2, diagram.Grids.Count);
            Grid top = diagram.Grids[0], bottom = diagram.Grids[1];
            Assert.True(bottom.Top > top.Bottom);

            Bitmap page = new Bitmap(1400, 700);
            using (Graphics graphics = Graphics.FromImage(page))
            {
                graphics.Clear(Color.White);
                diagram.paintTo(graphics, 0, 0, 1400);
            }
            // the first grid's title sits at the top of the page, the polygons fill the gap under it
            int gapTop = 35 + top.Height, gapBottom = bottom.Top - top.Top + 35;
            // paintTo puts the first title band at y = 0, so the first grid spans 35 to 35 + its
            // height, and the gap below it ends at the second grid's top, measured from the first
            // grid's top, plus 35; light gray is expected in the gap, light blue within the first
            // grid and red below the gap.
            Assert.True(Count(page, Color.LightGray, gapTop, gapBottom) > 100);
            Assert.True(Count(page, Color.LightBlue, 35, gapTop) > 100);
            Assert.True(Count(page, Color.Red, gapBottom, page.Height) > 50);

            // a scale painted lower is the same scale, moved down
            ScalePanel scale = bottom.ScalePanel;
            // Both bitmaps are 10 pixels taller than the panel; painting at y = 10 must give the
            // same pixels 10 rows lower, compared on all but the panel's last 30 rows.
            Bitmap atTop = new Bitmap(80, scale.Height + 10), lower = new Bitmap(80, scale.Height + 10);
            using (Graphics graphics = Graphics.FromImage(atTop))
                scale.PaintTo(graphics, 0, 0);
            using (Graphics graphics = Graphics.FromImage(lower))
                scale.PaintTo(graphics, 0, 10);
            for (int y = 0; y < scale.Height - 30; y++)
                for (int x = 0; x < 80; x++)
                    Assert.Equal(atTop.GetPixel(x, y), lower.GetPixel(x, y + 10));
        }

        private static int Count(Bitmap page, Color color, int fromY, int toY)
        {
            // Counts exact ARGB matches across the full width, from row fromY up to but not
            // including toY.
            int count = 0;
            for (int y = fromY; y < toY; y++)
                for (int x = 0; x < page.Width; x++)
                    if (page.GetPixel(x, y).ToArgb() == color.ToArgb())
                        count++;
            return count;
        }

        [Fact]
        public void AligningShiftsAGridToTheRulerBarUntilAnotherToolIsClicked()
        {
            TaxonomyWindow window = Helpers.Window;
            Helpers.Menu(window, "menuOneHanded_Click");
            Diagram diagram = Helpers.LastDiagram;
            Grid grid = diagram.Grids[0];

            // Tool 4 is chosen, then the ruler gets a move and a left press at x = 200, as the
            // mouse would send them.
            Helpers.Tool(4);
            Helpers.Mouse(diagram.Ruler, typeof(Ruler), "OnMouseMove", MouseButtons.None, 200, 5);
            Helpers.Mouse(diagram.Ruler, typeof(Ruler), "OnMouseDown", MouseButtons.Left, 200, 5);
            // The bar lands on a ruler tick: 197 for a press at 200.
            Assert.Equal(197, diagram.StationaryAlignmentX);

            // what a shift-click at x = 100 on the grid does
            grid.alignTo(100);
            // The grid's left edge ends 98 pixels left of the bar.
            Assert.Equal(197 - 98, grid.Left);

            Helpers.Tool(0);
            // Choosing tool 0 undoes the alignment: the grid is back at the 50-pixel margin and
            // the bar is gone.
            Assert.Equal(50, grid.Left);
            Assert.Equal(-1, diagram.StationaryAlignmentX);

            // the next ruler click sets a bar again, at the nearer tick
            Helpers.Tool(4);
            Helpers.Mouse(diagram.Ruler, typeof(Ruler), "OnMouseMove", MouseButtons.None, 202, 5);
            Helpers.Mouse(diagram.Ruler, typeof(Ruler), "OnMouseDown", MouseButtons.Left, 202, 5);
            Assert.Equal(204, diagram.StationaryAlignmentX);
        }

        [Fact]
        public void ScrollingMovesTheGridsWithTheirDeviceKeysBesideThem()
        {
            Helpers.Menu(Helpers.Window, "menuTwoHanded_Click");
            Diagram diagram = Helpers.LastDiagram;
            // 200 pixels tall, so the grids overflow and the vertical bar can move.
            diagram.Height = 200;
            Grid grid = diagram.Grids[0];
            Point start = grid.Location;

            // Setting Value raises ValueChanged, which shifts the controls; the key follows its
            // grid through grid_Moved.
            diagram.HorizScroll.Value = 100;
            diagram.VertScroll.Value = 30;
            Assert.Equal(new Point(start.X - 100, start.Y - 30), grid.Location);
            Assert.Equal(new Point(grid.Right + 10, grid.Top + Diagram.HeightDivision), grid.DeviceKey.Location);
        }
    }
}
