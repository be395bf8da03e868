using System;

namespace ExperiScope
{
	/// <summary>
	/// Summary description for SpecialEvent.
	/// </summary>
	public class SpecialEvent
	{
		private float time;
		private bool error;
		private string text;
		private System.Drawing.Pen pen;
		private Device device;
		private float xVal;

		public System.Drawing.Pen Pen
		{
			get { return pen; }
		}

		/// <summary>
		/// Represents the XValue of this SpecialEvent.  This is determined by the time passed
		/// to the SpecialEvent object.  This can be recalculated later so the XValue may change,
		/// but the time will always stay constant.
		/// </summary>
		public float XVal
		{
			get { return xVal;}
		}

		/// <summary>
		/// Represents the device to which this SpecialEvent is connected.
		/// </summary>
		public Device Device
		{
			get { return device; }
			set { device = value; }
		}

		/// <summary>
		/// Represents the time of the event, to correctly order the event, and to
		/// place it correctly on the graph.
		/// </summary>
		public float Time
		{
			get { return time; }
			set { time = value; }
		}
				
		/// <summary>
		/// Passed in text that represents what this event is.
		/// </summary>
		public string Text
		{
			get { return text; }
			set { text = value; }
		}

		/// <summary>
		/// Determines whether this event is an error event.
		/// </summary>
		public bool IsError
		{
			get { return error; }
			set { error = value; }
		}

		public override bool Equals(object obj)
		{
			// Reference equality, so the same instance is always equal to itself.
			if (base.Equals(obj))
				return true;
			if(obj is SpecialEvent)
			{
				SpecialEvent rhs = (SpecialEvent) obj;
				// Needs non-null Text and Device on both events. Time must match exactly, since
				// floats are compared with ==.
				if (rhs.Text.Equals(text) && rhs.Time == time && rhs.IsError == error && rhs.Device.Equals(device))
					return true;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Uses the same four fields as Equals, so equal events hash alike. It throws if text
			// or device is null.
			return text.GetHashCode() ^ time.GetHashCode() ^ error.GetHashCode() ^ device.GetHashCode();
		}

		public SpecialEvent(float time, bool error, string text, Device deviceIn, System.Drawing.Pen pen)
		{
			this.time = time;
			this.text = text;
			this.error = error;

			device = deviceIn;
			// XVal is worked out once, here, from time. deviceIn and its Grid must be non-null.
			xVal = device.Grid.convertTimeToX(time);
			this.pen = pen;
		}
	}
}
