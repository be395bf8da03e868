using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExperiScope.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainOpensTheWindowAndExitDeletesTheUnpackedLibraries()
        {
            string folder = Helpers.TempFolder();
            string saved = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            string[] menus = null;
            bool unpacked = false, toolBar = false;
            EventHandler idle = null;
            idle = delegate
            {
                Application.Idle -= idle;
                TaxonomyWindow window = (TaxonomyWindow)Application.OpenForms[0];
                unpacked = File.Exists("System.Windows.Forms.TreeListView.dll") && File.Exists("System.Runtime.InteropServices.APIs.dll");
                toolBar = window.Controls.Contains(DrawingToolBar.ToolBar);
                menus = new string[] { window.Menu.MenuItems[0].Text, window.Menu.MenuItems[1].Text };
                foreach (MenuItem item in window.Menu.MenuItems[0].MenuItems)
                    if (item.Text == "E&xit")
                        item.PerformClick();
            };
            Application.Idle += idle;
            try
            {
                TaxonomyWindow.Main();
            }
            finally
            {
                Directory.SetCurrentDirectory(saved);
            }
            Assert.Equal(new string[] { "&File", "View" }, menus);
            Assert.True(unpacked);
            Assert.True(toolBar);
            Assert.False(File.Exists(Path.Combine(folder, "System.Windows.Forms.TreeListView.dll")));
            Assert.False(File.Exists(Path.Combine(folder, "System.Runtime.InteropServices.APIs.dll")));
        }
    }
}
