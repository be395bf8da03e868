/*
 * Shows pattern data as a sortable, multi-column tree and lets the user reshape it.
 * processFromDataList builds the tree from Data records by following each record's category chain.
 * It then fills frequency, percent, duration and std-dev bottom-up, groups small patterns under
 * "infrequent", sorts, saves and recolours. writeXmlTree saves the tree, including each pattern's
 * raw interactions, to one structure file, and processWithStructureFile rebuilds the tree from
 * that file through recursivelyReadNode, readUser, readInterval and readDevices. Drag and drop
 * moves nodes or merges two file nodes, and a right-click menu sorts one node's children using the
 * node stored in nodeToSort. The owning TaxonomyWindow supplies the progress dialog, the status
 * strip and the active Diagram used for highlighting.
 */
using System;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Text;

namespace ExperiScope {
    public class FileTree : TreeListView {

        //sorting the tree by various methods
        public enum SortType {frequency, duration, stdDev, pattern};

        //sorting comparators
        private class StrComparer : ITreeListViewItemComparer {
            /// <summary>
            /// The setter ignores what it is given, so this comparer always reports descending
            /// order and column 0, the Pattern column. The other comparers fix their column in the
            /// same way, using the column order added in the constructor.
            /// </summary>
            public SortOrder SortOrder {
                get {
                    return SortOrder.Descending;
                }
                set {
                }
            }
            public int Column {
                get {
                    return 0;
                }
                set {
                }
            }
            /// <summary>
            /// Nodes named "infrequent", "outliers" or "error" sort after ordinary nodes, and
            /// ordinary nodes are ordered by String.Compare on their text.
            /// </summary>
            public int Compare(Object x, Object y)
            {
                FileTreeNode node1 = (FileTreeNode)x;
                FileTreeNode node2 = (FileTreeNode)y;
                
                if (node1.Text.Equals("infrequent") || node1.Text.Equals("outliers") || node1.Text.Equals("error"))
                    return 1;
                else if (node2.Text.Equals("infrequent") || node2.Text.Equals("outliers") || node2.Text.Equals("error"))
                    return -1;
                else
                    return String.Compare(node1.Text, node2.Text);
            }
        }
        private class FreqComparer : ITreeListViewItemComparer {
            public SortOrder SortOrder {
                get {
                    return SortOrder.Descending;
                }
                set {
                }
            }
            public int Column {
                get {
                    return 1;
                }
                set {
                }
            }
            /// <summary>
            /// Special group nodes go last. Higher frequency comes first because node2 is
            /// subtracted from node1: with frequencies 10 and 3 the result is -7, so the node with
            /// 10 sorts ahead. Equal frequencies fall back to the text.
            /// </summary>
            public int Compare(Object x, Object y)
            {
                FileTreeNode node1 = (FileTreeNode)x;
                FileTreeNode node2 = (FileTreeNode)y;
                if (node1.Text.Equals("infrequent") || node1.Text.Equals("outliers") || node1.Text.Equals("error"))
                    return 1;
                if (node2.Text.Equals("infrequent") || node2.Text.Equals("outliers") || node2.Text.Equals("error"))
                    return -1;
                if (node1.Frequency == node2.Frequency)
                    return String.Compare(node1.Text, node2.Text);
                return node2.Frequency - node1.Frequency;
            }            
        }
        private class StdDevComparer : ITreeListViewItemComparer {
            public SortOrder SortOrder {
                get {
                    return SortOrder.Descending;
                }
                set {
                }
            }
            public int Column {
                get {
                    return 4;
                }
                set {
                }
            }
            /// <summary>
            /// Special group nodes go last, then CompareTo puts the smaller standard deviation
            /// first, and exact ties are ordered by text.
            /// </summary>
            public int Compare(Object x, Object y)
            {
                FileTreeNode node1 = (FileTreeNode)x;
                FileTreeNode node2 = (FileTreeNode)y;
                if (node1.Text.Equals("infrequent") || node1.Text.Equals("outliers") || node1.Text.Equals("error"))
                    return 1;
                if (node2.Text.Equals("infrequent") || node2.Text.Equals("outliers") || node2.Text.Equals("error"))
                    return -1;
                if (node1.StdDev == node2.StdDev)
                    return String.Compare(node1.Text, node2.Text);
                return node1.StdDev.CompareTo(node2.StdDev);
            }
        }
        private class DurComparer : ITreeListViewItemComparer {
            public SortOrder SortOrder {
                get {
                    return SortOrder.Descending;
                }
                set {
                }
            }
            public int Column {
                get {
                    return 3;
                }
                set {
                }
            }
            /// <summary>
            /// Special group nodes go last, then shorter durations come first, and equal durations
            /// are ordered by text.
            /// </summary>
            public int Compare(Object x, Object y)
            {
                FileTreeNode node1 = (FileTreeNode)x;
                FileTreeNode node2 = (FileTreeNode)y;
                if (node1.Text.Equals("infrequent") || node1.Text.Equals("outliers") || node1.Text.Equals("error"))
                    return 1;
                if (node2.Text.Equals("infrequent") || node2.Text.Equals("outliers") || node2.Text.Equals("error"))
                    return -1;
                if (node1.Duration == node2.Duration)
                    return String.Compare(node1.Text, node2.Text);
                return node1.Duration.CompareTo(node2.Duration);
            }
        }

