/*
 * The main MDI window of the program. The constructor builds the status strip, the shared tool box
 * and the menus, and then the menu handlers drive everything else. Import picks a data directory
 * and an output file, shows a FileTree for it in a left-hand panel, and runs a GeneralParser on a
 * background thread while a ProgressDialog is shown. Open loads a compiled xml file into a
 * FileTree instead. Diagrams are opened as MDI children and tracked in the diagrams list. The tree
 * field always holds the most recently loaded tree, and that tree is the one Export and
 * removeDiagram use.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml.Serialization;


#endregion

namespace ExperiScope
{
    /// <summary>The main form of the application.</summary>
    public class TaxonomyWindow : Form
    {
        /// <summary>
        /// Size the constructor gives the window.
        /// </summary>
        public const int
            DEFAULT_WIDTH = 1024,
            DEFAULT_HEIGHT = 768;

        private PrinterUtility printerUtility;
        private FileOpenSetup fileOpen;
        private SaveFile fileSave;
        private FileTree tree;
        private ContainerControl leftHandContainer;
        private ContainerControl fileTreeContainer;
        private StatusStrip statusStrip;

        /// <summary>
        /// The Diagram children currently open. addDiagram adds to this list and removeDiagram
        /// takes from it, so a diagram shown some other way is not tracked here.
        /// </summary>
        public ArrayList diagrams;
        /// <summary>
        /// Replaced by a new dialog on each import and null until the first import, so callers of
        /// the ProgressDialog property must allow for null.
        /// </summary>
        private ProgressDialog progressDialog;
        public System.Collections.Hashtable data;
        public ProgressDialog ProgressDialog
        {
            get { return progressDialog; }
        }

        public StatusStrip StatusStrip
        {
            get { return statusStrip; }
        }


        public FileTree Tree
        {
            get { return tree; }
        }
        #region Constructor
        public TaxonomyWindow()
        {
            AllowDrop = true;
            AutoValidate = AutoValidate.EnablePreventFocusChange;
            statusStrip = new StatusStrip();
            this.statusStrip.Dock = System.Windows.Forms.DockStyle.Bottom;
            Controls.Add(StatusStrip);
            HScroll = true;
            VScroll = true;
            // Reserves the height of a horizontal scroll bar at the bottom so the scroll bar
            // doesn't cover the docked content.
            Padding = new Padding(0, 0, 0, SystemInformation.HorizontalScrollBarHeight);
            // Makes this form the parent for diagrams and the progress dialog, which both set
            // MdiParent to this window.
            IsMdiContainer = true;
            diagrams = new ArrayList();
            printerUtility = new PrinterUtility();
            // ToolBox.toolBox is one static instance shared by the whole program; it is placed at
            // a fixed point and the View menu shows it again.
            ToolBox.toolBox.Location = new Point(900, 60);
            ToolBox.toolBox.Width = 35;
            Controls.Add(ToolBox.toolBox);
            Size = new Size(DEFAULT_WIDTH, DEFAULT_HEIGHT);
            Text = "ExperiScope";
            // The menus are built before the open and save helpers exist; none of the handlers run
            // until the form is on screen, so this order works.
            initializeMenus();
            fileOpen = new FileOpenSetup(this);
            fileSave = new SaveFile();
            DrawingToolBar.ToolBar.BringToFront();
            DrawingToolBar.ToolBar.Window = this;
            // Turns off the check that throws when a control is used from a thread other than the
            // one that created it. A control touched from another thread, such as the parse thread
            // started in buildTree, then raises no exception.
            Control.CheckForIllegalCrossThreadCalls = false;
        }

        /// <summary>
        /// Shows an already built tree in the left panel. Unlike the string overload, it does not
        /// assign the tree field, so buildTree and menuOpen_Click assign it themselves.
        /// </summary>
        public void addFileTree(FileTree tree)
        {
            tree.Dock = DockStyle.Fill;
            Splitter splitter = null;
            // The left panel, its splitter and the inner tree container are built lazily on the
            // first call and reused after that.
            if (leftHandContainer == null)
            {
                leftHandContainer = new ContainerControl();
                leftHandContainer.Dock = DockStyle.Left;
                leftHandContainer.Width = 385;
                leftHandContainer.Dock = DockStyle.Left;

                splitter = new Splitter();
                splitter.Dock = DockStyle.Left;
                splitter.BackColor = DefaultBackColor;

                // WinForms lays out docked controls in reverse order of adding. Adding the
                // splitter first therefore puts the container at the far left, with the splitter
                // on its right edge where it can resize the panel.
                Controls.Add(splitter);
                Controls.Add(leftHandContainer);

                fileTreeContainer = new ContainerControl();
                fileTreeContainer.Height = tree.Height;
                fileTreeContainer.Dock = DockStyle.Fill;
                leftHandContainer.Controls.Add(fileTreeContainer);
            }
            // Old trees are hidden, not removed, so they stay in fileTreeContainer.Controls. Only
            // the newly added tree is visible.
            foreach (Control oldTree in fileTreeContainer.Controls)
                oldTree.Hide();
            fileTreeContainer.Controls.Add(tree);
        }
        /// <summary>
        /// Builds a new FileTree from a name and makes it the current tree. It hides only the
        /// previous current tree, and on first use it makes the left panel 300 wide instead of 385.
        /// </summary>
        public void addFileTree(string fileName)
        {
            Splitter splitter = null;
            if (tree!= null)
                tree.Hide();
            
            tree = new FileTree(this, fileName);
            tree.Dock = DockStyle.Fill;
            if (leftHandContainer == null)
            {
                leftHandContainer = new ContainerControl();
                leftHandContainer.Dock = DockStyle.Left;
                leftHandContainer.Width = 300;

                splitter = new Splitter();
                splitter.Dock = DockStyle.Left;
                splitter.BackColor = DefaultBackColor;

                Controls.Add(splitter);
                Controls.Add(leftHandContainer);

                fileTreeContainer = new ContainerControl();
                fileTreeContainer.Height = tree.Height;
                fileTreeContainer.Dock = DockStyle.Fill;
                leftHandContainer.Controls.Add(fileTreeContainer);
            }
           
            fileTreeContainer.Controls.Add(tree);
            tree.Show();
        }
#endregion

        /// <summary>
        /// Builds the File and View menus and wires each item to its handler below.
        /// </summary>
        void initializeMenus()
        {
            MenuItem fileMenuItem = new MenuItem("&File");
            MenuItem fileExit = new MenuItem("E&xit");
            MenuItem fileSaveMenu = new MenuItem("&Save");
            MenuItem fileOpenMenu = new MenuItem("Open");

            
            MenuItem viewPatterns = new MenuItem("View Alex's Patterns");
            MenuItem viewItems = new MenuItem("View ToolBox");
            
            MenuItem durMenu = new MenuItem("Duration");
            MenuItem freqMenu = new MenuItem("Frequency");
            MenuItem sortBy = new MenuItem("Sort By...", new MenuItem[] {freqMenu, durMenu});
            
            MainMenu mainMenuItem = new MainMenu();
            MenuItem twoHandedGridOption = new MenuItem("Two Handed");
            MenuItem singleHandedGridOption = new MenuItem("Single Handed");

            MenuItem gridOptions = new MenuItem("Add Diagram", new MenuItem[] {singleHandedGridOption, twoHandedGridOption});
            
            MenuItem printPreview = new MenuItem("Print Preview");
            MenuItem printPapers = new MenuItem("&Print");

            MenuItem mnuView = new MenuItem("View");
            MenuItem buildTreeMenu = new MenuItem("Import...");
            MenuItem tabsMenu = new MenuItem("Export...");
            MenuItem separator2 = new MenuItem("-");
            MenuItem separator3 = new MenuItem("-");
            MenuItem separator4 = new MenuItem("-");

            // Setting Index moves an item within its parent menu. The File menu therefore ends up
            // in the order of the Index values set below (Open, Save, separator, Print Preview,
            // Print, separator, Import, Export, separator, Exit), not in the order of this array.
            fileMenuItem.Index = 0;
            fileMenuItem.MenuItems.AddRange(new MenuItem[10] { printPreview, printPapers, fileExit, 
                                                               fileSaveMenu,fileOpenMenu, separator2, separator3, separator4, buildTreeMenu, tabsMenu });

            fileOpenMenu.Index = 0;
            fileOpenMenu.Click += new EventHandler(menuOpen_Click);
            fileSaveMenu.Index = 1;
            fileSaveMenu.Click += new EventHandler(menuSave_Click);
            separator4.Index = 2;
           
            printPreview.Index = 3;
            printPreview.Click += new EventHandler(menuPrintPreview_Click);
            printPapers.Index = 4;
            printPapers.Click += new EventHandler(menuPrint_Click);
            separator2.Index = 5;
            buildTreeMenu.Index = 6;
            buildTreeMenu.Click += new EventHandler(buildTree);

            tabsMenu.Index = 7;
            tabsMenu.Click += new EventHandler(tabs_Click);
            separator3.Index = 8;

            fileExit.Index = 9;
            fileExit.Click += new EventHandler(menuFileExit_Click);
          
            //Add all the fileMenu items to the mainMenu....
            mainMenuItem.MenuItems.Add(fileMenuItem);

            //now do our View menu
            mnuView.MenuItems.AddRange(new MenuItem[] { viewItems, gridOptions });

            viewItems.Index = 0;
            viewItems.Click += new EventHandler(viewToolBox_Click);

            gridOptions.Index = 1;

            // The two Add Diagram choices differ only in the kind of grid the new diagram starts
            // with.
            twoHandedGridOption.Click += new EventHandler(menuTwoHanded_Click);
            singleHandedGridOption.Click += new EventHandler(menuOneHanded_Click);
            sortBy.Index = 2;
            durMenu.Click += new EventHandler(duration_Click);
            freqMenu.Click += new EventHandler(frequency_Click);
            mainMenuItem.MenuItems.Add(mnuView);
            Menu = mainMenuItem;
        }

        /// <summary>
        /// Export: builds a Tabulator from the current tree and passes it the stream for the chosen
        /// file. Nothing is written if the dialog is cancelled.
        /// </summary>
        private void tabs_Click(Object sender, EventArgs e)
        {
            Tabulator tabs = new Tabulator(tree);
            SaveFileDialog saveFile = new SaveFileDialog();
            saveFile.FileName = "Select save location";
            saveFile.AddExtension = true;
            saveFile.DefaultExt = ".txt";
            saveFile.Filter = "text files (*.txt)|*.txt|Excel Files (*.xls)|*.xls";
            if (saveFile.ShowDialog() == DialogResult.OK)
            {
                tabs.writeTabs(saveFile.OpenFile());
            }
        }
        private void frequency_Click(object sender, EventArgs e)
        {
        }
        
        private void duration_Click(Object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Prompt the user to select a directory, and attempt to parse the xml files
        /// in that directory.
        /// </summary>
        /// <param name="sender">Unused.</param>
        /// <param name="e">Unused.</param>
        private void buildTree(Object sender, EventArgs e)
        {
            // Two dialogs must both be confirmed before anything happens: first the data
            // directory, then the xml file where the compiled data will be saved. The save dialog
            // starts in the chosen data directory.
            FolderBrowserDialog dialog = new FolderBrowserDialog();
            dialog.Description = "Please select the directory that contains the data you would like to import.";
            dialog.SelectedPath = Directory.GetCurrentDirectory();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                SaveFileDialog save = new SaveFileDialog();
                save.FileName = "Select where to save the compiled data";
                save.AddExtension = true;
                save.DefaultExt = ".xml";
                save.Filter = "xml files (*.xml)|*.XML";
                save.InitialDirectory = dialog.SelectedPath;
                if (save.ShowDialog() == DialogResult.OK)
                {
                    // The tree is shown and given its save location before parsing begins, so it
                    // is in place while the parser works.
                    tree = new FileTree(this, dialog.SelectedPath);
                    addFileTree(tree);
                    tree.SaveFileLocation = save.FileName;

                    GeneralParser parser = new GeneralParser(this, dialog.SelectedPath);
                    // Parsing runs on its own thread so the window keeps responding during a long
                    // import.
                    Thread parseThread = new Thread(new ThreadStart(parser.process));

                    // The dialog receives the thread before the thread starts and is shown first,
                    // so the progress display is up when work begins.
                    progressDialog = new ProgressDialog(parseThread);
                    progressDialog.MdiParent = this;
                    progressDialog.Show();
                    parseThread.Start();


                }
            }
        }

        private void menuParsePatternFile_Click(Object sender, EventArgs e)
        {
            // A relative path, so the check uses the current directory. If the directory already
            // exists it is loaded as a tree; otherwise a Parser is created for the five pattern
            // files listed.
            if (System.IO.Directory.Exists("AlexXML"))
            {
                addFileTree("AlexXML");
            }
            else
            {
                Parser p = new Parser(this, "two handed", "AlexXML", new string[] { "TOOLGLASS_PATTERN.txt",
            "PALETTE_PATTERN.txt",
            "CONTROL_PATTERN.txt",
            "MARKING_PATTERN.txt",
            "BIMANUAL_PATTERN.txt" });
            }
        }

        /// <summary>
        /// Adds the diagram to the diagram collection.
        /// </summary>
        /// <param name="d">The diagram to add.</param>
        public void addDiagram(Diagram d)
        {
            // A diagram that is already listed is not added or shown a second time, but it is
            // still brought to the front and made topmost.
            if (!diagrams.Contains(d))
            {
                d.Window = this;
                diagrams.Add(d);
                diagrams.TrimToSize();
                d.MdiParent = this;
                d.Show();
            }
            d.BringToFront();
            d.TopMost = true;
        }

        /// <summary>Unpacks the two libraries beside the program, then runs the main window.</summary>
        [STAThread]
        public static void Main()
        {
            // The exit handler is registered before the files are written, so the two files
            // written below are deleted when the application exits.
            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);
            string fileName = "System.Runtime.InteropServices.APIs.dll";
            byte[] buffer = ExperiScope.Properties.Resources.System_Runtime_InteropServices_APIs;

            FileInfo f = new FileInfo(fileName);
            // FileInfo.Create overwrites any file that already has this name. Both files go in the
            // current directory, because the names are relative.
            FileStream write = f.Create();
            write.Write(buffer, 0, buffer.Length);
            write.Close();


            fileName = "System.Windows.Forms.TreeListView.dll";
            buffer = ExperiScope.Properties.Resources.System_Windows_Forms_TreeListView;

            f = new FileInfo(fileName);
            write = f.Create();
            write.Write(buffer, 0, buffer.Length);
            write.Close();
            // Both libraries are on disk before the main window is created and run.
            Application.EnableVisualStyles();
            Application.Run(new TaxonomyWindow());

        }

        private static void Application_ApplicationExit(object sender, EventArgs e)
        {
            // Deletes by the same relative names Main wrote, so this depends on the current
            // directory being the one used in Main.
            File.Delete("System.Windows.Forms.TreeListView.dll");
            File.Delete("System.Runtime.InteropServices.APIs.dll");
        }

        private void menuFileExit_Click(Object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Removes the diagram from the diagram collection.
        /// </summary>
        /// <param name="d">The diagram to remove.</param>
        public void removeDiagram(Diagram d)
        {
            // After the diagram is dropped from both the list and the form's controls, the current
            // tree, if any, recolours its nodes.
            diagrams.Remove(d);
            Controls.Remove(d);
            if (tree != null)
                tree.setNodeColors();
        }

        #region Menu event handlers
        private void menuTwoHanded_Click(Object sender, EventArgs e)
        {
            Diagram ops = new Diagram();
            // A new diagram that holds one two-handed grid, shown and tracked through addDiagram.
            ops.addGrid(new TwoHandedGrid(3, 3, 3, 3, 1000));
            addDiagram(ops);
        }

        private void menuOneHanded_Click(Object sender, EventArgs e)
        {
            Diagram ops = new Diagram();
            Grid g = new Grid(3, 3, 1000);
            ops.addGrid(g);
            // Placeholder text that the user replaces by clicking the title and category.
            g.Title = "Click To Set Title";
            g.Category = "Click To Set Category";
            addDiagram(ops);
        }

        private void menuSave_Click(Object sender, EventArgs e)
        {
            // Save, Print Preview and Print all act only when the active MDI child is a Diagram;
            // otherwise they do nothing.
            if (ActiveMdiChild is Diagram)
                fileSave.save((Diagram)ActiveMdiChild);
        }

        private void menuOpen_Click(Object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "xml files (*.xml)|*.XML";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                // The chosen file is used both as the tree's source and as its SaveFileLocation.
                // processWithStructureFile then loads it on the UI thread, without a progress
                // dialog.
                tree = new FileTree(this, dlg.FileName);
                addFileTree(tree);
                tree.SaveFileLocation = dlg.FileName;
                tree.processWithStructureFile();
            }
        }

        private void viewToolBox_Click(Object sender, EventArgs e)
        {
            ToolBox.toolBox.Show();
        }

        private void menuPrintPreview_Click(Object sender, EventArgs e)
        {
            if (ActiveMdiChild is Diagram)
                printerUtility.showPreview((Diagram) ActiveMdiChild);
        }

        private void menuPrint_Click(Object sender, EventArgs e)
        {
            if (ActiveMdiChild is Diagram)
                printerUtility.showDialog((Diagram)ActiveMdiChild);
        }
        #endregion
        #region Drag and Drop Events


        protected override void OnDragOver(DragEventArgs drgevent)
        {
            // Any drag over the window is shown as a move, while OnDragEnter reports a copy. Only
            // what OnDragDrop accepts has any effect.
            drgevent.Effect = DragDropEffects.Move;
        }
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            // Only a dragged FileTreeNode that is a file is handled. A fresh Diagram is created,
            // and the node is passed this window and that diagram to show its data. Any other
            // dropped data is ignored.
            if (drgevent.Data.GetDataPresent(typeof(FileTreeNode)))
            {
                FileTreeNode source = (FileTreeNode)drgevent.Data.GetData(typeof(FileTreeNode));
                if (source.IsFile)
                {
                    Diagram display = new Diagram();
                    source.selectAndView(this, display, false);
                    

                }
            }
        }
        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            drgevent.Effect = DragDropEffects.Copy; 
        }
#endregion
    }
}
