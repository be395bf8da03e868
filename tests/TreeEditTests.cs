/*
 * Tests editing the imported file tree. Dropping one node on another merges patterns or moves a
 * node under a category. Sort handlers reorder a right-clicked node's children, a new directory
 * can be inserted, hovering fills the status strip, and rare patterns are grouped apart. Drop
 * calls the tree's protected OnDragDrop directly with a point inside the destination row. The
 * right-click handlers act on the tree's private nodeToSort field, which the tests set by
 * reflection before each call.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace ExperiScope.Tests
{
    public class TreeEditTests
    {
        /// <summary>
        /// Imports the sample data folder, with the structure file written to a fresh temp folder.
        /// </summary>
        private static FileTree Imported()
        {
            return Helpers.Import(Helpers.Data, Path.Combine(Helpers.TempFolder(), "structure.xml")).Tree;
        }

        /// <summary>Drags from and lets go over dest.</summary>
        private static void Drop(FileTree tree, FileTreeNode from, FileTreeNode dest)
        {
            // The destination is scrolled into view so its bounds are real. The point 5 pixels in
            // and halfway down the row is then converted to screen coordinates, which is what
            // DragEventArgs carries.
            dest.EnsureVisible();
            Rectangle bounds = dest.Bounds;
            Point screen = tree.PointToScreen(new Point(bounds.X + 5, bounds.Y + bounds.Height / 2));
            DragEventArgs drop = new DragEventArgs(new DataObject(from), 0, screen.X, screen.Y, DragDropEffects.All, DragDropEffects.Move);
            Helpers.Call(tree, typeof(FileTree), "OnDragDrop", drop);
        }

        /// <summary>
        /// Joins the texts of the direct children, in order, separated by single spaces.
        /// </summary>
        private static string Children(FileTreeNode node)
        {
            string text = "";
            foreach (FileTreeNode child in node.Items)
                text += child.Text + " ";
            return text.Trim();
        }

        [Fact]
        public void DroppingAPatternOnAPatternMergesThemAndOnACategoryMovesIt()
        {
            FileTree tree = Imported();
            FileTreeNode correct = Helpers.Find(tree.Items, "menu", "marking", "correct");
            FileTreeNode marking = Helpers.Find(correct.Items, "kpkvlrrv");

            // kpkvcrrv (1 trial) dropped on kpkvlrrv (3 trials) gives a Merged node holding both.
            // It has frequency 4, which is 4 of the 5 correct trials, or 80 percent.
            Drop(tree, Helpers.Find(correct.Items, "kpkvcrrv"), marking);
            FileTreeNode merged = Helpers.Find(correct.Items, "Merged");
            Assert.Equal(4, merged.Frequency);
            Assert.Equal("kpkvlrrv kpkvcrrv", Children(merged));
            Assert.Equal(80.0, merged.Percent, 2);

            FileTreeNode error = Helpers.Find(tree.Items, "menu", "marking", "error");
            FileTreeNode kcr = Helpers.Find(correct.Items, "kcr");
            // kcr, with one trial, moves under error, which then counts 2.
            Drop(tree, kcr, error);
            Assert.Same(error, kcr.Parent);
            Assert.Equal(2, error.Frequency);

            // a category never goes into its own subtree
            FileTreeNode menu = Helpers.Find(tree.Items, "menu");
            // menu is dropped on error, which lies inside menu's own subtree, so menu must stay at
            // the top level.
            Drop(tree, menu, error);
            Assert.Null(menu.Parent);
        }

        [Fact]
        public void TrialsMergeOnlyWithTheSameChangesOnEachDeviceAndTwoHandEvents()
        {
            // Four versions of one palette trial are written. One is unchanged, one has homing
            // renamed to pointing, one lacks a puck tension change and one lacks the two-hand
            // event.
            string folder = Helpers.TempFolder();
            string trial = File.ReadAllText(Path.Combine(Helpers.Data, "palette_toolglass_user1.xml"));
            File.WriteAllText(Path.Combine(folder, "homing.xml"), trial);
            // the last puck change comes after the pen's last change
            File.WriteAllText(Path.Combine(folder, "pointing.xml"), trial.Replace("homing", "pointing"));
            File.WriteAllText(Path.Combine(folder, "one_puck_change.xml"), trial.Replace("<tension_change time=\"200\" value=\"-1\" scope=\"task\" device=\"puck\"/>", ""));
            File.WriteAllText(Path.Combine(folder, "one_hand.xml"), trial.Replace("<two_hand_event time=\"300\" dominant_device=\"pen\" non_dominant_device=\"puck\"/>", ""));
            FileTree tree = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml")).Tree;
            FileTreeNode correct = Helpers.Find(tree.Items, "palette", "toolglass", "correct");
            FileTreeNode homing = Helpers.Find(correct.Items, "kk2hrr");

            // The two trials dropped first differ in their changes per device or in the two-hand
            // event, so all four patterns stay side by side.
            Drop(tree, Helpers.Find(correct.Items, "kk2hr"), homing);
            Drop(tree, Helpers.Find(correct.Items, "kkhrr"), homing);
            Assert.Equal("kk2hr kk2hrr kk2prr kkhrr", Children(correct));

            // The third drop does merge: 2 trials and 6 events in the merged data.
            Drop(tree, Helpers.Find(correct.Items, "kk2prr"), homing);
            FileTreeNode merged = Helpers.Find(correct.Items, "Merged");
            Assert.Equal(2, merged.Frequency);
            Assert.Equal(6, merged.Data.RawInfo.AllEvents.Count);

            // a command at the same time as a change in one trial, a millisecond before it in two others
            folder = Helpers.TempFolder();
            // A minimal trial template, where {0} takes the extra events and the replace of
            // "1"><inter sets user ids 2 and 3. The together log has its command at 0 and a change
            // at 500. The before logs have a change at 1 and a command at 500. No merged event
            // time may come out negative.
            trial = "<command_diagram><category/><menu/><devices><pen hand=\"dominant\" start_intensity=\"0\" color=\"Blue\" primary=\"true\"/></devices>" +
                "<user id=\"1\"><interactions><tension_change time=\"0\" value=\"1\" scope=\"task\" device=\"pen\"/>{0}</interactions></user></command_diagram>";
            File.WriteAllText(Path.Combine(folder, "together.xml"), string.Format(trial, "<tension_change time=\"500\" value=\"-1\" scope=\"task\" device=\"pen\"/><command_event time=\"0\" type=\"pointing\" device=\"pen\"/>"));
            for (int user = 2; user <= 3; user++)
                File.WriteAllText(Path.Combine(folder, "before" + user + ".xml"), string.Format(trial, "<command_event time=\"500\" type=\"homing\" device=\"pen\"/><tension_change time=\"1\" value=\"-1\" scope=\"task\" device=\"pen\"/>").Replace("\"1\"><inter", "\"" + user + "\"><inter"));
            tree = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml")).Tree;
            correct = Helpers.Find(tree.Items, "menu", "correct");
            Drop(tree, (FileTreeNode)correct.Items[0], (FileTreeNode)correct.Items[1]);
            merged = Helpers.Find(correct.Items, "Merged");
            Assert.All(merged.Data.RawInfo.AllEvents, e => Assert.True(e.time >= 0));
        }

        [Fact]
        public void MovingAndMergingOutOfADirectoryRecountsTheTreeWithoutNaN()
        {
            string structure = Path.Combine(Helpers.TempFolder(), "structure.xml");
            FileTree tree = Helpers.Import(Helpers.Data, structure).Tree;
            FileTreeNode marking = Helpers.Find(tree.Items, "menu", "marking");
            FileTreeNode correct = Helpers.Find(marking.Items, "correct");
            // The duration is saved before the edits, because the move out and the merge back must
            // leave it unchanged.
            double duration = marking.Duration;
            Helpers.Set(tree, "nodeToSort", marking);
            Helpers.Call(tree, typeof(FileTree), "insert_Click", null, EventArgs.Empty);
            FileTreeNode directory = Helpers.Find(marking.Items, "New Directory");

            FileTreeNode pattern = Helpers.Find(correct.Items, "kpkvcrrv");
            Drop(tree, pattern, directory);
            // The second column shows frequency: correct drops from 5 to 4 and the new directory
            // holds 1.
            Assert.Equal("4", correct.SubItems[1].Text);
            Assert.Equal("1", directory.SubItems[1].Text);

            // merging it away leaves the directory empty
            Drop(tree, pattern, Helpers.Find(correct.Items, "kpkvlrrv"));
            Assert.Equal(6, marking.Frequency);
            Assert.Equal(duration, marking.Duration, 2);
            Assert.DoesNotContain("NaN", directory.SubItems[3].Text);
            Assert.DoesNotContain("NaN", File.ReadAllText(structure));
        }

        [Fact]
        public void SortByOrdersTheRightClickedNodesChildren()
        {
            FileTree tree = Imported();
            FileTreeNode correct = Helpers.Find(tree.Items, "menu", "marking", "correct");
            string[,] sorts = {
                { "duration_Click", "kcr kpkvcrrv kpkvlrrv" },
                { "frequency_Click", "kpkvlrrv kcr kpkvcrrv" },
                { "pattern_Click", "kcr kpkvcrrv kpkvlrrv" } };
            for (int i = 0; i < sorts.GetLength(0); i++)
            {
                // nodeToSort is set before every handler call, and each sort is checked against
                // its expected child order.
                Helpers.Set(tree, "nodeToSort", correct);
                Helpers.Call(tree, typeof(FileTree), sorts[i, 0], null, EventArgs.Empty);
                Assert.Equal(sorts[i, 1], Children(correct));
            }

            // std devs less than one apart
            double[] stdDevs = { 10.6, 10.2, 10.0 };
            for (int i = 0; i < 3; i++)
                ((FileTreeNode)correct.Items[i]).setStdDev(stdDevs[i]);
            Helpers.Set(tree, "nodeToSort", correct);
            Helpers.Call(tree, typeof(FileTree), "stdDev_Click", null, EventArgs.Empty);
            Assert.Equal("kpkvlrrv kpkvcrrv kcr", Children(correct));
        }

        [Fact]
        public void InsertDirectoryAddsANewDirectoryUnderTheRightClickedNode()
        {
            FileTree tree = Imported();
            FileTreeNode correct = Helpers.Find(tree.Items, "menu", "marking", "correct");
            Helpers.Set(tree, "nodeToSort", correct);
            Helpers.Call(tree, typeof(FileTree), "insert_Click", null, EventArgs.Empty);
            // The inserted node is a directory, not a file node.
            Assert.False(Helpers.Find(correct.Items, "New Directory").IsFile);
        }

        [Fact]
        public void HoveringANodeShowsItsFiguresInTheStatusStrip()
        {
            TaxonomyWindow window = Helpers.Import(Helpers.Data, Path.Combine(Helpers.TempFolder(), "s.xml"));
            FileTreeNode palette = Helpers.Find(window.Tree.Items, "palette");
            // The hover shows the palette node's pattern, duration, percent, frequency and
            // standard deviation in the first status strip item.
            Helpers.Call(window.Tree, typeof(FileTree), "OnItemMouseHover", new ListViewItemMouseHoverEventArgs(palette));
            Assert.Equal(" Pattern: palette  Duration (ms): 1,250 Percent: 25.00 Frequency: 2 Std_Dev: 50", window.StatusStrip.Items[0].Text);
            // above the form's horizontal scroll bar, which Mono draws inside the client area
            Assert.True(window.StatusStrip.Bottom <= window.ClientSize.Height - SystemInformation.HorizontalScrollBarHeight);
        }

        [Fact]
        public void PatternsUnderFivePercentGoUnderInfrequent()
        {
            string folder = Helpers.TempFolder();
            string common = File.ReadAllText(Path.Combine(Helpers.Data, "menu_marking_user1.xml"));
            // Twenty copies of one marking log plus one different log make 21 trials. The rare
            // pattern is 1/21 ≈ 4.76 percent, below five, so it goes under infrequent, while the
            // common one at 20/21 stays.
            for (int user = 1; user <= 20; user++)
                File.WriteAllText(Path.Combine(folder, "common" + user + ".xml"), common.Replace("<user id=\"1\">", "<user id=\"" + user + "\">"));
            File.Copy(Path.Combine(Helpers.Data, "menu_marking_user5.xml"), Path.Combine(folder, "rare.xml"));
            FileTree tree = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml")).Tree;

            FileTreeNode correct = Helpers.Find(tree.Items, "menu", "marking", "correct");
            Assert.Equal("kpkvlrrv infrequent", Children(correct));
            FileTreeNode rare = Helpers.Find(correct.Items, "infrequent", "kcr");
            Assert.True(rare.IsInfrequent);
            Assert.Equal(100.0 / 21, rare.Percent, 2);
        }
    }
}