        /// <summary>
        /// The item's colours are copied onto each sub-item so that the striping and highlighting
        /// set by resetColors and setNodeColors cover every column. Numeric columns are drawn
        /// right-aligned.
        /// </summary>
        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            base.OnDrawSubItem(e);
            e.SubItem.BackColor = e.Item.BackColor;
            e.SubItem.ForeColor = e.Item.ForeColor;
            e.DrawFocusRectangle(e.Bounds);
            e.DrawBackground();
            e.DrawText(TextFormatFlags.Right | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Holds the path given to the constructor, and the structure file path is built from it.
        /// </summary>
        DirectoryInfo directoryInfo;
        /// <summary>
        /// EndEllipsis cuts long pattern text with "..." instead of letting it run into the next
        /// column.
        /// </summary>
        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            base.OnDrawItem(e);
            e.DrawFocusRectangle();
            e.DrawBackground();
            e.DrawText(TextFormatFlags.EndEllipsis);
        }

        private TaxonomyWindow parentWindow;
        private string structureFileName;
        /// <summary>
        /// Set by a right-click in OnMouseClick and read by the sort and insert menu handlers, so
        /// those handlers act on the node that was clicked.
        /// </summary>
        private FileTreeNode nodeToSort;
        /// <summary>
        /// These delegate signatures match processWithStructureFile and processFromDataList.
        /// </summary>
        public delegate void processFromFile();
        public delegate void processFromData(ICollection data);
        /// <summary>
        /// fileName is treated as a directory. Children expand only when their icon is
        /// double-clicked, and multiple selection is on so OnDoubleClick can open several files in
        /// one diagram.
        /// </summary>
        public FileTree(TaxonomyWindow parent, string fileName) {
            this.ShowItemToolTips = false;
            this.MultiSelect = true;
            this.LabelEdit = false;
            DoubleBuffered = true;
            ExpandMethod = TreeListViewExpandMethod.IconDbleClick;
            this.Font = new System.Drawing.Font(FontFamily.GenericSansSerif, 7.3f);
            this.AutoArrange = true;
            this.Columns.Add("Pattern", "Pattern", 200, HorizontalAlignment.Center, 0);
            this.Columns.Add("Frequency");
            this.Columns.Add("Percent");
            this.Columns.Add("Duration (ms)");
            this.Columns.Add("Std Dev");
            ShowPlusMinus = true;
            this.AllowColumnReorder = true;
            parentWindow = parent;
            directoryInfo = new DirectoryInfo(fileName);
            this.Height = 800;
            // The structure file is always cmd_structure.xml inside the directory's full path,
            // unless SaveFileLocation is assigned later.
            structureFileName = directoryInfo.FullName + @"\cmd_structure.xml";
            this.AllowDrop = true;
            
            this.SmallImageList = new ImageList();
            this.SmallImageList.ImageSize = new Size(14, 14);
            Alignment = ListViewAlignment.SnapToGrid;
        }

        public string Directory { get { return directoryInfo.FullName; } }
        /// <summary>
        /// Assigning this changes where writeXmlTree writes and where processWithStructureFile
        /// reads.
        /// </summary>
        public string SaveFileLocation { get{return structureFileName;} set{structureFileName = value;} }

        /// <summary>
        /// Children are updated before their parent at every level, so each node refreshes its
        /// tooltip after its whole subtree has.
        /// </summary>
        public void updateToolTipText(TreeListViewItemCollection nodes)
        {
            foreach (FileTreeNode node in nodes)
            {
                updateToolTipText(node.Items);
                node.updateToolTipText();
            }
        }

