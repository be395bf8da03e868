/*
 * Replays user actions for the tests. It keeps one lazily created main window shared by every
 * test, and it wraps reflection to read, write and call non-public members. On top of these it
 * builds menu clicks, toolbar clicks, mouse drags, a drawn sample grid and an import. Import
 * repeats the steps of the import menu after its dialogs and keeps pumping messages until the
 * parse thread ends, so callers get a finished tree. Because the window and the toolbar are
 * shared, each test sees whatever state the previous one left.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ExperiScope.Tests
{
    /// <summary>Joins the parts the way the program's menu handlers do.</summary>
    public static class Helpers
    {
        /// <summary>
        /// The folder named data next to the test assembly, holding the sample logs.
        /// </summary>
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        /// <summary>
        /// Each call creates a new folder with a random name under the system temp path, so tests
        /// never write into each other's files. Nothing here deletes it.
        /// </summary>
        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Stays null until the first read of Window. There is no locking, which holds up only
        /// because the assembly attribute in StartTests turns off parallel test runs.
        /// </summary>
        private static TaxonomyWindow window;

        /// <summary>The main window, one for all tests as in the program.</summary>
        public static TaxonomyWindow Window
        {
            get
            {
                if (window == null)
                {
                    window = new TaxonomyWindow();
                    window.Show();
                }
                return window;
            }
        }

        public static Diagram LastDiagram
        {
            // Returns the most recently added diagram, which menu handlers such as
            // menuOneHanded_Click append to the window's diagrams list.
            get { return (Diagram)Window.diagrams[Window.diagrams.Count - 1]; }
        }

        /// <summary>What File > Import does after its two dialogs.</summary>
        public static TaxonomyWindow Import(string folder, string structureFile)
        {
            TaxonomyWindow window = Window;
            FileTree tree = new FileTree(window, folder);
            // The window's private tree field is set by reflection before addFileTree, since the
            // window reads it later through its Tree property.
            Set(window, "tree", tree);
            window.addFileTree(tree);
            tree.SaveFileLocation = structureFile;
            GeneralParser parser = new GeneralParser(window, folder);
            // The parser's process method runs on its own thread. The progress dialog is handed
            // that thread so its cancel button can stop it.
            Thread parseThread = new Thread(new ThreadStart(parser.process));
            ProgressDialog progressDialog = new ProgressDialog(parseThread);
            Set(window, "progressDialog", progressDialog);
            progressDialog.MdiParent = window;
            progressDialog.Show();
            parseThread.Start();
            // DoEvents keeps the test thread's message loop running while the parser works, so
            // messages it posts to the window get handled. The extra call after the thread ends
            // drains anything posted last.
            while (parseThread.IsAlive)
                Application.DoEvents();
            Application.DoEvents();
            return window;
        }

        /// <summary>
        /// Walks the path one level at a time. At each level it keeps the last child whose text
        /// matches, because the loop does not stop at the first, and throws if none matches. An
        /// empty path returns null.
        /// </summary>
        public static FileTreeNode Find(TreeListViewItemCollection nodes, params string[] path)
        {
            FileTreeNode found = null;
            foreach (string text in path)
            {
                found = null;
                foreach (FileTreeNode node in nodes)
                    if (node.Text == text)
                        found = node;
                Assert(found != null, "no node " + text);
                nodes = found.Items;
            }
            return found;
        }

        private static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new Exception(message);
        }

        public static void Set(object target, string field, object value)
        {
            // GetField looks only at the runtime type and its non-public instance fields. A
            // misspelled name returns null, and the chained SetValue or GetValue then throws
            // NullReferenceException.
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static object Call(object target, Type type, string method, params object[] args)
        {
            // The method is looked up on the given type, not the target's runtime type, so a
            // protected handler declared on a base class, such as Control.OnMouseDown, can be
            // invoked on a derived control.
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }

        public static object Get(object target, string field)
        {
            return target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>A click on a menu item of the main window, by its handler.</summary>
        public static void Menu(TaxonomyWindow window, string handler)
        {
            // Menu handlers receive a null sender and EventArgs.Empty.
            Call(window, typeof(TaxonomyWindow), handler, null, EventArgs.Empty);
        }

        /// <summary>A click on the drawing toolbar's button number index.</summary>
        public static void Tool(int index)
        {
            DrawingToolBar bar = DrawingToolBar.ToolBar;
            Call(bar, typeof(DrawingToolBar), "DrawingToolBar_ItemClicked", bar, new ToolStripItemClickedEventArgs(bar.Items[index]));
        }

        public static void Mouse(Control control, Type type, string handler, MouseButtons button, int x, int y)
        {
            // Builds a single click at (x, y) with no wheel movement.
            Call(control, type, handler, new MouseEventArgs(button, 1, x, y, 0));
        }

        /// <summary>Presses a button of the mouse at from, moves it to to and lets go.</summary>
        public static void Drag(Grid grid, MouseButtons button, int fromX, int fromY, int toX, int toY)
        {
            // Only one move is sent between press and release, so the grid sees just the end
            // point. Tests that need intermediate moves call Mouse themselves.
            Mouse(grid, typeof(Grid), "OnMouseDown", button, fromX, fromY);
            Mouse(grid, typeof(Grid), "OnMouseMove", button, toX, toY);
            Mouse(grid, typeof(Grid), "OnMouseUp", button, toX, toY);
        }

        /// <summary>View > Add Diagram > Single Handed, then three lines and a pointing icon drawn with the toolbar.</summary>
        public static Grid DrawnGrid(TaxonomyWindow window)
        {
            Menu(window, "menuOneHanded_Click");
            Grid grid = LastDiagram.Grids[0];
            Tool(0);
            Drag(grid, MouseButtons.Left, 56, 90, 126, 90);
            Drag(grid, MouseButtons.Left, 126, 90, 126, 60);
            Drag(grid, MouseButtons.Left, 126, 60, 196, 60);
            // With button 9 the icon is picked up by hovering at (90,88), two pixels above the
            // first line. A left press at (8,8), in the icon's own coordinates, drops it. Tool(0)
            // then puts the line tool back for the caller.
            Tool(9);
            Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.None, 90, 88);
            Mouse(grid, typeof(Grid), "OnMouseMove", MouseButtons.None, 91, 88);
            ActionIcon icon = grid.GridState.CurrentlyDraggedIcon;
            Mouse(icon, typeof(Control), "OnMouseDown", MouseButtons.Left, 8, 8);
            Tool(0);
            return grid;
        }
    }
}
