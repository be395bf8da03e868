using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;
using System.Drawing;
using System.Collections;

namespace ExperiScope
{
	/// <summary>
	/// Summary description for SaveFile.
	/// </summary>
	public class SaveFile
	{
		private string startDirectory;

		private SaveFileDialog saveDialog;

		public SaveFile()
		{
			startDirectory = Directory.GetCurrentDirectory();
			saveDialog = new SaveFileDialog();
			saveDialog.InitialDirectory = startDirectory;
		}

		// the default save( ) method, for standard Grids.
		public void ShowDialog(Diagram diagIn)
		{
			saveDialog.Filter = "xml files (*.xml)|*.XML";
			saveDialog.RestoreDirectory = true;

			if (saveDialog.ShowDialog() == DialogResult.OK)
				saveAs(diagIn, saveDialog.FileName);

			// The next dialog opens from the last chosen file name.
			saveDialog.InitialDirectory = saveDialog.FileName;
		}

		public void ShowDialog(Grid grid)
		{
			saveDialog.Filter = "xml files (*.xml)|*.XML";
			saveDialog.RestoreDirectory = true;

			if (saveDialog.ShowDialog() == DialogResult.OK)
				saveAs(grid, saveDialog.FileName);

			saveDialog.InitialDirectory = saveDialog.FileName;
		}

		public void saveAs(Diagram diagIn, String fileName)
		{
			// Only the first grid takes the chosen name, so Grids must not be empty. save then
			// writes each grid to its own FileName, and any grid still unnamed opens its own
			// dialog.
			diagIn.Grids[0].Data.FileName = fileName;
			save(diagIn);
		}

		public void saveAs(Grid gridIn, String fileName)
		{
			gridIn.Data.FileName = fileName;
			save(gridIn);
		}

		public void save(Diagram diagram)
		{
			foreach(Grid grid in diagram.Grids)
			{
				save(grid);
			}
		}


