using System;
using System.Windows.Forms;

/// <summary>
/// Box.cs
/// 
/// The text box that opens over a special event's text or a grid's category label
/// when the text tool clicks it; Return sets the typed text on that object.
/// </summary>
namespace ExperiScope
{
    public class Box : TextBox
    {

        private Object currTextObj;

        public Object CurrTextObj
        {
            get { return currTextObj; }
            set { currTextObj = value; }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Return trims the text. Empty text leaves the target unchanged, but the box hides
            // either way.
            if (e.KeyCode == Keys.Return)
            {
                this.Text = this.Text.Trim();
                if (this.Text.Length > 0)
                {
                    setObjValue();
                }
                this.Hide();
            }

        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Takes focus on hover, so typing reaches the box without a click.
            this.Focus();
        }

        protected override void OnKeyPress(KeyPressEventArgs e) 
        {
            base.OnKeyPress(e);
        }

        private void setObjValue()
        {
            // Only Label and SpecialEvent targets receive the text. Any other object, or null, is
            // ignored.
            if (currTextObj is Label)
            {
                ((Label)currTextObj).Text = this.Text;
                ((Label)currTextObj).BringToFront();
            }
            else if (currTextObj is SpecialEvent)
            {
                ((SpecialEvent)currTextObj).Text = this.Text;
            }


        }
    }
}
