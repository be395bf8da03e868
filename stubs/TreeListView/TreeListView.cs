// Stand-in for the third-party TreeListView control (assembly System.Windows.Forms.TreeListView),
// which no package registry serves. It holds only the members that ExperiScope calls: a ListView
// in Details view whose rows are a tree of items, each indented under its parent while that parent
// is expanded, with a plus/minus glyph that a double-click toggles.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms
{
    public enum TreeListViewExpandMethod { IconDbleClick }

    public interface ITreeListViewItemComparer : IComparer
    {
        SortOrder SortOrder { get; set; }
        int Column { get; set; }
    }

    public class TreeListViewEventArgs : EventArgs
    {
    }

    public class TreeListView : ListView
    {
        private TreeListViewItemCollection items;

        public TreeListView()
        {
            items = new TreeListViewItemCollection(this, null);
            View = View.Details;
            FullRowSelect = true;
        }

        public new TreeListViewItemCollection Items { get { return items; } }
        public TreeListViewExpandMethod ExpandMethod { get; set; }
        public bool ShowPlusMinus { get; set; }

        public ListViewItem GetItemAt(Point point)
        {
            return GetItemAt(point.X, point.Y);
        }

        protected virtual void OnAfterExpand(TreeListViewEventArgs e) { }
        protected virtual void OnAfterCollapse(TreeListViewEventArgs e) { }

        /// <summary>Lays the visible rows out again from the tree.</summary>
        internal void refresh()
        {
            if (SmallImageList == null)
                SmallImageList = new ImageList();
            if (SmallImageList.Images.Count == 0)
            {
                SmallImageList.Images.Add(glyph(true));
                SmallImageList.Images.Add(glyph(false));
            }
            BeginUpdate();
            base.Items.Clear();
            addRows(items, 0);
            EndUpdate();
        }

        private void addRows(TreeListViewItemCollection collection, int level)
        {
            foreach (TreeListViewItem item in collection)
            {
                item.IndentCount = level;
                item.ImageIndex = (!ShowPlusMinus || item.Items.Count == 0) ? -1 : (item.expanded ? 1 : 0);
                base.Items.Add(item);
                if (item.expanded)
                    addRows(item.Items, level + 1);
            }
        }

        private Bitmap glyph(bool plus)
        {
            Size size = SmallImageList.ImageSize;
            Bitmap image = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(image))
            {
                int mid = size.Height / 2;
                g.DrawRectangle(Pens.Gray, 2, 2, size.Width - 5, size.Height - 5);
                g.DrawLine(Pens.Black, 4, mid, size.Width - 5, mid);
                if (plus)
                    g.DrawLine(Pens.Black, size.Width / 2, 4, size.Width / 2, size.Height - 5);
            }
            return image;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            TreeListViewItem item = GetItemAt(e.X, e.Y) as TreeListViewItem;
            if (item != null && item.Items.Count > 0 && item.GetBounds(ItemBoundsPortion.Icon).Contains(e.Location))
            {
                item.expanded = !item.expanded;
                refresh();
                if (item.expanded)
                    OnAfterExpand(new TreeListViewEventArgs());
                else
                    OnAfterCollapse(new TreeListViewEventArgs());
            }
            base.OnMouseDoubleClick(e);
        }
    }

    public class TreeListViewItem : ListViewItem
    {
        private TreeListViewItemCollection items;
        internal TreeListViewItemCollection container;
        internal bool expanded;

        public TreeListViewItem(string text) : base(text)
        {
            items = new TreeListViewItemCollection(null, this);
        }

        public TreeListViewItemCollection Items { get { return items; } }

        public TreeListViewItem Parent
        {
            get { return container == null ? null : container.Parent; }
        }

        public TreeListView TreeListView
        {
            get { return container == null ? null : container.TreeListView; }
        }

        /// <summary>Takes this item out of its parent's collection.</summary>
        public void Remove()
        {
            if (container != null)
                container.Remove(this);
        }

        /// <summary>Expands the item's ancestors, then scrolls to it.</summary>
        public new void EnsureVisible()
        {
            for (TreeListViewItem parent = Parent; parent != null; parent = parent.Parent)
                parent.expanded = true;
            if (TreeListView != null)
            {
                TreeListView.refresh();
                base.EnsureVisible();
            }
        }
    }

    public class TreeListViewItemCollection : IEnumerable
    {
        private List<TreeListViewItem> items;
        private TreeListView owner;
        private TreeListViewItem parent;

        internal TreeListViewItemCollection(TreeListView owner, TreeListViewItem parent)
        {
            items = new List<TreeListViewItem>();
            this.owner = owner;
            this.parent = parent;
        }

        public TreeListViewItem Parent { get { return parent; } }
        public ITreeListViewItemComparer Comparer { get; set; }
        public int Count { get { return items.Count; } }
        public TreeListViewItem this[int index] { get { return items[index]; } }

        internal TreeListView TreeListView
        {
            get { return owner != null ? owner : (parent == null ? null : parent.TreeListView); }
        }

        /// <summary>Adds the item; it is not taken out of a collection that held it before.</summary>
        public void Add(TreeListViewItem item)
        {
            item.container = this;
            items.Add(item);
            changed();
        }

        public void Remove(TreeListViewItem item)
        {
            if (items.Remove(item))
            {
                if (item.container == this)
                    item.container = null;
                changed();
            }
        }

        /// <summary>Sorts with Comparer (stable); recursive sorts every level below with it too.</summary>
        public void Sort(bool recursive)
        {
            if (Comparer != null)
            {
                for (int i = 1; i < items.Count; i++)
                {
                    TreeListViewItem item = items[i];
                    int j = i - 1;
                    for (; j >= 0 && Comparer.Compare(items[j], item) > 0; j--)
                        items[j + 1] = items[j];
                    items[j + 1] = item;
                }
            }
            if (recursive)
            {
                foreach (TreeListViewItem item in items)
                {
                    item.Items.Comparer = Comparer;
                    item.Items.Sort(true);
                }
            }
            changed();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        // the rows change only where this collection or its glyph is on the screen
        private void changed()
        {
            if (TreeListView != null && (parent == null || parent.ListView != null))
                TreeListView.refresh();
        }
    }
}
