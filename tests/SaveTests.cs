/*
 * Checks the command_diagram XML that saving writes. In the first test a newly drawn diagram goes
 * through a save dialog. In the second, a log opened from an imported copy of the sample folder is
 * written back to its own file. In the third, Save As writes a chosen path after one device's
 * lines were deleted. The first test answers the save dialog through an Application.Idle handler
 * that finds a Save button on any open form and clicks it, while save is still running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace ExperiScope.Tests
{
    public class SaveTests
    {
        /// <summary>
        /// Searches depth-first through nested controls and returns the first Button whose text
        /// equals text once the &amp; mnemonic markers are removed, or null if there is none.
        /// </summary>
        private static Button Find(Control parent, string text)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Button && control.Text.Replace("&", "") == text)
                    return (Button)control;
                Button inside = Find(control, text);
                if (inside != null)
                    return inside;
            }
            return null;
        }

        [Fact]
        public void SavingANewDiagramAsksForAFileNameAndWritesItsGrid()
        {
            TaxonomyWindow window = Helpers.Window;
            Grid grid = Helpers.DrawnGrid(window);
            Helpers.Tool(2);
            Helpers.Mouse(grid, typeof(Grid), "OnMouseDown", MouseButtons.Left, 300, 50);
            Helpers.Tool(0);

            string file = Path.Combine(Helpers.TempFolder(), "drawn.xml");
            SaveFile save = new SaveFile();
            ((SaveFileDialog)Helpers.Get(save, "saveDialog")).FileName = file;
            bool asked = false;
            EventHandler idle = null;
            // The handler unhooks itself before clicking, because Idle can fire again while the
            // click is being handled. The asked flag shows afterwards that a Save button really
            // appeared.
            idle = delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    Button button = Find(form, "Save");
                    if (button != null)
                    {
                        Application.Idle -= idle;
                        asked = true;
                        button.PerformClick();
                        return;
                    }
                }
            };
            Application.Idle += idle;
            save.save(grid.Diagram);

            // The file must hold one tension_increase in the interval, the pointing command from
            // DrawnGrid's icon and the "New Event" special event. The diagram's data must now
            // carry the saved file name.
            Assert.True(asked);
            XmlDocument xml = new XmlDocument();
            xml.Load(file);
            XmlElement root = xml.DocumentElement;
            Assert.Equal("command_diagram", root.Name);
            Assert.Equal("one handed", root["hands"].InnerText);
            Assert.NotNull(root["devices"].FirstChild.Attributes["color"]);
            Assert.Equal(1, root["interval"].GetElementsByTagName("tension_increase").Count);
            Assert.Equal("pointing", root["interval"]["command_event"].GetAttribute("type"));
            Assert.Equal("New Event", root["interval"]["special_event"].GetAttribute("text"));
            Assert.Equal(file, grid.Data.FileName);
        }

        [Fact]
        public void SavingAnOpenedLogWritesToTheFileItsGridNames()
        {
            string folder = Helpers.TempFolder();
            // The sample logs are copied so the save rewrites files in a temp folder rather than
            // in the shared data folder.
            foreach (string file in Directory.GetFiles(Helpers.Data))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            TaxonomyWindow window = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml"));
            FileTreeNode log = (FileTreeNode)Helpers.Find(window.Tree.Items, "palette", "toolglass", "correct", "kk2hrr", "user=2").Items[0];
            log.selectAndView(window, new Diagram(), false);

            // No dialog is answered here. The opened log's diagram is expected to be written back
            // to palette_toolglass_user2.xml in the copied folder.
            new SaveFile().save(log.GridsShown[0].Diagram);

            XmlDocument xml = new XmlDocument();
            xml.Load(Path.Combine(folder, "palette_toolglass_user2.xml"));
            Assert.Equal("two handed", xml.DocumentElement["hands"].InnerText);
            Assert.Equal("kk2hrr", xml.DocumentElement.GetAttribute("name"));
            Assert.NotNull(xml.DocumentElement["devices"]["pen"]);
            Assert.Equal("nondominant", xml.DocumentElement["devices"]["puck"].GetAttribute("hand"));
            Assert.Equal("homing", xml.DocumentElement["interval"]["command_event"].GetAttribute("type"));
        }

        [Fact]
        public void SaveAsWritesTheChosenFileWithADeviceThatHasNoChanges()
        {
            string folder = Helpers.TempFolder();
            // A green button device with start intensity 2 is inserted as the first device of a
            // copied marking log.
            File.WriteAllText(Path.Combine(folder, "button.xml"), File.ReadAllText(Path.Combine(Helpers.Data, "menu_marking_user1.xml"))
                .Replace("<devices>", "<devices><button hand=\"dominant\" start_intensity=\"2\" color=\"Green\"/>"));
            TaxonomyWindow window = Helpers.Import(folder, Path.Combine(Helpers.TempFolder(), "s.xml"));
            FileTreeNode log = (FileTreeNode)Helpers.Find(window.Tree.Items, "menu", "marking", "correct", "kpkvlrrv", "user=1").Items[0];
            log.selectAndView(window, new Diagram(), false);
            // the button's lines selected and deleted
            Grid grid = log.GridsShown[0];
            // The button's line is found by its green pen, compared by ARGB value. It is then
            // boxed from 5 pixels before its start to 5 pixels past its end, within 5 pixels of
            // its y, and deleted.
            Line button = grid.Lines.Lines.Find(line => line.Pen.Color.ToArgb() == Color.Green.ToArgb());
            Helpers.Drag(grid, MouseButtons.Right, (int)button.StartPoint.X - 5, (int)button.StartPoint.Y - 5, (int)button.EndPoint.X + 5, (int)button.StartPoint.Y + 5);
            Helpers.Call(grid, typeof(Grid), "OnKeyDown", new KeyEventArgs(Keys.Delete));
            Assert.DoesNotContain(grid.Lines.Lines, line => line.Pen.Color == button.Pen.Color);

            string chosen = Path.Combine(Helpers.TempFolder(), "chosen.xml");
            new SaveFile().saveAs(grid.Diagram, chosen);

            XmlDocument xml = new XmlDocument();
            xml.Load(chosen);
            // The button has no lines left, yet it must still be written with its start_intensity
            // of 2.
            Assert.Equal("2", xml.DocumentElement["devices"]["button"].GetAttribute("start_intensity"));
            // a point on the first non-dominant command row
            Assert.Equal("0", grid.convertYToIntensity(16 * Diagram.HeightDivision));
        }
    }
}