        //reorganize the data according to inferred category data
        public void processFromDataList(ICollection data)
        {
            // The progress bar is sized to 5 units per record: one increment per record in the
            // loop, then four increments of data.Count after it, which adds up to exactly
            // 5*data.Count.
            parentWindow.ProgressDialog.LabelText = "Building Tree...";
            parentWindow.ProgressDialog.ProgressBar.Value = 0;
            parentWindow.ProgressDialog.ProgressBar.Maximum = 5*data.Count;
            foreach (Data dat in data)
            {
                // The search starts at the top level for each record and moves one level down per
                // category, so a record with categories ["a","b"] ends up under the chain a → b.
                TreeListViewItemCollection searcherNodes = Items;

                // traverse down the tree, categorizing things by main type and descriptor type
                foreach (string desc in dat.Categories)
                {
                    FileTreeNode categoryNode = null;
                    foreach (FileTreeNode node in searcherNodes) {
                        if (node.Text.Equals(desc)) {
                            categoryNode = node;
                            // When a matching node on the path is a file node, the record's
                            // frequency is added to it, unless the record is itself marked
                            // "outlier".
                            if (categoryNode.IsFile && !dat.Categories.Contains("outlier"))
                                categoryNode.Frequency += dat.Frequency;
                            break;
                        }
                    }
                    //if no category node exists for the new category, make a node
                    if (categoryNode == null)
                    {
                        // A missing level is created as a category node with no pattern or file,
                        // and IsCategory makes writeNodes save it as a "category" element.
                        categoryNode = new FileTreeNode(desc, null, null);
                        categoryNode.IsCategory = true;
                        searcherNodes.Add(categoryNode);
                    }
                    searcherNodes = categoryNode.Items;
                }
                
                // The record's own pattern node goes under the deepest category, and Data is
                // attached so merging, saving and viewing can reach the raw record.
                FileTreeNode newNode = new FileTreeNode(dat.Pattern, dat.Pattern, null, dat.Frequency, dat.Duration, dat.StdDev, true);
                searcherNodes.Add(newNode);
                newNode.Data = dat;
                //add a node for each subcategory( users and devices)
                foreach (string subCat in dat.Elements.Keys)
                {
                    // Each key in Elements becomes a "user=" group whose frequency is the number
                    // of records in that key's list.
                    FileTreeNode newSubNode = new FileTreeNode("user="+subCat, null, null, ((List<Data>)dat.Elements[subCat]).Count, 0, 0, false);
                    newNode.Items.Add(newSubNode);
                    foreach (Data subData in (List<Data>)dat.Elements[subCat])
                    {
                        // For a single record the std-dev column shows its absolute distance from
                        // the pattern's mean duration: a duration of 120 under a pattern mean of
                        // 100 gives 20.
                        FileTreeNode fileNode = new FileTreeNode("user "+subData.ID,dat.Pattern,subData.FileName, 1, subData.Duration, (float)Math.Abs(subData.Duration-dat.Duration), true);
                        fileNode.Data = subData;
                        newSubNode.Items.Add(fileNode);
                    }
                }
                // The outliers group is created only when the record has outliers, and each
                // outlier is flagged IsOutlier and gets the same distance-from-mean value.
                if (dat.Outliers.Count > 0)
                {
                    FileTreeNode outlierNode = new FileTreeNode("outliers", null, null);
                    outlierNode.IsOutlier = true;
                    newNode.Items.Add(outlierNode);
                    foreach (Data ol in dat.Outliers)
                    {
                        FileTreeNode outlierFileNode =
                            new FileTreeNode("user="+ol.ID, dat.Pattern, ol.FileName, 1, ol.Duration,
                                             (float)Math.Abs(ol.Duration - dat.Duration), true);
                        outlierNode.Items.Add(outlierFileNode);
                        outlierFileNode.Data = ol;
                        outlierFileNode.IsOutlier = true;
                    }
                }
                parentWindow.ProgressDialog.ProgressBar.Increment(1);
            }
            
            // Frequencies and percents must exist before setInfrequent, because it groups nodes by
            // Percent < 5. Moving nodes changes the totals, so both are computed again afterwards.
            setFrequencies(Items);
            setPercents(Items);
            parentWindow.ProgressDialog.ProgressBar.Increment(data.Count);

            setInfrequent(Items);
            setFrequencies(Items);
            parentWindow.ProgressDialog.ProgressBar.Increment(data.Count);

            setPercents(Items);
            // Std devs are computed after durations and frequencies because setStdDevs reads
            // node.Duration and node.Frequency.
            setDurations(Items);
            setStdDevs(Items);
            parentWindow.ProgressDialog.ProgressBar.Increment(data.Count);

            // The tree is sorted before writeXmlTree so the saved file keeps the sorted order, and
            // recolouring comes last because the stripes depend on each node's final Index.
            sortNodes(Items,SortType.frequency); 
            writeXmlTree();
            parentWindow.ProgressDialog.ProgressBar.Increment(data.Count);
            setNodeColors();
            
            
        }
        
        /// <summary>
        /// Post-order walk: each node's setFrequency runs only after every descendant has run its
        /// own.
        /// </summary>
        private void setFrequencies(TreeListViewItemCollection nodes)
        {
            foreach (FileTreeNode node in nodes)
            {
                setFrequencies(node.Items);
                node.setFrequency();
            }
            
        }

        //rebuild tree from structure XML file (saved earlier)
        public void processWithStructureFile()
        {
            // XmlResolver is null so no external resources are fetched. Whitespace is skipped so
            // that every Read lands on an element or end tag, which the depth checks in
            // recursivelyReadNode depend on.
            XmlTextReader reader = new XmlTextReader(structureFileName);
            reader.XmlResolver = null;
            reader.WhitespaceHandling = WhitespaceHandling.None;
            reader.ReadToFollowing("cmd_structure");
            int depth = reader.Depth;
            // This moves from the cmd_structure root onto its first child. Each top-level node is
            // then read at depth 1 with a fresh category stack and device table.
            reader.Read();
            while (!reader.EOF)
                recursivelyReadNode(reader, Items, 1, new List<string>(), new Hashtable());
            reader.Close();
            // Frequencies, percents and durations are computed again after loading. The std-dev
            // values come straight from the saved attributes, and the file is not written again.
            setFrequencies(Items);
            setPercents(Items);
            setDurations(Items);
            sortNodes(Items,SortType.frequency);
            setNodeColors();
        }

