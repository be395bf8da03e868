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
        public static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>What File > Import does after its two dialogs.</summary>
        public static TaxonomyWindow Import(string folder, string structureFile)
        {
            TaxonomyWindow window = new TaxonomyWindow();
            window.Show();
            FileTree tree = new FileTree(window, folder);
            Set(window, "tree", tree);
            window.addFileTree(tree);
            tree.SaveFileLocation = structureFile;
            GeneralParser parser = new GeneralParser(window, folder);
            Thread parseThread = new Thread(new ThreadStart(parser.process));
            ProgressDialog progressDialog = new ProgressDialog(parseThread);
            Set(window, "progressDialog", progressDialog);
            progressDialog.MdiParent = window;
            progressDialog.Show();
            parseThread.Start();
            while (parseThread.IsAlive)
                Application.DoEvents();
            Application.DoEvents();
            return window;
        }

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
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static object Call(object target, Type type, string method, params object[] args)
        {
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(target, args);
        }
    }
}