		/// <summary>
		/// An empty FileName goes through the dialog, whose saveAs sets the name before calling
		/// back here. A cancelled dialog writes nothing.
		/// </summary>
		public void save(Grid grid)
		{
			// if the FileName isn't set, then show the dialog/save as
			if(grid.Data.FileName == "")
			{
				ShowDialog(grid);
				return;
			}

			// create the writer
			XmlTextWriter writer = new XmlTextWriter(grid.Data.FileName, Encoding.ASCII);
			// The root command_diagram holds frequency_data, devices, hands, an interval of timed
			// events, then one max_speed_distribution per speed graph. The writer is closed even
			// if writing fails, which can leave a partial file.
			try
			{
				writer.Indentation = 4;
				writer.Formatting = Formatting.Indented;

				// begin to write the file
				writer.WriteStartElement("command_diagram");
				if(grid.Category != null)
					writer.WriteAttributeString("category", grid.Category);
				writer.WriteAttributeString("name", grid.Data.Pattern);

				// write the frequency data from the GridData
				writer.WriteStartElement("frequency_data");
				writer.WriteAttributeString("frequency", grid.Data.Frequency.ToString());
				// Both numbers use the current culture, and "N2" gives two decimals with group
				// separators.
				writer.WriteAttributeString("percent", grid.Data.Percent.ToString("N2"));
				writer.WriteEndElement();

				// write the devices
				writeDevices(writer, grid);

				// check to see if it is a one or two handed grid
				string hands = "one handed";
				if (grid is TwoHandedGrid)
					hands = "two handed";

				// write what hand this is for
				writer.WriteStartElement("hands");
				writer.WriteRaw(hands);
				writer.WriteEndElement();

				// calculate the end time from the "findEndTime" function
				writer.WriteStartElement("interval");
				writer.WriteAttributeString("end_time", (findEndTime(grid)).ToString());
				// Each device's Lines here is the set that writeDevices rebuilt from line colors.
				foreach(Device d in grid.Devices)
				{
					// Lines are written in the order their own comparison sorts them.
					d.Lines.Sort();
					foreach(Line line in d.Lines)
					{
						// Flat lines produce no tension element, but their icons are still
						// written.
						if (line.slope != 0)
						{
							// Times come from the smaller and the larger X, so the direction a
							// line was drawn in does not matter.
							int startTime = grid.convertXtoTime((int)Math.Min(line.StartPoint.X, line.EndPoint.X));
							int endTime = grid.convertXtoTime((int)Math.Max(line.StartPoint.X, line.EndPoint.X));

							int duration = endTime - startTime;

							// if the devices is a dominant device and it has a positive slope
							// or it is a non-dominant and has a negative slope
							// it is an increase event
							if ((line.slope < 0 && d.Hand == Hand.Dominant) || 
								(line.slope > 0 && d.Hand == Hand.NonDominant))
							{
								// Increases are stamped with endTime and decreases with startTime.
								// The slope sign that means an increase is opposite for the two
								// hands.
								writer.WriteStartElement("tension_increase");
								writer.WriteAttributeString("time", endTime.ToString());
							}
							// everything else that isn't zero, even for non dominants is a decrease event
							if ((line.slope > 0 && d.Hand == Hand.Dominant) || 
								(line.slope < 0 && d.Hand == Hand.NonDominant))
							{
								writer.WriteStartElement("tension_decrease");
								writer.WriteAttributeString("time", startTime.ToString());
							}
							writer.WriteAttributeString("scope", (grid.yScope(line.StartPoint.Y)).ToString());
							writer.WriteAttributeString("duration", duration.ToString());
							writer.WriteAttributeString("device", d.Name);
							writer.WriteEndElement();
						}

						// write out all ActionIcons
						foreach(ActionIcon icon in line.Icons)
						{
							writer.WriteStartElement("command_event");
							writer.WriteAttributeString("type", icon.Name);
							writer.WriteAttributeString("time", grid.convertXtoTime(icon.Center.X).ToString());
							writer.WriteAttributeString("device", d.Name);
							writer.WriteEndElement();
						}
					}
				}

				// write out special events
				foreach(SpecialEvent ev in grid.SpecialEvents)
				{
					writer.WriteStartElement("special_event");
					writer.WriteAttributeString("time", ev.Time.ToString());
					writer.WriteAttributeString("text", ev.Text);
					writer.WriteAttributeString("error", ev.IsError.ToString());
					writer.WriteAttributeString("device", ev.Device.Name);
					writer.WriteEndElement();
				}

				writer.WriteEndElement();

				// write out the max speed graphs
				foreach(SpeedGraph gr in grid.SpeedGraphs)
				{
					writer.WriteStartElement("max_speed_distribution");
					writer.WriteAttributeString("device", gr.Device.Name);
					foreach(PointF point in gr.RawPoints)
					{
						writer.WriteStartElement("data_entry");
						writer.WriteAttributeString("x_value", point.X.ToString());
						writer.WriteAttributeString("y_value", point.Y.ToString());
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				// close it up
				writer.Flush();
			}
			finally
			{
				writer.Close();
			}
		}

		/// <summary>
		/// Writes out the intensity devices to the file to be loaded correctly later.
		/// </summary>
		/// <param name="writer"></param>
		/// <param name="grid"></param>
		private void writeDevices(XmlTextWriter writer, Grid grid)
		{
			Hashtable colorMappings = new Hashtable();
			// make sure that none of the lines belong to devices, this causes overlaps if
			// we don't clear out the connected devices
			foreach(Device device in grid.Devices)
			{
				// Each device's DefaultColor must be unique, since Hashtable.Add throws on a
				// duplicate key. Clearing Lines first keeps lines from being listed twice.
				colorMappings.Add(device.DefaultColor, device);
				device.Lines.Clear();
			}

			// since a device must be manually created then changed with all the lines later
			// some lines might exist that don't have a device.  this will create a
			// device for it if it doesn't have one.
			int i = 1;
			foreach(Line line in grid.Lines)
			{
				// A line whose color matches no device gets a new device named device1, device2
				// and so on. On a two-handed grid that device is made NonDominant if the line
				// starts below BottomDomLineY.
				if (!colorMappings.ContainsKey(line.Pen.Color))
				{
					Device d = new Device(grid);
					d.Name = "device" + i;
					d.Lines.Add(line);

					if (grid is TwoHandedGrid && line.StartPoint.Y > grid.BottomDomLineY)
						d.Hand = Hand.NonDominant;

					d.DefaultColor = line.Pen.Color;
					colorMappings.Add(line.Pen.Color, d);
					grid.Devices.Add(d);
					i++;
				}
				else
				{
					Device d = (Device) colorMappings[line.Pen.Color];
					if(!d.Lines.Contains(line))
						d.Lines.Add(line);
				}
			}

			// write out the devices
			writer.WriteStartElement("devices");
			// Hashtable order is unspecified, so devices may not be written in list order.
			foreach(Device device in colorMappings.Values)
			{
				// device.Name becomes an element name, so it must be a valid XML name.
				writer.WriteStartElement(device.Name);
				writer.WriteAttributeString("hand", device.Hand.ToString().ToLower());
				writer.WriteAttributeString("color", device.DefaultColor.Name);
				writer.WriteAttributeString("start_intensity", firstPointIntensity(device, grid));

				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		// finds the intensity of the first point of the device
		private string firstPointIntensity(Device device, Grid grid)
		{
			// A device with no lines falls back to StartIntensity. Otherwise the leftmost start or
			// end point gives the intensity.
			if (device.Lines.Count == 0)
				return device.StartIntensity.ToString();
			PointF firstPoint = device.Lines[0].StartPoint;
			
			foreach(Line line in device.Lines)
			{
				// the way its drawn, we'll be able to find the
				// leftmost point by just finding the smallest x value
				// in the device because its continuous
				if (line.StartPoint.X < firstPoint.X)
					firstPoint = line.StartPoint;

				if (line.EndPoint.X < firstPoint.X)
					firstPoint = line.EndPoint;
			}

			return grid.convertYToIntensity(firstPoint.Y);
		}

		// finds the end time, based on the most rightward point
		private int findEndTime(Grid grid)
		{
			// With no lines the end is 2 * WidthDivision. Otherwise it is the rightmost start or
			// end X of any line.
			float end;

			// this way we can have a calculated end time from the width
			// division of the grid
			if (grid.Lines.Count == 0)
				end = grid.WidthDivision * 2;
			// otherwise, calculate the end of the last event
			else
				end = grid.Lines[0].StartPoint.X;

			foreach(Line line in grid.Lines)
			{
				if (line.StartPoint.X > end)
					end = line.StartPoint.X;

				if (line.EndPoint.X > end)
					end = line.EndPoint.X;
			}

			return grid.convertXtoTime(end);
		}
	}
}