        protected override void OnAfterCollapse(TreeListViewEventArgs e)
        {
            // Expanding or collapsing changes which rows are shown, so stripes and highlights are
            // reapplied.
            setNodeColors();
        }

        protected override void OnAfterExpand(TreeListViewEventArgs e)
        {
            base.OnAfterExpand(e);
            setNodeColors();
        }
        
        //sorting for a subtree
        private void setSortType(TreeListViewItemCollection nodes, SortType type)
        {
            foreach(FileTreeNode node in nodes)
            {
                setSortType(node.Items, type);
                node.SortType = type;
            }
        }
        /// <summary>
        /// The comparer is chosen from the sort type and given to this collection. The nodes are
        /// recoloured afterwards because sorting changes each node's Index, which the stripes are
        /// based on.
        /// </summary>
        private void sortNodes(TreeListViewItemCollection nodes, SortType type)
        {
            setSortType(nodes, type);
            switch (type) {
                case SortType.frequency:
                    nodes.Comparer = new FreqComparer();
                    break;
                case SortType.duration:
                    nodes.Comparer = new DurComparer();
                    break;
                case SortType.stdDev:
                    nodes.Comparer = new StdDevComparer();
                    break;
                case SortType.pattern:
                    nodes.Comparer = new StrComparer();
                    break;
                default:
                    break;
            }
            nodes.Sort(true);
            setNodeColors();
        }

        /// <summary>
        /// Differences are cast to int, so durations less than 1 apart compare as equal: 2.4 and
        /// 2.0 give 0 and are then ordered by text.
        /// </summary>
        private int sortNodesByDur(FileTreeNode node1, FileTreeNode node2)
        {
                int res;
                if (node1.Text.Equals("infrequent") || node1.Text.Equals("outliers"))
                    return 1;
                else if (node2.Text.Equals("infrequent") || node2.Text.Equals("outliers"))
                    return -1;
                res = (int)(node1.Duration - node2.Duration);
                if (res == 0)
                    res = String.Compare(node1.Text, node2.Text);
                return res;
        }
        /// <summary>
        /// Same ordering as FreqComparer but written as a Comparison-style method: higher frequency
        /// first, ties ordered by text, "infrequent" and "outliers" last.
        /// </summary>
        private int sortNodesByFreq(FileTreeNode node1, FileTreeNode node2)
        {
            int res;
            if (node1.Text.Equals("infrequent") || node1.Text.Equals("outliers"))
                return 1;
            else if (node2.Text.Equals("infrequent") || node2.Text.Equals("outliers"))
                return -1;
            res = node2.Frequency - node1.Frequency;
            if (res == 0)
                res = String.Compare(node1.Text, node2.Text);
            return res;
        }
        
        //read whole machine separated xml files
        private Data readUser(XmlReader reader, List<string> categories, Hashtable devices)
        {
            Data user = new Data();
            string attr = reader.GetAttribute("id");
            user.ID = attr;

            foreach (string category in categories)
            {
                user.Categories.Add(category);
            }
            List<RawDevice> rds = new List<RawDevice>();
            foreach (RawDevice rd in devices.Values)
            {
                rds.Add(rd);
            }
            user.RawInfo.Devices = rds;

            readInterval(reader, devices, user);
            while(!reader.LocalName.Equals("user"))
                reader.Read();
            
            return user;
        }
        
        //read a number of events from current data
        private void readInterval(XmlReader reader, Hashtable devices, Data data)
        {
            // Every child of "interactions" needs a "time" attribute, because Single.Parse throws
            // on a missing value. The loop stops at the "interactions" end tag.
            reader.ReadToFollowing("interactions");
            reader.Read();
            List<GeneralEvent> events = new List<GeneralEvent>();
            GeneralEvent evnt = null;
            while (!reader.LocalName.Equals("interactions"))
            {
                float time = Single.Parse(reader.GetAttribute("time"));
                if (reader.LocalName.Equals("tension_change"))
                {
                    // The device named here must already be in the devices table, because its hand
                    // is looked up there. Scope is Task only when the attribute is "task" in any
                    // letter case, and Command otherwise.
                    string device = reader.GetAttribute("device");
                    string scopeStr = reader.GetAttribute("scope");
                    Scope scopeVal = Scope.Command;
                    if (scopeStr.ToLower().Equals("task"))
                        scopeVal = Scope.Task;
                    int value = Int32.Parse(reader.GetAttribute("value"));
                    evnt = new TensionChange(time, value, scopeVal, ((RawDevice)devices[device]).hand, device, reader.GetAttribute("hatch"));
                }
                else if (reader.LocalName.Equals("command_event"))
                {
                    string device = reader.GetAttribute("device");
                    string type = reader.GetAttribute("type");
                    // A command event with no "type" attribute takes its "text" attribute as the
                    // type.
                    if (type == null)
                        type = reader.GetAttribute("text");
                    evnt = new CommandEvent(time, type, false, device);
                }
                else if (reader.LocalName.Equals("special_event"))
                {
                    string device = reader.GetAttribute("device");
                    bool error = Boolean.Parse(reader.GetAttribute("error"));
                    string text = reader.GetAttribute("text");
                    // Each special event overwrites data.Error, so the value left is that of the
                    // last special event. The "error" category is added at most once.
                    data.Error = error;

                    //insert error flag into data (for drawing color)
                    if (error && !data.Categories.Contains("error"))
                        data.Categories.Add("error");
                    evnt = new Event(time, text, error, device);
                }
                else if (reader.LocalName.Equals("two_hand_event"))
                {
                    string nonDom = reader.GetAttribute("non_dominant_device");
                    string dom = reader.GetAttribute("dominant_device");
                    evnt = new TwoHand(dom, nonDom, time);
                }
                events.Add(evnt);
                reader.Read();
            }
            data.RawInfo.AllEvents = events;
        }

