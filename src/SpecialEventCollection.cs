/*
 * Keeps a list of special events and draws them: one vertical line per event down its device's
 * grid, plus its text centred on the event's x position. Labels that would collide are stacked in
 * rows 10 pixels apart. paintTo and textRectangles group the events in the same way, so each
 * rectangle textRectangles returns matches where paintTo drew that label, minus the offsets
 * paintTo adds. A click can then be tested against those rectangles to find the event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

/// <summary>
/// This is a wrapper class for a SpecialEvent list, using some basic list functions as well as providing paintTo and overlap
/// for proper text handling. It also adds a function to return a hash table of the textRectangles used in painting. These rectangles
/// are used to determine if a click has resulted in clicking a special event text label.
/// </summary>
namespace ExperiScope
{
    public class SpecialEventCollection
    {
        /// <summary>
        /// The field is public, so events added or removed through it directly show up on the next
        /// paint the same as those added through Add or Remove.
        /// </summary>
        public List<SpecialEvent> events;
        private Font eventFont;
        private Brush eventBrush;

        /// <summary>
        /// Gives other code the font used to measure and draw labels, so sizes measured elsewhere
        /// match the painted ones.
        /// </summary>
        public Font Font
        {
            get { return eventFont; }
        }

        public SpecialEventCollection()
        {
            events = new List<SpecialEvent>();
            eventFont = new Font(FontFamily.GenericSansSerif, 7.5f);
            eventBrush = new SolidBrush(Color.Black);
        }

        public SpecialEvent this[int i]
        {
            get { return events[i]; }
        }

        public bool Contains(SpecialEvent item)
        {
            return events.Contains(item);
        }

        public void Add(SpecialEvent specialEvent)
        {
            events.Add(specialEvent);
        }

        public void Remove(SpecialEvent specialEvent)
        {
            events.Remove(specialEvent);
        }

        public List<SpecialEvent>.Enumerator GetEnumerator()
        {
            return events.GetEnumerator();
        }

        public void paintTo(Graphics graphics, int offsetX, int offsetY)
        {
            // Each inner list is a group of labels that collide. An event joins the first group
            // holding any member it overlaps, or else starts a new group.
            List<List<SpecialEvent>> lists = new List<List<SpecialEvent>>();
            foreach (SpecialEvent curr in events)
            {
                Boolean flag = false;
                foreach (List<SpecialEvent> list in lists)
                {
                    foreach (SpecialEvent other in list)
                    {
                        if (overlap(graphics, curr, other))
                        {
                            list.Add(curr);
                            flag = true;
                            break;
                        }
                    }
                    if (flag)
                        break;
                }
                if (!flag)
                {
                    List<SpecialEvent> temp = new List<SpecialEvent>();
                    temp.Add(curr);
                    lists.Add(temp);
                }
                // A line is drawn for every event, whatever its group, from the grid's top line to
                // the snapped grid height, both shifted by offsetY.
                graphics.DrawLine(curr.Pen, offsetX + curr.XVal, offsetY + curr.Device.Grid.TopLineY, offsetX + curr.XVal, curr.Device.Grid.snapY(curr.Device.Grid.Height) + offsetY);
            }

            foreach (List<SpecialEvent> list in lists)
            {
                for (int i = 0; i < list.Count; ++i)
                {
                    SizeF size = graphics.MeasureString(list[i].Text, eventFont);
                    // The event's index in its group picks its row, so the first event of each
                    // group stays on the top row at offsetY. Half the measured width is subtracted
                    // so the text is centred on XVal.
                    graphics.DrawString(list[i].Text, eventFont, eventBrush, list[i].XVal - (size.Width / 2) + offsetX, i * 10 + offsetY);
                }
            }
        }

        public Boolean overlap(Graphics graphics, SpecialEvent event1, SpecialEvent event2)
        {
            SpecialEvent left = event1;
            SpecialEvent right = event2;

            // After this swap, left holds the event with the larger XVal; on equal XVal it stays
            // event1.
            if (right.XVal > left.XVal)
            {
                right = event1;
                left = event2;
            }

            float leftWidth = graphics.MeasureString(left.Text, eventFont).Width;
            float rightWidth = graphics.MeasureString(right.Text, eventFont).Width;

            // The labels overlap when the left edge of the larger-XVal label lies before the right
            // edge of the other. Example: XVal 100, width 40 gives a left edge of 80; XVal 70,
            // width 30 gives a right edge of 85; 80 - 85 < 0, so they overlap.
            return left.XVal - (leftWidth / 2) - (right.XVal + (rightWidth / 2)) < 0;
        }

        public Hashtable textRectangles(Graphics graphics)
        {
            Hashtable hashTable = new Hashtable();

            // This repeats paintTo's grouping, so each event gets the same row index here as when
            // it was painted.
            List<List<SpecialEvent>> lists = new List<List<SpecialEvent>>();
            foreach (SpecialEvent curr in events)
            {
                Boolean flag = false;
                foreach (List<SpecialEvent> list in lists)
                {
                    foreach (SpecialEvent other in list)
                    {
                        if (overlap(graphics, curr, other))
                        {
                            list.Add(curr);
                            flag = true;
                            break;
                        }
                    }
                    if (flag)
                        break;
                }
                if (!flag)
                {
                    List<SpecialEvent> temp = new List<SpecialEvent>();
                    temp.Add(curr);
                    lists.Add(temp);
                }
            }

            foreach (List<SpecialEvent> list in lists)
            {
                for (int i = 0; i < list.Count; ++i)
                {

                    SizeF size = graphics.MeasureString(list[i].Text, eventFont);
                    // The rectangle leaves out paintTo's offsets and is the key, with the event as
                    // its value.
                    hashTable.Add(new RectangleF(list[i].XVal - (size.Width / 2), i * 10, size.Width, size.Height), list[i]);
                }
            }

            return hashTable;
        }
    }
}
