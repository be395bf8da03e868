/*
 * Turns parsed recording data into a drawable grid inside a diagram. process sizes a one- or
 * two-handed grid from the highest task and command levels recorded for each hand. It then creates
 * one Device per recorded device, keyed by name, and attaches the grid, devices and device key to
 * the diagram. Next it replays every recorded event onto those devices and builds a normalized
 * speed graph for each graph key. The add* helpers append each event to the grid's own RawInfo
 * lists and place it on the device at a time snapped to a multiple of 50 by roundTime. The
 * XmlTextReader overloads read the same kinds of entries directly from XML elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;

namespace ExperiScope {
    public class FileOpenSetup {
        private string startDirectory;
        public OpenFileDialog openDialog;
        public TaxonomyWindow window;
        public string StartDirectory {
            get {
                return startDirectory;
            }
            set {
                startDirectory = value;
            }
        }
        public FileOpenSetup(TaxonomyWindow window) {

            this.window = window;
            // StartDirectory defaults to the process's current directory at construction and is
            // copied into the dialog each time ShowDialog runs.
            startDirectory = Directory.GetCurrentDirectory();
            openDialog = new OpenFileDialog();
        }
        public Diagram ShowDialog() {
            Diagram diagram = new Diagram();
            openDialog.InitialDirectory = startDirectory;
            // The filter pairs a display label with a pattern; only one entry is defined, so the
            // dialog offers just XML files.
            openDialog.Filter = "xml files (*.xml)|*.XML";
            // RestoreDirectory makes the dialog put the process's current directory back after it
            // closes.
            openDialog.RestoreDirectory = true;
            return diagram;
        }
        /// <summary>
        /// data.RawInfo must already be filled in; the grid keeps a reference to data, and every
        /// later event helper appends to that same RawInfo through device.Grid.Data.
        /// </summary>
        public Grid process(Data data, Diagram diagram) {
            Hashtable devices;
            Grid grid;
            string pattern = data.Pattern;
            int numHands = data.NumHands;

            // Row counts are one more than the highest level recorded for each hand and scope, so
            // a highest command level of 3 gives 4 rows.
            int domCommand = data.RawInfo.getMax(Hand.Dominant, Scope.Command) + 1;
            int domTask = data.RawInfo.getMax(Hand.Dominant, Scope.Task)+1;
            int nonDomCommand = data.RawInfo.getMax(Hand.NonDominant, Scope.Command)+1;
            int nonDomTask = data.RawInfo.getMax(Hand.NonDominant, Scope.Task)+1;
            // A section whose highest level is 0 would get a single row, so it is raised to 2:
            // getMax 0 gives 1, which becomes 2, while getMax 3 stays at 4.
            domCommand = domCommand == 1 ? 2 : domCommand;
            domTask = domTask == 1 ? 2 : domTask;
            nonDomTask = nonDomTask == 1 ? 2 : nonDomTask;
            nonDomCommand = nonDomCommand == 1 ? 2 : nonDomCommand;
            // Exactly two hands selects TwoHandedGrid, whose constructor takes the non-dominant
            // task and command counts before the dominant ones; any other hand count builds a
            // plain Grid from the dominant counts, recomputed here without the minimum of 2.
            if (numHands == 2) {
                grid = new TwoHandedGrid(nonDomTask, nonDomCommand, domTask, domCommand, 1000);
            } else
                grid = new Grid(data.RawInfo.getMax(Hand.Dominant, Scope.Task) + 1,
                    data.RawInfo.getMax(Hand.Dominant, Scope.Command) + 1, 1000);

            // hashDevices reads only data, so it can run before grid.Data is set; the event replay
            // further down cannot.
            devices = hashDevices(data, grid);

            grid.Title = pattern;
            // Must be assigned before buildDevices, because addIncrease and its siblings reach
            // RawInfo through device.Grid.Data.
            grid.Data = data;
            grid.Category = data.Category;


            diagram.addGrid(grid);

            // The width covers the recording's duration snapped to a multiple of 50, plus a margin
            // of 50. For example, a duration of 4980 snaps to 5000, and the width is
            // convertTimeToX of 5000 plus 50.
            String endtime = roundTime(data.Duration.ToString()).ToString();
            grid.Width = (int)grid.convertTimeToX(endtime) + 50;

            // Called only after the grid has been added to the diagram and its width set.
            diagram.setScrollBarValues();
            // Devices join the grid's list and its key before any events are replayed onto them.
            foreach (Device d in devices.Values) {
                grid.Devices.Add(d);
                grid.DeviceKey.addDevice(d);
            }
            buildDevices(data, devices);

            processSpeedDistribution(data, grid, devices);
            // addToGrid runs last, after events and speed graphs are in place.
            foreach (Device d in devices.Values)
                d.addToGrid();
            return grid;
        }
        /// <summary>
        /// Returns the largest Y. The list must hold at least one point, because an empty list
        /// makes points[0] throw ArgumentOutOfRangeException. The three helpers below scan the same
        /// way for the smallest Y and the largest and smallest X.
        /// </summary>
        private float findMaxY(List<PointF> points) {

            float maxY = points[0].Y;
            for (int j = 1; j < points.Count; j++)
                if (points[j].Y > maxY)
                    maxY = points[j].Y;
            return maxY;

        }
        private float findMinY(List<PointF> points) {

            float minY = points[0].Y;
            for (int j = 1; j < points.Count; j++)
                if (points[j].Y < minY)
                    minY = points[j].Y;

            return minY;

        }
        private float findMaxX(List<PointF> points) {
            float maxX = points[0].X;
            for (int i = 1; i < points.Count; i++)
                if (points[i].X > maxX)
                    maxX = points[i].X;

            return maxX;
        }
        private float findMinX(List<PointF> points) {
            float minX = points[0].X;
            for (int i = 1; i < points.Count; i++)
                if (points[i].X < minX)
                    minX = points[i].X;
            return minX;
        }

        /// <summary>
        /// For every graph key in RawInfo.Graphs, scales the points into the unit square: X by (x -
        /// minX) / (maxX - minX) and Y by (y - minY) / (maxY - minY). For example, (10,2), (20,4),
        /// (30,6) become (0,0), (0.5,0.5), (1,1).
        /// </summary>
        private void processSpeedDistribution(Data data, Grid grid, Hashtable devices) {
            foreach (string key in data.RawInfo.Graphs.Keys) {
                List<PointF> normalized = new List<PointF>();
                List<PointF> points = (List<PointF>)data.RawInfo.Graphs[key];

                float maxX = findMaxX(points);
                float minX = findMinX(points);
                float maxY = findMaxY(points);
                float minY = findMinY(points);

                // When every X is equal the range falls back to 1, so all normalized X become 0
                // instead of dividing by zero; a flat Y series likewise maps every Y to 0.
                float rangeX = maxX > minX ? maxX - minX : 1;
                foreach (PointF p in points)
                    if (maxY != minY)
                        normalized.Add(new PointF((p.X - minX) / rangeX, (p.Y - minY) / (maxY - minY)));
                    else
                        normalized.Add(new PointF((p.X - minX) / rangeX, 0));

                // The graph key doubles as the device name. Hashtable returns null for a key with
                // no device, and that null is passed on. The raw points are kept alongside the
                // normalized ones.
                SpeedGraph s = new SpeedGraph((Device)devices[key], grid,
                    points, normalized, data.Duration);
                grid.SpeedGraphs.Add(s);
            }
        }

        /// <summary>
        /// Reads consecutive max_speed_distribution elements, each followed by its data_entry
        /// children, and normalizes them the same way as the Data overload. The reader must already
        /// sit on the first such element, and the loop ends at the first node with another name.
        /// </summary>
        private void processSpeedDistribution(XmlTextReader reader, Grid grid, Hashtable devices, float endTime) {
            Regex entry = new Regex("data_entry");
            while (reader.LocalName.Equals("max_speed_distribution")) {

                string device = reader.GetAttribute("device");
                List<PointF> points = new List<PointF>();
                reader.Read();
                // The regex matches any local name that contains data_entry, not only that exact
                // name.
                while (entry.IsMatch(reader.LocalName)) {
                    // float.Parse uses the current culture, and a missing x_value or y_value
                    // attribute makes it throw.
                    float x = float.Parse(reader.GetAttribute("x_value"));
                    float y = float.Parse(reader.GetAttribute("y_value"));
                    points.Add(new PointF(x, y));
                    reader.Read();
                }
                List<PointF> normalized = new List<PointF>();
                float maxX = findMaxX(points);
                float minX = findMinX(points);
                float maxY = findMaxY(points);
                float minY = findMinY(points);
                float rangeX = maxX > minX ? maxX - minX : 1;
                foreach (PointF p in points)
                    if (maxY != minY)
                        normalized.Add(new PointF((p.X - minX) / rangeX, (p.Y - minY) / (maxY - minY)));
                    else
                        normalized.Add(new PointF((p.X - minX) / rangeX, 0));

                // Steps past the node that ended the entry list before the next distribution
                // element is checked.
                reader.Read();
                SpeedGraph s = new SpeedGraph((Device)devices[device], grid,
                    points, normalized, endTime);
                grid.SpeedGraphs.Add(s);
            }
        }
        /// <summary>
        /// Creates one Device per RawDevice, keyed by its name; Hashtable.Add throws
        /// ArgumentException if two devices share a name.
        /// </summary>
        private Hashtable hashDevices(Data data, Grid grid) {
            Hashtable devices = new Hashtable();
            foreach (RawDevice r in data.RawInfo.Devices) {
                Device d = new Device(grid);
                d.Hand = r.hand;
                d.IsPrimary = r.isPrimary;
                // If several devices are marked primary, the last one becomes the grid's
                // DominantDevice.
                if (d.IsPrimary)
                    grid.DominantDevice = d;
                d.DefaultColor = r.color;
                d.StartIntensity = r.startIntensity;
                d.Name = r.name;
                devices.Add(r.name, d);
            }
            return devices;
        }
        /// <summary>
        /// Advances past the current node, then treats every node up to one named devices as a
        /// device whose element name is both its key and its Name. A hand value of dominant in any
        /// case gives Dominant, and anything else gives NonDominant. A missing hand or
        /// start_intensity attribute throws, while a missing primary leaves IsPrimary at its
        /// default.
        /// </summary>
        private Hashtable hashDevices(XmlTextReader reader, Grid grid) {
            Hashtable devices = new Hashtable();
            reader.Read();
            while (!reader.LocalName.Equals("devices")) {
                Device device = new Device(grid);
                if (reader.GetAttribute("hand").Equals("dominant", StringComparison.CurrentCultureIgnoreCase))
                    device.Hand = Hand.Dominant;
                else
                    device.Hand = Hand.NonDominant;
                string primary = reader.GetAttribute("primary");
                if (primary != null)
                    device.IsPrimary = Boolean.Parse(primary);
                if (device.IsPrimary)
                    grid.DominantDevice = device;
                device.DefaultColor = Line.convertToColor(reader.GetAttribute("color"));
                device.StartIntensity = int.Parse(reader.GetAttribute("start_intensity"));
                devices.Add(reader.LocalName, device);
                device.Name = reader.LocalName;
                reader.Read();
            }
            return devices;
        }
        /// <summary>
        /// Replays RawInfo.AllEvents in order, dispatching on each event's runtime type; events of
        /// unmatched types are skipped but still advance the running time.
        /// </summary>
        private void buildDevices(Data data, Hashtable devices) {
            float offset = 0;
            foreach (GeneralEvent e in data.RawInfo.AllEvents) {
                // Event times are treated as gaps from the previous event and summed into an
                // absolute time: times 100, 50, 200 give starts of 100, 150 and 350.
                float start = e.time + offset;
                offset = start;
                if (e is TensionChange) {
                    TensionChange change = (TensionChange)e;
                    // A positive amount becomes an increase. Zero or a negative amount goes to
                    // addDecrease with the sign flipped, so both helpers receive a non-negative
                    // magnitude. Each tension change here gets data.Duration as its duration.
                    if (change.amount > 0)
                        addIncrease(start.ToString(), change.scope, change.amount, data.Duration,
                            change.hatch, (Device)devices[change.deviceName]);
                    else
                        addDecrease(start.ToString(), change.scope, -change.amount, data.Duration,
                            change.hatch, (Device)devices[change.deviceName]);
                }
                else if (e is CommandEvent) {
                    CommandEvent command = (CommandEvent)e;
                    addCommand(start.ToString(), command.text, (Device)devices[command.device]); 
                }
                else if (e is Event) {
                    Event sp = (Event)e;
                    addSpecial(start.ToString(), sp.text, sp.error.ToString(), (Device)devices[sp.device]);
                }
                else if (e is TwoHand) {
                    TwoHand two = (TwoHand)e;
                    // Two-hand lines from recorded data are drawn in Black, while those read from
                    // XML are drawn in Purple.
                    addTwoHandLine(start.ToString(), (Device)devices[two.domDevice], (Device)devices[two.nonDomDevice], "Black");
                }
            }
            // Once every event is placed, each device closes its task-scope state at the
            // recording's end time, and only after that are its two-handed lines initialized.
            foreach (Device d in devices.Values)
                d.finishOff(data.Duration.ToString(), Scope.Task);
            foreach (Device d in devices.Values)
                d.initializeTwoHandedLines();
        }

        /// <summary>
        /// Unlike the Data overload, each element carries an absolute time attribute and no offset
        /// is accumulated. Reading stops at the first node named interval. Every node before it,
        /// whatever its name, must have a time attribute or float.Parse throws.
        /// </summary>
        private void buildDevices(XmlTextReader reader, string endTime, Hashtable devices) {
            float start = 0;
            reader.Read();
            while (!reader.LocalName.Equals("interval")) {
                start = float.Parse(reader.GetAttribute("time"));
                if (reader.LocalName.Equals("tension_increase")) {
                    Scope scope = Scope.Task;
                    // A missing scope attribute throws here; any value other than command, in any
                    // case, means task scope.
                    if (reader.GetAttribute("scope").Equals("command", StringComparison.CurrentCultureIgnoreCase))
                        scope = Scope.Command;
                    string duration = reader.GetAttribute("duration");
                    // When the attribute is absent, duration defaults to 100 and value to 1.
                    float d = 100;
                    if (duration != null)
                        d = float.Parse(duration);
                    string value = reader.GetAttribute("value");
                    int v = 1;
                    if (value != null)
                        v = int.Parse(value);
                    string hatch = reader.GetAttribute("hatch");

                    addIncrease(start.ToString(), scope, v, d, hatch,
                    (Device)devices[reader.GetAttribute("device")]);
                }
                else if (reader.LocalName.Equals("tension_decrease")) {
                    Scope scope = Scope.Task;
                    string hatch = reader.GetAttribute("hatch");
                    if (reader.GetAttribute("scope").Equals("command", StringComparison.CurrentCultureIgnoreCase))
                        scope = Scope.Command;
                    string duration = reader.GetAttribute("duration");
                    float d = 100;
                    if (duration != null)
                        d = float.Parse(duration);
                    string value = reader.GetAttribute("value");
                    int v = 1;
                    if (value!=null)
                        v = int.Parse(value);
                    // The value goes to addDecrease as read, and addDecrease negates it for the
                    // device, so a value of 2 lowers tension by 2.
                    addDecrease(start.ToString(), scope, v, d, hatch,
                        (Device)devices[reader.GetAttribute("device")]);
                } 
                else if (reader.LocalName.Equals("command_event"))
                    addCommand(start.ToString(), reader.GetAttribute("type"),
                   (Device)devices[reader.GetAttribute("device")]);
                else if (reader.LocalName.Equals("special_event"))
                    addSpecial(start.ToString(), reader.GetAttribute("text"),
                       reader.GetAttribute("error"),
                   (Device)devices[reader.GetAttribute("device")]);
                else if (reader.LocalName.Equals("two_hand_event"))
                    addTwoHandLine(start.ToString(),
                        (Device)devices[reader.GetAttribute("dominant_device")],
                        (Device)devices[reader.GetAttribute("non_dominant_device")],  "Purple");
                reader.Read();
            }
            foreach (Device d in devices.Values)
                d.finishOff(endTime, Scope.Task);
            foreach(Device d in devices.Values)
                d.initializeTwoHandedLines();
            
        }
        /// <summary>
        /// Records a TensionChange in the grid's RawInfo at the exact parsed time, then places it
        /// on the device at the time snapped to a multiple of 50. time arrives as a string and is
        /// parsed back with float.Parse, so its format must match the current culture.
        /// </summary>
        private void addIncrease(string time, Scope scope, int value, float duration, 
            string hatchTime, Device device) {
            TensionChange change = new TensionChange(float.Parse(time), value,
                scope, device.Hand, device.Name, hatchTime);
            device.Grid.Data.RawInfo.TensionChanges.Add(change);
            int t = roundTime(change.time);
                device.addTypicalTensionChange(t, value, scope, hatchTime, duration);
        }
        /// <summary>
        /// Works like addIncrease, except that the device receives -value while the recorded
        /// TensionChange keeps the positive magnitude: a value of 2 is stored as 2 and applied as
        /// -2.
        /// </summary>
        private void addDecrease(string time, Scope scope, int value, float duration, string hatchTime, Device device) {
            TensionChange change = new TensionChange(float.Parse(time),value,
                scope, device.Hand, device.Name, hatchTime);
            device.Grid.Data.RawInfo.TensionChanges.Add(change);
            int t = roundTime(change.time);
            device.addTypicalTensionChange(t, -value, scope, hatchTime, duration);
        }
        /// <summary>
        /// Records a CommandEvent at the exact time and adds the icon named by type to the device
        /// at the snapped time, passed as a string.
        /// </summary>
        private void addCommand(string time, String type, Device device) {
            
            device.Grid.Data.RawInfo.CommandEvents.Add(new CommandEvent(float.Parse(time),
                type, false, device.Name));
            device.addIcon(type, roundTime(float.Parse(time)) + "");
        }
        /// <summary>
        /// error must parse as a Boolean, True or False with case ignored; anything else, including
        /// null, throws before the event is recorded. The Data path always supplies bool.ToString
        /// output.
        /// </summary>
        private void addSpecial(string time, String text, String error, Device device) {
            device.Grid.Data.RawInfo.Events.Add(new Event(float.Parse(time),
                text, bool.Parse(error), device.Name));
            device.addEvent(roundTime(float.Parse(time)) + "", error, text);
        }
        /// <summary>
        /// The TwoHand record goes into the dominant device's grid data, and the line is added from
        /// the dominant device toward the non-dominant one.
        /// </summary>
        private void addTwoHandLine(string time, Device dominant, Device nonDominant, String color) {
            dominant.Grid.Data.RawInfo.TwoHands.Add(new TwoHand(dominant.Name, nonDominant.Name,
                float.Parse(time)));
            dominant.addTwoHanded(roundTime(float.Parse(time)) + "", nonDominant, color);
        }
        private int roundTime(string time) {
            return roundTime(float.Parse(time));
        }
        /// <summary>
        /// Rounds to a whole number, then snaps to the nearest multiple of 50, with a remainder of
        /// 25 rounding up: 1224 gives 1200, 1225 gives 1250, and 1237.6 gives 1238 and then 1250.
        /// Math.Round sends halves to the even integer, so 1236.5 first becomes 1236.
        /// </summary>
        private int roundTime(float time) {
            int remainder = (int)Math.Round(time) % 50;
            int rounded;
            if (remainder < 25)
                rounded = (int)(Math.Round(time) - remainder);
            else
                rounded = (int)(Math.Round(time) + (50 - remainder));
            return rounded;
        }
    }
}
