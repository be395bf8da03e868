/*
 * Provides one shared, non-top-level tool window that holds the drawing toolbar; the instance is
 * created on first access under a lock.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ExperiScope {
    public sealed class ToolBox : Form {

        private static ToolBox tools= null;
        private static readonly object padlock = new object();
        public static ToolBox toolBox {
            get {
                lock (padlock) {
                    if (tools == null)
                        tools = new ToolBox();
                    return tools;

                }
            }
        }
        private ToolBox() {
            AllowDrop = true;
            TopLevel = false;
            BackColor = Color.White;
            Height = 370;
            Width = 15;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Controls.Add(DrawingToolBar.ToolBar);
        }
        /// <summary>
        /// While the parent form is still alive, disposing only hides the window, so the shared
        /// instance can be shown again.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (ParentForm != null && !ParentForm.Disposing)
                Hide();
            else
                base.Dispose(disposing);

        }
    }
}
