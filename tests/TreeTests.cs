/*
 * Checks the tree that importing the sample folder builds. It covers category and pattern
 * frequencies, percents and durations, outlier trials, cancelling the import thread, rebuilding
 * from the saved structure file, and the tab-separated export. Import writes the structure file
 * that Open later reads. Describe flattens a tree into one string so the imported and reopened
 * trees can be compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ExperiScope.Tests
{
    public class TreeTests
    {
        [Fact]
        public void ImportGroupsTrialsIntoPatternsUnderTheirCategories()
        {
            string structure = Path.Combine(Helpers.TempFolder(), "structure.xml");
            TaxonomyWindow window = Helpers.Import(Helpers.Data, structure);
            FileTree tree = window.Tree;

            FileTreeNode menu = Helpers.Find(tree.Items, "menu");
            // menu has 6 trials and palette 2. The first correct pattern has 3 of correct's 5
            // trials, which is 60 percent, and a leaf under user=2 shows "user 2".
            Assert.Equal(6, menu.Frequency);
            Assert.Equal(2, Helpers.Find(tree.Items, "palette").Frequency);
            FileTreeNode correct = Helpers.Find(menu.Items, "marking", "correct");
            FileTreeNode pattern = (FileTreeNode)correct.Items[0];
            Assert.Equal(3, pattern.Frequency);
            Assert.Equal(60.0, pattern.Percent, 2);
            Assert.Equal(1250, pattern.Duration, 0);
            Assert.Equal("user 2", Helpers.Find(pattern.Items, "user=2").Items[0].Text);
            Assert.Equal(1, ((FileTreeNode)Helpers.Find(menu.Items, "marking", "error").Items[0]).Frequency);
            Assert.True(File.Exists(structure));
        }

        [Fact]
        public void ATrialBeyondThreeStandardDeviationsGoesUnderOutliersOnly()
        {
            string folder = Helpers.TempFolder();
            string trial = File.ReadAllText(Path.Combine(Helpers.Data, "menu_marking_user1.xml"));
            // Thirteen copies of one log, with user 13's time of 400 raised to 4000. With twelve
            // equal values and one other, the odd value is (n−1)/√n ≈ 3.33 sample standard
            // deviations from the mean for n = 13, or √12 ≈ 3.46 population ones, so it is past
            // three either way.
            for (int user = 1; user <= 13; user++)
                File.WriteAllText(Path.Combine(folder, user + ".xml"), trial.Replace("<user id=\"1\">", "<user id=\"" + user + "\">")
                    .Replace("time=\"400\"", user == 13 ? "time=\"4000\"" : "time=\"400\""));
            FileTree tree = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml")).Tree;

            FileTreeNode pattern = Helpers.Find(tree.Items, "menu", "marking", "correct", "kpkvlrrv");
            // user=13 appears only under outliers, and the pattern's duration is still 1250, as
            // for the other twelve trials.
            Assert.Equal("user=13", Helpers.Find(pattern.Items, "outliers").Items[0].Text);
            Assert.DoesNotContain(pattern.Items.Cast<FileTreeNode>(), node => node.Text == "user=13");
            Assert.Equal(1250, pattern.Duration, 0);
        }

        [Fact]
        public void CancelStopsTheImportThreadAlsoWhileItWaits()
        {
            // A background thread that sleeps indefinitely. The loop waits until it is really in
            // WaitSleepJoin, so cancel reaches it while it waits. Join(5000) is true only if it
            // ends within five seconds.
            Thread worker = new Thread(delegate() { Thread.Sleep(Timeout.Infinite); });
            worker.IsBackground = true;
            worker.Start();
            while (worker.ThreadState != (ThreadState.Background | ThreadState.WaitSleepJoin))
                Thread.Sleep(10);
            ProgressDialog dialog = new ProgressDialog(worker);
            dialog.Show();
            Helpers.Call(dialog, typeof(ProgressDialog), "cancel_Click", null, EventArgs.Empty);
            Assert.True(worker.Join(5000));
        }

        [Fact]
        public void OpenRebuildsTheSameTreeFromTheStructureFile()
        {
            string structure = Path.Combine(Helpers.TempFolder(), "structure.xml");
            TaxonomyWindow window = Helpers.Import(Helpers.Data, structure);
            string imported = Describe(window.Tree.Items);

            FileTree tree = Open(window, structure);
            Assert.Equal(imported, Describe(tree.Items));
            // The reopened tree must be the visible child at (5,5) of its parent, so it sits on
            // top of the tree it replaced.
            Assert.Same(tree, tree.Parent.GetChildAtPoint(new System.Drawing.Point(5, 5), GetChildAtPointSkip.Invisible));

            // a category inside one of the same name, then a category beside it
            string folder = Helpers.TempFolder();
            string log = File.ReadAllText(Path.Combine(Helpers.Data, "menu_marking_user1.xml"));
            // One log gets an extra menu category under marking, the other a zoom category beside
            // it. Both are imported into the same structure file, then reopened, and the category
            // path is joined with " : ".
            File.WriteAllText(Path.Combine(folder, "inner.xml"), log.Replace("<marking/>", "<marking/><menu/>"));
            File.WriteAllText(Path.Combine(folder, "beside.xml"), log.Replace("<marking/>", "<marking/><zoom/>"));
            Helpers.Import(folder, structure);
            tree = Open(window, structure);
            FileTreeNode beside = (FileTreeNode)Helpers.Find(tree.Items, "menu", "marking", "zoom", "correct", "kpkvlrrv", "user=1").Items[0];
            Assert.Equal("menu : marking : zoom : correct", beside.Data.Category);
        }

        /// <summary>What File > Open does after its dialog.</summary>
        private static FileTree Open(TaxonomyWindow window, string structure)
        {
            // Here the tree is built from the structure file path rather than from a data folder.
            FileTree tree = new FileTree(window, structure);
            Helpers.Set(window, "tree", tree);
            window.addFileTree(tree);
            tree.SaveFileLocation = structure;
            tree.processWithStructureFile();
            return tree;
        }

        /// <summary>
        /// Writes each node's text, frequency and duration formatted N0, followed by its children
        /// in parentheses, recursively.
        /// </summary>
        private static string Describe(TreeListViewItemCollection nodes)
        {
            StringBuilder text = new StringBuilder();
            foreach (FileTreeNode node in nodes)
                text.Append(node.Text + " " + node.Frequency + " " + node.Duration.ToString("N0") + " (" + Describe(node.Items) + ")");
            return text.ToString();
        }

        [Fact]
        public void ExportWritesOneTabSeparatedLinePerLog()
        {
            TaxonomyWindow window = Helpers.Import(Helpers.Data, Path.Combine(Helpers.TempFolder(), "s.xml"));
            MemoryStream stream = new MemoryStream();
            new Tabulator(window.Tree).writeTabs(stream);
            // The output is decoded as UTF-8, trailing newlines are trimmed and it is split into
            // lines. The 9 lines are the header plus one line for each of the 8 logs, 6 under menu
            // and 2 under palette.
            string[] lines = Encoding.UTF8.GetString(stream.ToArray()).TrimEnd('\n').Split('\n');

            Assert.Equal("Pattern\tID\tCategory 1\tCategory 2\tCategory 3\tFrequency\tDuration\tStd Dev" +
                "\tTime 1\tTime 2\tTime 3\tTime 4\tTime 5\tTime 6\tTime 7\tIs Error", lines[0]);
            Assert.Equal(9, lines.Length);
            // The fields are: pattern, ID 2, three categories, frequency 1, duration 1400, std dev
            // 150, seven times, and Is Error 0.
            Assert.Contains("kpkvlrrv\t2\tmenu\tmarking\tcorrect\t1\t1400\t150\t0\t350\t250\t450\t200\t150\t0\t0", lines);
        }
    }
}