        //read a group of devices
        private Hashtable readDevices(XmlReader reader)
        {
            Hashtable devices = new Hashtable();
            while (!reader.LocalName.Equals("devices"))
            {
                string primary = reader.GetAttribute("primary");
                bool prim = false;
                if (primary != null)
                    prim = Boolean.Parse(primary);
                devices.Add(reader.LocalName, new RawDevice(reader.LocalName, reader.GetAttribute("start_intensity"), prim, reader.GetAttribute("hand"), reader.GetAttribute("color")));
                reader.Read();
            }
            return devices;
        }
        
        //read a node from the structure file, recursively read the children
        private void recursivelyReadNode(XmlTextReader reader, TreeListViewItemCollection nodes, int depth, List<string> categories, Hashtable devices)
        {
            if (reader.EOF)
                return;
            Data data = null;
            //read common attributes
            string id = reader.GetAttribute("id");
            string patternAttribute = reader.GetAttribute("pattern");
            string filename = reader.GetAttribute("filename");
            int freq = Int32.Parse(reader.GetAttribute("frequency"));
            float dur = Single.Parse(reader.GetAttribute("duration"));
            float stdDev = Single.Parse(reader.GetAttribute("std_dev"));
            //categories are on the "outside" of separate xml options
            if (reader.LocalName.Equals("category"))
                categories.Add(id);
            reader.Read();
            reader.MoveToElement();
            //read when confronted with a user descriptor
            if (reader.LocalName.Equals("user"))
            {
                // A "user" child means the node's data was copied from a per-file XML by copyFile.
                // This branch takes the pattern from the "pattern" attribute, and the saved values
                // overwrite those that readUser built.
                data = readUser(reader, categories, devices);
                reader.Read();
                data.Duration = dur;
                data.Pattern = patternAttribute;
                data.StdDev = stdDev;
                data.Frequency = freq;
            }else//read when confronted with the main (whole, not grouped) try
            if (reader.LocalName.Equals("devices"))
            {
                // A "devices" child means inline raw data. Here the devices table is replaced by
                // the one just read and passed down to the children, and the pattern comes from
                // the id attribute.
                data = new Data();

                foreach (string category in categories)
                {
                    data.Categories.Add(category);
                }
                
                reader.Read();
                devices = readDevices(reader);
                List<RawDevice> rds = new List<RawDevice>();
                foreach (RawDevice rd in devices.Values)
                {
                    rds.Add(rd);
                }
                data.RawInfo.Devices = rds;
                readInterval(reader, devices, data);
                data.Duration = dur;
                data.Pattern = id;
                data.StdDev = stdDev;
                data.Frequency = freq;
 
                reader.Read();
            }
            //prepare and create the actual node
            bool error = false;
            string pattern = null;
            if (data != null) {
                error = data.Error;
                pattern = data.Pattern;
            }
            // A node is created for every element. The flag that follows the std dev is true only
            // when a "user" or "devices" child produced Data.
            FileTreeNode newNode = new FileTreeNode(id, pattern, filename, freq, dur, stdDev, (data != null)? true : false, error);
            newNode.Data = data;
            nodes.Add(newNode);
            reader.MoveToElement();
            // End tags are skipped until the next start element. Each "category" end tag pops the
            // innermost category, so in <category id="a"><node/></category><node/> the second node
            // does not inherit "a".
            while(!reader.IsStartElement() && !reader.EOF)
            {
                if (reader.LocalName.Equals("category"))
                    categories.RemoveAt(categories.Count-1);
                reader.Read();          
            }
            
            // Elements deeper than this node are its children and are read into newNode.Items. A
            // sibling or shallower element ends the loop and returns control to the caller.
            while (reader.Depth > depth)
                recursivelyReadNode(reader, newNode.Items, reader.Depth, categories, devices);
                
        }

        protected override void OnAfterLabelEdit(LabelEditEventArgs e)
        {
            base.OnAfterLabelEdit(e);
            // e.Item is used as an index into the top-level Items collection, and the edited label
            // becomes that node's Data pattern.
            if (((FileTreeNode)Items[e.Item]).Data != null)
                ((FileTreeNode) Items[e.Item]).Data.Pattern = e.Label;
        }

