/*
 * Runs the program's Main in a separate AppDomain, with the current directory switched to an empty
 * temp folder. While the window is up, it records the window's title and first two menus, whether
 * the drawing toolbar is on the window, and whether the TreeListView library file has been
 * unpacked into that folder. It then clicks E&xit, after which the toolbox must be disposed and
 * the folder empty. The assembly attribute turns off parallel test runs, which the shared window
 * and toolbar in the other tests also depend on.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExperiScope.Tests
{
    public class StartTests
    {
        // Application.Exit ends Windows Forms for the whole domain, so the program runs in one of its own.
        public class Runner : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the new domain. Runner derives from MarshalByRefObject, so the test
            /// holds a proxy and only the result string crosses back.
            /// </summary>
            public string Run()
            {
                string result = "";
                EventHandler idle = null;
                // The handler unhooks itself so it runs once, on the first idle of Main's message
                // loop. It reads the window as the first open form and clicks E&xit, which lets
                // Main return.
                idle = delegate
                {
                    Application.Idle -= idle;
                    TaxonomyWindow window = (TaxonomyWindow)Application.OpenForms[0];
                    result = window.Text + " " + window.Menu.MenuItems[0].Text + " " + window.Menu.MenuItems[1].Text
                        + " toolbar=" + window.Controls.Contains(DrawingToolBar.ToolBar)
                        + " unpacked=" + File.Exists("System.Windows.Forms.TreeListView.dll");
                    foreach (MenuItem item in window.Menu.MenuItems[0].MenuItems)
                        if (item.Text == "E&xit")
                            item.PerformClick();
                };
                Application.Idle += idle;
                TaxonomyWindow.Main();
                return result + " toolbox disposed=" + ToolBox.toolBox.IsDisposed;
            }
        }

        [Fact]
        public void MainOpensTheWindowAndExitDeletesTheUnpackedLibraries()
        {
            string folder = Helpers.TempFolder();
            string saved = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            // The new domain reuses this domain's setup so it loads the same test and program
            // assemblies.
            AppDomain domain = AppDomain.CreateDomain("start", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Runner runner = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
                Assert.Equal("ExperiScope &File View toolbar=True unpacked=True toolbox disposed=True", runner.Run());
            }
            finally
            {
                // The domain is unloaded before the old directory is restored and the folder is
                // checked for leftover files.
                AppDomain.Unload(domain);
                Directory.SetCurrentDirectory(saved);
            }
            Assert.Empty(Directory.GetFiles(folder));
        }
    }
}
