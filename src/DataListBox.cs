using System.Windows.Forms;
using System.Drawing;

namespace ExperiScope
{
    /// <summary>
    /// A simple class intended to inform the user of certain information for a set
    /// of trials. This information includes the name, frequency, duration and percent,
    /// formatted as it is in a dictionary, and the categories the set belongs to.
    /// </summary>
    public class DataListBox : ListBox
    {
        /// <summary>
        /// setFields clears the items first, so repeated calls replace the four lines instead of
        /// appending to them. addCategories recurses before adding, so the topmost FileTreeNode
        /// ancestor is listed first and the passed node last, each indented by a tab. The walk
        /// stops at the first parent that is not a FileTreeNode, and that parent is never listed.
        /// </summary>
        public DataListBox()
        {
            Font = new Font(FontFamily.GenericSansSerif, 9);
            ForeColor = Color.DarkBlue;
        }
        //Really, these are just simple rewrites of the add method, just
        //with the dictionary forms of data.
        public void setFields(FileTreeNode currNode)
        {
                //first, we clear everything, so we don't waver
            Items.Clear();
                //then we add the name...
            Items.Add("Name: " + currNode.Text);
                //and the frequency
            Items.Add("Frequency: " + currNode.Frequency);
                //then duration
            Items.Add("Duration: " + currNode.Duration + " ms");
                //then the percent.
            Items.Add("Percent: " + currNode.Percent + "%");
        }
        /// <summary>
        /// The recursive function that goes up the tree, finding all of the categories, and
        /// adding it to the listbox, making it so that they're really indented, and that
        /// they go from a more general to a more specific direction. Kind of an odd loop,
        /// I guess. You basically keep processing children until you get the root node,
        /// which is typically named Data Root. We don't want that info to show up, so we
        /// avoid it. 
        /// </summary>
        /// <param name="node">
        /// The current node we are processing. This is usually the parent node of the one
        /// that was selected by the user
        /// </param>
        public void addCategories(FileTreeNode node)
        {
                //while the node isn't null, just check the parent to see if it's also
                //node. We do this because we don't want to add Data Root, which doesn't
                //have a parent, or anything to show that it's actually that...
            if(node != null)
            {
                    //moving on to the parent
                if(node.Parent is FileTreeNode)
                    addCategories((FileTreeNode)node.Parent);
                    //back down the tree, adding each.
                Items.Add("\t" + node.Text);
            }
        }
    }
}