        public void writeXmlTree() {
            // Nothing is written for an empty tree, so an existing structure file is left alone.
            // Otherwise the file is replaced with an ASCII, indented copy of the whole tree.
            if (Items.Count > 0) {
                XmlTextWriter writer = new XmlTextWriter(structureFileName, Encoding.ASCII);
                writer.Indentation = 4;
                writer.Formatting = Formatting.Indented;
                writer.WriteStartElement("cmd_structure");
                writeNodes(writer, Items);
                writer.WriteEndElement();
                writer.Close();
            }
        }
        
        /// <summary>
        /// Copies the first "user" element of a per-file XML into the output under the current
        /// node. This makes the structure file self-contained, and recursivelyReadNode can later
        /// read it back through readUser.
        /// </summary>
        private void copyFile(XmlTextWriter writer, string filename) {
            XmlTextReader r = new XmlTextReader(filename);
            r.XmlResolver = null;
            r.WhitespaceHandling = WhitespaceHandling.None;
            r.ReadToFollowing("user");
            writer.WriteNode(r, true);
            r.Close();
        }
        
        //write the structure file
        private void writeNodes(XmlTextWriter writer, TreeListViewItemCollection nodes)
        {
            foreach (FileTreeNode c in nodes) {
                if (!c.IsCategory)
                    writer.WriteStartElement("node");
                else
                    writer.WriteStartElement("category");
                
                if (c.Data != null)
                    writer.WriteAttributeString("pattern", c.Data.Pattern);
                    
                writer.WriteAttributeString("id", c.Text);
                writer.WriteAttributeString("frequency", c.Frequency.ToString());
                writer.WriteAttributeString("percent", c.Percent.ToString());
                writer.WriteAttributeString("duration", c.Duration.ToString());
                writer.WriteAttributeString("std_dev", c.StdDev.ToString());
                // Only file names ending in ".xml" are copied. A grouping node such as
                // "infrequent" has a non-XML file name and no Data, so it saves only its
                // attributes and children.
                if (c.FileName != null && c.FileName.EndsWith(".xml"))
                {
                    writer.WriteAttributeString("filename", c.FileName);
                    copyFile(writer, c.FileName);
                }
                else if (c.Data != null)
                {
                    c.Data.RawInfo.writeXml(writer);
                }
                writeNodes(writer, c.Items);
                writer.WriteEndElement();
            }
        
        }

        /// <summary>
        /// All nodes go back to stripes first. If a non-minimized Diagram is the active MDI child,
        /// each of its grids' matching nodes is then highlighted in slate blue with white text.
        /// </summary>
        public void setNodeColors()
        {
            resetColors(Items);
            if (parentWindow.ActiveMdiChild is Diagram && parentWindow.ActiveMdiChild.WindowState != FormWindowState.Minimized)
            {
                Diagram diag = (Diagram)parentWindow.ActiveMdiChild;
                foreach (Grid coded in diag.Grids)
                {
                    if (coded.Data.MatchingNode != null)
                    {
                        coded.Data.MatchingNode.BackColor = Color.SlateBlue;
                        coded.Data.MatchingNode.ForeColor = Color.White;
                        this.Invalidate();
                    }
                }
            }
        }

        public void resetColors(TreeListViewItemCollection items)
        {
            foreach (FileTreeNode node in items)
            {
                // Stripes follow each node's Index within its own collection, so the alternation
                // starts over at each level rather than following the visible rows.
                if (node.Index % 2 == 0)
                    node.BackColor = Color.White;
                else
                    node.BackColor = Color.WhiteSmoke;
                node.ForeColor = Color.Black;
                resetColors(node.Items);
            }
        }

        //recursively calc the duration
        public void setDurations(TreeListViewItemCollection nodes)
        {
            // Post-order, so each node's setDuration runs after all of its descendants'.
            foreach (FileTreeNode node in nodes)
            {
                setDurations(node.Items);
                node.setDuration();
            }
        }
       
        public void setPercents(TreeListViewItemCollection nodes)
        {
            foreach (FileTreeNode node in nodes)
            {
                setPercents(node.Items);
                // Error and infrequent nodes take their percent from the frequency of their
                // great-grandparent. Other nodes under a parent use the parent's frequency, and
                // top-level nodes use the sum of their siblings: top-level frequencies of 30 and
                // 10 give 75.00 and 25.00.
                if(node.IsError || node.IsInfrequent)
                    node.setPercent(100.0f * node.Frequency / ((FileTreeNode)node.Parent.Parent.Parent).Frequency);
                else if (node.Parent is FileTreeNode)
                    node.setPercent(100.0f * node.Frequency / ((FileTreeNode)node.Parent).Frequency);
                else {
                    int total = 0;
                    foreach (FileTreeNode s in nodes)
                        total += s.Frequency;
                    node.setPercent(100.0f * node.Frequency / total);
                }
                node.updateToolTipText();
                // Column 2 is Percent, shown with two decimals.
                node.SubItems[2].Text = node.Percent.ToString("N2");
            }
        }

