using System.Windows.Forms;
using System.IO;

namespace ExperiScope
{
	/// <summary>
	/// Summary description for Tabulator.
	/// </summary>
	public class Tabulator
	{
		private FileTree tree;
		/// <summary>
		/// Defines the longest/most highly nested automated event category.
		/// </summary>
		private int maxCategories;
		/// <summary>
		/// Defines the longest/most highly nested time length of a defined
		/// pattern.
		/// </summary>
		private int maxEvents;
		
		/// <summary>
		/// Initializes the tree that is passed into this so it can be 
		/// exported to a tab deliminated file.
		/// </summary>
		/// <param name="tree"></param>
		public Tabulator(FileTree tree)
		{
			this.tree = tree;
		}

		/// <summary>
		/// Writes out a tab deliminated file from the constructor given tree.
		/// </summary>
		/// <param name="stream">Stream to write the file to.</param>
		public void writeTabs(Stream stream)
		{
			// setMaxes must run before anything is written, because the header and every row are
			// padded to its maxima. The fields are never reset, so a second call on the same
			// Tabulator keeps any larger earlier values.
			StreamWriter writer = new StreamWriter(stream);
			// set the max categories and the max events
			setMaxes(tree.Items);
			// write the header for the file
			writer.Write("Pattern\tID");

			// for the maxCategories, write the appropriate header tag
			for(int i = 1; i <= maxCategories; i++)
			{
				// With maxCategories 2 and maxEvents 3 the header has 2 + 2 + 3 + 3 + 1 = 11
				// columns.
				writer.Write("\tCategory " + i.ToString());
			}

			// write a fixed number of tags for frequency, duration, and std dev
			writer.Write("\tFrequency\tDuration\tStd Dev");

			// similar to before, except for maxEvents, write a time tag
			for(int i = 1; i <= maxEvents; i++)
			{
				writer.Write("\tTime " + i.ToString());
			}

			// finish with is error tag
			writer.Write("\tIs Error\n");

			// write all nodes
			foreach(FileTreeNode node in tree.Items)
			{
				writeSingleNode(writer, node);
			}

			writer.Flush();
			// Closing the writer also closes the stream that was passed in.
			writer.Close();
		}

		/// <summary>
		/// Method for the given node, and each of its children's nodes
		/// with the stream passed.
		/// </summary>
		/// <param name="writer">Writer to write to.</param>
		/// <param name="node">Node to collect data from and pass to each child also.</param>
		private void writeSingleNode(StreamWriter writer, FileTreeNode node)
		{
			// will be non-null if this node is a pattern node
			if(node.Data != null)
			{
				// will be non-null when this node has event data
				if (node.Data.ID != null)
				{
					// Only nodes with Data and a non-null ID get a row. Their children are still
					// visited below.
					writer.Write(node.Data.Pattern);
					writer.Write("\t" + node.Data.ID);

					foreach(string category in node.Data.Categories)
					{
						writer.Write("\t" + category);
					}

					// Short category lists are padded with "0". A row with one category and
					// maxCategories 3 gets two "\t0" cells, so every column lines up with the
					// header.
					for(int i = node.Data.Categories.Count; i < maxCategories; i++)
						writer.Write("\t0");

					// write the frequency, duration, and standard deviation
					writer.Write("\t" + node.Frequency);
					writer.Write("\t" + node.Duration);
					writer.Write("\t" + node.StdDev);

					// write the exact times where these events occurred
					foreach(GeneralEvent ev in node.Data.RawInfo.AllEvents)
					{
						writer.Write("\t" + ev.time);
					}

					// Event times are padded in the same way up to maxEvents.
					for(int i = node.Data.RawInfo.AllEvents.Count; i < maxEvents; i++)
						writer.Write("\t0");

					// if the pattern is an error signal the ending line
					// with a "1" otherwise "0";
					if (node.Data.Error)
						writer.Write("\t1\n");
					else
						writer.Write("\t0\n");
				}
			}

			// recursivly write all the nodes of the child
			foreach(FileTreeNode childNode in node.Items)
			{
				// Depth first, so a parent's row comes before its children's rows.
				writeSingleNode(writer, childNode);
			}
		}

		/// <summary>
		/// Recursively goes through every tree node in the TreeListViewItemCollection and any children it has and
		/// sets the max value for the events and the categories counters;
		/// </summary>
		/// <param name="nodes">List of FileTreeNodes to evaluate.</param>
		private void setMaxes(TreeListViewItemCollection nodes)
		{
			foreach(FileTreeNode node in nodes)
			{
				if (node.Data != null)
				{
					// check for events
					if (node.Data.RawInfo.AllEvents.Count > maxEvents)
					{
						maxEvents = node.Data.RawInfo.AllEvents.Count;
					}
					// check for categories
					if (node.Data.Categories.Count > maxCategories)
					{
						maxCategories = node.Data.Categories.Count;
					}
				}

				// go through children nodes, if they exist.
				setMaxes(node.Items);
			}
		}
	}
}
