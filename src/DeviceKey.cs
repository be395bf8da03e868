using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ExperiScope
{
	/// <summary>
	/// Summary description for DeviceKey.
	/// </summary>
	public class DeviceKey : Panel
	{
		private List<Device> devices;
		private SolidBrush brush;

		/// <summary>
		/// Instantiates the DeviceKey.
		/// </summary>
		/// <param name="devicesIn">The device list to show.</param>
		public DeviceKey(List<Device> devicesIn)
		{
			// The list is stored by reference, so addDevice also adds to the caller's list.
			devices = devicesIn;
			this.Font = new Font(FontFamily.GenericSansSerif, 9);
			brush = new SolidBrush(Color.Black);
		}

		public DeviceKey()
		{
			this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | 
				System.Windows.Forms.ControlStyles.AllPaintingInWmPaint | 
				System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer,true);

			devices = new List<Device>();
			this.Font = new Font(FontFamily.GenericSansSerif, 9);
			brush = new SolidBrush(Color.Black);
		}

		public void addDevice(Device device)
		{
			devices.Add(device);
			// Each device row is 20 pixels high, matching the 20-pixel step in paintTo.
			this.Height = devices.Count * 20;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			paintTo(e.Graphics, 0, 0);
		}

		/// <summary>
		/// Paints the DeviceKey on the given graphics with the given offset factors.
		/// </summary>
		/// <param name="graphics">Graphics to paint on.</param>
		/// <param name="offsetX">Amount of x offset.</param>
		/// <param name="offsetY">Amount of y offset.</param>
		public void paintTo(Graphics graphics, int offsetX, int offsetY)
		{
			// Each row is a 30-pixel line in the device color, followed by the name. The first
			// line is at y 5 and later rows are 20 apart, so the third device sits at y 45.
			Pen pen = new Pen(Color.Black, 2);

			int height = 5;
			SizeF size;
			float largestWidth = 30;

			foreach(Device device in devices)
			{
				pen.Color = device.DefaultColor;
				size = graphics.MeasureString(device.Name, Font);
				if (size.Width > largestWidth)
					largestWidth = size.Width;

				graphics.DrawLine(pen, offsetX, offsetY + height, offsetX + 30, offsetY + height);
				graphics.DrawString(device.Name, Font, 
					brush, 
					offsetX + 32, offsetY + height - size.Height/2);

				height += 20;
			}
			pen.Dispose();

			// Width is set during painting, so it follows the last paint. It is 32 plus the widest
			// name, with that width at least 30; a widest name of 50.4 gives 82.
			this.Width = 32 + (int)largestWidth;
		}
	}
}
