/*
 * A tree-list row for a file or a group, with frequency, percent, mean duration and standard
 * deviation in subitems 1 to 4. Group nodes derive their values from their children: setFrequency
 * sums child frequencies, setDuration takes the frequency-weighted mean of child durations, and
 * variance adds child terms. Outlier children are skipped unless this node is itself an outlier.
 * setDuration divides by the stored frequency, so setFrequency should run before it. getStdDev
 * only returns a value, and setStdDev stores one. selectAndView opens or reuses a grid for the
 * node's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ExperiScope {
    public class FileTreeNode : TreeListViewItem {
        private int frequency;
        private double duration;
        private double percent;
        private double stdDev;
        private string fileName;
        private bool isInfrequent;
        private bool isError;
        private bool isFile;
        private bool merged;
        private List<Grid> gridsShown;
        private Data data;
        private string pattern;
        private bool isOutlier;
        private bool isCategory;
        private FileTree.SortType sortType;
        public FileTree.SortType SortType { get { return sortType; } set { sortType = value; } }
        public bool IsCategory { get { return isCategory; } set { isCategory = value; } } 
    
        public bool IsOutlier { get { return isOutlier; } set { isOutlier = value; } }
        public string Pattern { get { return pattern; } }
        public Data Data { get { return data; } set { data = value; } }
        public double StdDev { get { return stdDev; } }
        public bool Merged { get { return merged; } set { merged = value; } }
        public bool IsFile { 
            get { return isFile; } 
        }
        public int Frequency { get { return frequency; } set { frequency = value; } }
        public double Duration { get { return duration; } }
        public double Percent { get { return percent; } }
        public string FileName { get { return fileName; } }
        public bool IsError { get { return isError; } }
        public bool IsInfrequent { get { return isInfrequent; } }
        public List<Grid> GridsShown { get { return gridsShown; } }
        public FileTreeNode(string text, string pattern, String file)
            : base(text) {
            this.pattern = pattern;
            this.gridsShown = new List<Grid>();
            this.fileName = file;
            this.isFile = false;
            // A file name containing "merged" marks the node as merged.
            merged = file != null && file.Contains("merged");
            UseItemStyleForSubItems = true;
            // Four empty subitems make indices 1 to 4 exist before the other constructors write to
            // them.
            SubItems.Add("");
            SubItems.Add("");
            SubItems.Add("");
            SubItems.Add("");
        }

        public FileTreeNode(string text, string pattern, string file, int freq, float dur, float dev, bool isAFile)
            : this(text, pattern, file) {
            this.isFile = isAFile;
            this.frequency = freq;
            this.duration = dur;
            this.stdDev = dev;
            
            SubItems[1].Text = frequency.ToString();
            // At construction percent is still 0, so this column starts as 0.00; setPercent
            // updates only the field and tooltip.
            SubItems[2].Text = percent.ToString("N2");
            SubItems[3].Text = duration.ToString("N0");
            SubItems[4].Text = stdDev.ToString("N0");
            updateToolTipText();
        }

        public FileTreeNode(string text, string pattern, string file, int freq, float dur, float dev, bool isAFile, bool error)
            : this(text, pattern, file, freq, dur, dev, isAFile) {
            isError = error;
        }

        public void setFrequency() {
            // File nodes keep the frequency given at construction; only group nodes recompute it.
            if (!IsFile) {
                frequency = 0;
                foreach (FileTreeNode node in Items)
                    if(!node.IsOutlier || IsOutlier)
                        frequency += node.Frequency;
            }
            updateToolTipText();
            SubItems[1].Text = frequency.ToString();
        }

        public void setPercent(float val) { percent = val; updateToolTipText(); }

        public void setInfrequent(bool val) { isInfrequent = val; }

        public void setError(bool val) { isError = val; }

        /// <summary>
        /// dur is the group mean and freq its total count. For two leaves with durations 100 and
        /// 300 and freq 2, each leaf gives (±100)²/2 = 5000, the total is 10000, and the result is
        /// 100.
        /// </summary>
        public double getStdDev(double dur, double freq) {
            return Math.Sqrt(variance(dur, freq));
        }

        public void setStdDev(double val){ stdDev = val; }

        public double variance(double dur, double freq) {
            // A leaf's term is its squared distance from the mean divided by freq; its own
            // frequency does not weight the term.
            if(Items.Count == 0)
                return Math.Pow((duration - dur), 2)/freq; 
            else{
                double totalVariance = 0;
                foreach (FileTreeNode node in Items) {
                    if (!node.IsOutlier || IsOutlier)
                        totalVariance += node.variance(dur, freq);
                }
                return totalVariance;
            }
        }

        public void setDuration() {
            if (!isFile)
                duration = frequency == 0 ? 0 : durationSum() / frequency;
            SubItems[3].Text = (duration).ToString("N0");
            updateToolTipText();
        }

        private double durationSum() {
            double total = 0;
            foreach (FileTreeNode node in Items)
                if (!node.IsOutlier || IsOutlier)
                    total += node.Duration * node.Frequency;
            return total;
        }

        /// <summary>
        /// With ignoreIfAlreadyExists false, the first grid this node created is reused. With true,
        /// the diagram is searched for a grid whose data file name equals this node's. Only when
        /// neither finds one is the data processed into a new grid, linked back to this node, added
        /// to the window, and every grid redrawn.
        /// </summary>
        public void selectAndView(TaxonomyWindow window, Diagram diagram, bool ignoreIfAlreadyExists) {
            FileOpenSetup setup = new FileOpenSetup(window);
            Grid grid = null;
            if (!ignoreIfAlreadyExists) {
                if (gridsShown.Count > 0)
                    grid = gridsShown[0];
            }
            else {
                foreach (Grid grid2 in diagram.Grids) {
                    if (grid2.Data.FileName.Equals(fileName)) {
                        grid = grid2;
                        break;
                    }
                }
            }
            if (grid == null) {
                grid = setup.process(data, diagram);
                grid.Data.MatchingNode = this;
                gridsShown.Add(grid);
                window.addDiagram(diagram);
                foreach (Grid grid2 in diagram.Grids)
                    grid2.Invalidate();
            }
            ((FileTree)TreeListView).setNodeColors();
            grid.Diagram.BringToFront();
            EnsureVisible();
        }

        public void updateToolTipText() {
            string percentText = "";
            string durText = "";
            string freqText = "";
            string devText = "";
            // Only positive values appear. Duration comes first without a leading space, and the
            // other parts are appended after it.
            if (percent > 0)
                percentText = " Percent: " + percent.ToString("N2");
            if (duration > 0)
                durText = "Duration (ms): " + duration.ToString("N0");
            if (frequency > 0)
                freqText = " Frequency: " + frequency.ToString();
            if (stdDev > 0)
                devText = " Std_Dev: " + stdDev.ToString("N0");
            ToolTipText = durText + percentText + freqText + devText;
        }
    }
}
