/*
 * A small fixed tool window shows a label, a progress bar and a Cancel button for a worker thread
 * passed in by the caller. Callers update LabelText and the exposed ProgressBar. Closing the
 * window by any route, Cancel included, aborts that thread if it is still running.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace ExperiScope
{
    public class ProgressDialog : Form
    {
        private ProgressBar progressBar;
        private Thread thread;
        private Button cancel;
        private Label label;

        public string LabelText
        {
            get { return label.Text; }
            // Calling Invalidate and then Update makes the label repaint at once instead of
            // waiting for the next paint cycle.
            set { label.Text = value; label.Invalidate(); label.Update(); }
        }

        public ProgressBar ProgressBar
        {
            get { return progressBar; }
        }

        public ProgressDialog(Thread t)
        {
            this.Text = "Processing Data";
            label = new Label();
            label.AutoSize = true;
            label.Text = "Parsing...";
            label.Font = new Font(FontFamily.GenericSansSerif, 12);
            label.Location = new Point(25, 25);
            this.Controls.Add(label);
            
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.ShowInTaskbar = false;
            this.Width = 300;
            this.Height = 150;
            
            progressBar= new ProgressBar();
            progressBar.Width = 250;
            this.Controls.Add(progressBar);
            progressBar.Location = new Point(25, 50);

            // Kept so that OnClosing can stop it.
            thread = t;
            cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Click += new EventHandler(cancel_Click);
            cancel.Location = new Point(200, 100);
            this.Controls.Add(cancel);
            cancel.Show();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // This runs before base.OnClosing, so the worker is stopped even if a Closing handler
            // later cancels the close.
            if (thread.IsAlive)
            {
                try
                {
                    thread.Abort();
                }
                catch (ThreadAbortException)
                {

                }
            }
            base.OnClosing(e);
        }

        private void cancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
