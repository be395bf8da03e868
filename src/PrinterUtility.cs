/*
 * Prints or previews a single Diagram. Both routes raise PrintPage, which goes through
 * doc_PrintPage and print to the diagram's own paintTo, so currDiagram must be set by showDialog
 * or showPreview before any page renders. HasMorePages is never set, so each print produces one
 * page.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;


namespace ExperiScope
{
    /// <summary>
    /// This is a really weird class, to be completely honest. It deals directly with
    /// printing, and yada yada. I wasn't sure how to get this to work upon my first
    /// read through, hence the 'utility' nature.
    /// </summary>
    public class PrinterUtility
    {
        /// <summary>
        /// This is the diagram that the next PrintPage event paints; each show method replaces it.
        /// </summary>
        private Diagram currDiagram;
        private PrintDialog dialog;
        
        public PrinterUtility()
        {
            dialog = new PrintDialog();
            dialog.UseEXDialog = true;
            dialog.AllowPrintToFile = true;
            dialog.AllowSomePages = true;
            // This document is created once and reused for every showDialog call. OriginAtMargins
            // puts (0,0) at the top-left margin corner.
            PrintDocument doc = new PrintDocument();
            doc.DefaultPageSettings.Landscape = true;
            doc.OriginAtMargins = true;
            doc.PrintPage += new PrintPageEventHandler(doc_PrintPage);
            dialog.Document = doc;
            
        }
        public void print(Graphics graphics, int offsetX, int offsetY, int availableWidth)
        {
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            currDiagram.paintTo(graphics, offsetX, offsetY, availableWidth);
        }


        public void showDialog(Diagram diagram){
            currDiagram = diagram;
            if(dialog.ShowDialog() == DialogResult.OK)
            {
               // Printing only starts when the user confirms the dialog.
               dialog.Document.Print();
            }
        }

        public void showPreview(Diagram diagram)
        {
            currDiagram = diagram;
            PrintPreviewDialog previewDialog = new PrintPreviewDialog();
            previewDialog.Width = 900;
            previewDialog.Height = 1000;
            // A fresh document is built for each preview, and it is disposed after the modal
            // preview closes.
            PrintDocument doc = new PrintDocument();
            doc.DefaultPageSettings.Landscape = true;
            doc.OriginAtMargins = true;
            doc.PrintPage += new PrintPageEventHandler(doc_PrintPage);
            previewDialog.Document = doc;
            previewDialog.ShowDialog();
            previewDialog.Dispose();
            doc.Dispose();

        }
        private void doc_PrintPage(object sender, PrintPageEventArgs e)
        {
            // The offsets are zero because the origin is already at the margin, and the margin
            // width bounds the drawing.
            print(e.Graphics, 0, 0, e.MarginBounds.Width);
        }
    }
}