        private void setStdDevs(TreeListViewItemCollection items)
        {
            foreach (FileTreeNode node in items)
            {
                setStdDevs(node.Items);
                // Only non-file nodes get a std dev computed from their own duration and
                // frequency. File nodes keep the value they were given when created. Column 4 is
                // Std Dev.
                if (!node.IsFile)
                {
                    node.setStdDev(node.getStdDev(node.Duration, node.Frequency));
                    node.SubItems[4].Text = node.StdDev.ToString("N0");
                    node.updateToolTipText();
                }
            }
        }

        public void setInfrequent(TreeListViewItemCollection nodes)
        {
            FileTreeNode newNode = new FileTreeNode("infrequent", null,"infrequent");
            List<FileTreeNode> toMove = new List<FileTreeNode>();
            int maximum = 0;
            foreach (FileTreeNode node in nodes) {
                if (maximum < node.Frequency)
                    maximum = node.Frequency;
            }
            // Collections whose parent is a file node are skipped, so the "user=" and "outliers"
            // groups under a pattern are never split up.
            if (!((FileTreeNode)nodes.Parent != null && ((FileTreeNode)nodes.Parent).IsFile))
            {
                foreach (FileTreeNode node in nodes) {
                    // File nodes under 5% move into the group, and other nodes are searched
                    // recursively. Nodes already marked infrequent or error are neither moved nor
                    // searched. With sibling percents of 60, 38 and 2, only the 2% file node
                    // moves.
                    if (node.Percent < 5 && node.IsFile && !node.IsInfrequent && !node.IsError) {
                        toMove.Add(node);
                    } else if (!node.IsInfrequent && !node.IsError)
                        setInfrequent(node.Items);
                }

                // Nodes are gathered first and moved only after the loop, so the collection being
                // enumerated is not changed during the loop. The "infrequent" node is added only
                // when something will move into it.
                if (toMove.Count > 0) {
                    nodes.Add(newNode);
                    foreach (FileTreeNode n in toMove) {
                        newNode.Frequency += n.Frequency;
                        moveNode(n, newNode);
                    }
                }
            }
        }

        //combine the information in one of more nodes
        private void merge(FileTreeNode from, FileTreeNode dest)
        {            
            Merger merger;
            Data newData= null;
            FileTreeNode n = null;
            SortType sort = from.SortType;
            TreeListViewItemCollection parentNodes;
            // Only two file nodes are merged, using Merger on their Data. When the merge gives a
            // result, a new merged node is placed beside dest (or at the top level) and both
            // originals become its children.
            if (from.IsFile && dest.IsFile) {
                merger = new Merger(dest.Data, from.Data);
                newData = merger.merge();
                if (newData != null)
                {
                    n = new FileTreeNode(newData.Pattern, newData.Pattern, null, newData.Frequency, newData.Duration, newData.StdDev, true, false);
                    n.Data = newData;
                    n.Merged = true;
                }
                if (n != null) {
                    if (dest.Parent is FileTreeNode)
                        parentNodes = dest.Parent.Items;
                    else
                        parentNodes = Items;
                    parentNodes.Add(n);
                    moveNode(dest, n);
                    moveNode(from, n);
                    // When dest was itself a merged node, it is removed and its children are added
                    // directly to the new node, so repeated merges stay one level deep.
                    if (dest.Merged) {
                        n.Items.Remove(dest);
                        foreach (FileTreeNode subNode in dest.Items) {
                            n.Items.Add(subNode);
                        }
                    }
                }
            }
            // Stats are computed again for the whole tree, the new node's sibling collection is
            // sorted by from's sort type, and the tree is saved so the merge survives a reload
            // from the structure file.
            from.EnsureVisible();
            setFrequencies(Items);
            setPercents(Items);
            setDurations(Items);
            if(n != null && n.Parent is FileTreeNode)
                sortNodes(n.Parent.Items, from.SortType);
            setNodeColors();
            writeXmlTree();
        }

        //rearrange the nodes to follow drag-n-put
        public void moveNode(FileTreeNode from, FileTreeNode dest)
        {
            // The node is detached and added as dest's last child, and it takes on dest's
            // infrequent and error flags (a destination named "infrequent" counts as infrequent).
            // Dest's frequency grows by the moved node's frequency only when dest is not a file
            // node.
            from.Remove();
            dest.Items.Add(from);
            from.setInfrequent(dest.IsInfrequent || dest.Text.Equals("infrequent"));
            from.setError(dest.IsError);
            if (!dest.IsFile)
                dest.Frequency += from.Frequency;
        }

        protected override void OnItemMouseHover(ListViewItemMouseHoverEventArgs e)
        {
            base.OnItemMouseHover(e);
            parentWindow.StatusStrip.Items.Clear();
            // Hovering replaces the status strip content with the node's pattern text and tooltip.
            parentWindow.StatusStrip.Items.Add(" Pattern: "+e.Item.Text+"  "+e.Item.ToolTipText);
        }
        protected override void OnItemDrag(ItemDragEventArgs e)
        {
            base.OnItemDrag(e);
            FileTreeNode f = (FileTreeNode)e.Item;
            // Only a left-button drag starts a drag. The item itself is the payload, and
            // OnDragDrop reads it back by the FileTreeNode type.
            if (e.Button == MouseButtons.Left)
                DoDragDrop(e.Item, DragDropEffects.All);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            Diagram newChart = new Diagram();
            bool multiFile = false;
            // multiFile tells each file node that several files are being opened into the same new
            // Diagram.
            if (SelectedItems.Count > 1)
                multiFile = true;
            foreach(FileTreeNode fileTreeNode in SelectedItems)
            {
                if(fileTreeNode.IsFile)
                    fileTreeNode.selectAndView(parentWindow, newChart, multiFile);
            }
            SelectedItems.Clear();
            if (parentWindow.ActiveMdiChild is Diagram)
                newChart = (Diagram)parentWindow.ActiveMdiChild;
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The right-clicked node is stored in nodeToSort. The menu sorts that node's children
            // or inserts a new directory node under it.
            if (e.Button == MouseButtons.Right && GetItemAt(e.Location) != null)
            {
                nodeToSort = (FileTreeNode)GetItemAt(e.Location);
                ContextMenu menu = new ContextMenu();
                MenuItem durationSort = new MenuItem("Duration");
                MenuItem freqSort = new MenuItem("Frequency");
                MenuItem nameSort = new MenuItem("Pattern Name");
                MenuItem stdDevSort = new MenuItem("Standard Dev.");
                MenuItem insert = new MenuItem("Insert Directory");
                insert.Click += insert_Click;
                durationSort.Click += new System.EventHandler(duration_Click);
                freqSort.Click += new System.EventHandler(frequency_Click);
                nameSort.Click += new System.EventHandler(pattern_Click);
                stdDevSort.Click += new System.EventHandler(stdDev_Click);
                MenuItem sortBy = new MenuItem("Sort By...", new MenuItem[]{nameSort, freqSort, durationSort, stdDevSort});
                menu.MenuItems.Add(sortBy);
                menu.MenuItems.Add(insert);
                menu.Show(this, new Point(e.X, e.Y));
            }
        }

        void stdDev_Click(object sender, EventArgs e)
        {
            // Sorts the children of the right-clicked node by standard deviation.
            sortNodes(nodeToSort.Items, SortType.stdDev);
        }

        private void pattern_Click(object sender, EventArgs e)
        {
            sortNodes(nodeToSort.Items, SortType.pattern);
            nodeToSort = null;
        }

        private void frequency_Click(object sender, System.EventArgs e)
        {
            sortNodes(nodeToSort.Items, SortType.frequency);
            nodeToSort = null;
        }
        private void duration_Click(object sender, System.EventArgs e)
        {
            sortNodes(nodeToSort.Items, SortType.duration);
            nodeToSort = null;
        }

        FileTreeNode SelectedNode;
        protected override void OnDragOver(DragEventArgs drgevent)
        {
            base.OnDragOver(drgevent);
            // The drop position arrives in screen coordinates and must be converted to client
            // coordinates before GetItemAt.
            Point p = PointToClient(new Point(drgevent.X, drgevent.Y));
            SelectedNode = (FileTreeNode)GetItemAt(p);
        }
        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            // Any effect the drag source allows is accepted.
            drgevent.Effect = drgevent.AllowedEffect;

        }
        protected override void OnDragDrop(DragEventArgs drgevent)
        {
            base.OnDragDrop(drgevent);
            Point p = PointToClient(new Point(drgevent.X, drgevent.Y));
            FileTreeNode dest = (FileTreeNode)GetItemAt(p);
            FileTreeNode from = (FileTreeNode) drgevent.Data.GetData(typeof(FileTreeNode));
            // A drop needs a valid source and target that are not the same node, and the target
            // must not be inside the source's subtree. Moving a node under its own descendant
            // would cut the subtree out of the tree.
            if (from != null && dest != null && !from.Equals(dest) && !ContainsNode(from, dest) && from != dest)
            {
                // Dropping a file on a file merges them, and any other drop moves the node. A
                // plain move updates stats but does not call writeXmlTree, so it is saved only by
                // the next write.
                if (dest.IsFile && from.IsFile)
                    merge(from, dest);
                else
                    moveNode(from, dest);
                setFrequencies(Items);
                setPercents(Items);
                setDurations(Items);
            }
        }
        
        /// <summary>
        /// Walks up node2's ancestors and returns true when node1 is one of them, stopping at a
        /// null parent.
        /// </summary>
        private bool ContainsNode(FileTreeNode node1, FileTreeNode node2)
        {
            if (node2.Parent == null)
                return false;
            if (node2.Parent.Equals(node1))
                return true;
            return ContainsNode(node1, (FileTreeNode)node2.Parent);  
        }

        void insert_Click(object sender, EventArgs e)
        {
            // A new "New Directory" node with no data is placed under the right-clicked node
            // through moveNode, so it takes on that node's infrequent and error flags.
            FileTreeNode newNode = new FileTreeNode("New Directory", null, "New Directory");
            moveNode(newNode, nodeToSort);

        }
    }
}
