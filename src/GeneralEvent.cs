#region Using Directives
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
#endregion
namespace ExperiScope
{
    //General class of events so that they can be put in the same collection, while still
    //maintaining their subclasses
    public abstract class GeneralEvent
    {
        /// <summary>
        /// organizeLists reads this as the offset from the previous event and sums it into running
        /// totals, which it stores in the copies it builds.
        /// </summary>
        public float time;

        //All general evevnts will need to be able to be written to a file as xml
        //which is up to the subclasses to define since the nodes will all be 
        //different.
        public abstract void writeXml(XmlTextWriter writer);
    }

    //A tension change marks the onset of a change in tension (an adj taxon change) and there is no end
    //so we must continue to change the value of the device until we have a new tension change
    public class TensionChange : GeneralEvent
    {

        //The amount that the tension changes by. The amount of time since the last tension change
        //is stored as the time x in the ordered tuple, (x, y)
        public int amount;

        //The scope of the change...makes a difference e.g. Hatch/Palette is normal, command/task is salient
        public Scope scope;

        //Which hand the tension change belongs to
        public Hand hand;

        //Which device the tension change belongs to since there is a max of 2 per hand but there could
        //be more than 2 devices
        public string deviceName;

        //Was this message a "hatch" message
        public string hatch;

        /// <summary>
        /// Values are stored as given. hatch may be null, and then it is left out of both the XML
        /// and the ToString text.
        /// </summary>
        public TensionChange(float timeIn, int amountIn, Scope scopeIn, Hand handIn, string deviceIn, string hatchIn)
        {
            this.time = timeIn;
            this.amount = amountIn;
            this.hand = handIn;
            this.deviceName = deviceIn;
            this.hatch = hatchIn;
            this.scope = scopeIn;

        }
        public override string ToString()
        {
            string toReturn = "Tension Change:  " + time + " " + amount + " " + scope+ " " + deviceName + " " + hand;
            if(hatch != null)
                toReturn+=(" " + hatch);
            return toReturn;
        }

        //All of the events can be written out to file as xml so that in the future, the code does not have to process 
        //the raw data into tension changes and together events.  Instead, we can simply parse the xml nodes and don't
        //have to worry about any parsing bugs without more work.
        public override void writeXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("tension_change");
            // float.ToString() uses the current culture, so the decimal separator in the file
            // follows the machine's settings.
            writer.WriteAttributeString("time", time.ToString());
            // Scope names are lower-cased here, e.g. Command is written as "command".
            writer.WriteAttributeString("scope", scope.ToString().ToLower());

            writer.WriteAttributeString("value", amount.ToString());
            writer.WriteAttributeString("device", deviceName);
            if(hatch!=null)
                writer.WriteAttributeString("hatch", hatch);
            writer.WriteEndElement();
        }

    }

    //Two hand events are only two end points, i.e. they are connected lines that merge in the tension graph 
    //e.g. in command scope you lean in command mode and you also perform a task in task scope at the same time
    public class TwoHand : GeneralEvent
    {
        public string domDevice;
        public string nonDomDevice;

        public TwoHand(string dom, string nonDom, float timeIn)
        {
            this.domDevice = dom;
            this.nonDomDevice = nonDom;
            this.time = timeIn;
        }

        //All of the events can be written out to file as xml so that in the future, the code does not have to process 
        //the raw data into tension changes and together events.  Instead, we can simply parse the xml nodes and don't
        //have to worry about any parsing bugs without more work.
        public override void writeXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("two_hand_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("dominant_device", domDevice);
            writer.WriteAttributeString("non_dominant_device", nonDomDevice);
            writer.WriteEndElement();
        }
        public override string ToString()
        {
            return "Two_Hand: " + time + " " + domDevice + " " + nonDomDevice;
        }

    }

    //A subclass for general events, e.g. notes and errors and slams
    public class Event : GeneralEvent
    {
        //So much for being consistent with capitalization, but the naming conventions
        //were to just keep everything the same with the specification.
        public string text;
        public bool error;
        public string device;
        public Event(float time, string text, bool error, string device)
        {
            this.time = time;
            this.text = text;
            this.error = error;
            this.device = device;
        }
        public override void writeXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("special_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("text", text);
            writer.WriteAttributeString("error", error.ToString());
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }
        public override string ToString()
        {
            return "Event: " + time + " " + text + "  " + error + " " + device;
        }
    }
    /// <summary>
    /// Must stay a subclass of Event. organizeLists tests for CommandEvent before Event, so these
    /// land in commandEvents and not in events.
    /// </summary>
    public class CommandEvent : Event
    {
        public CommandEvent(float time, string text, bool error, string device)
            : base(time, text, false, device) { }
        /// <summary>
        /// Written as command_event, without the error attribute that Event writes.
        /// </summary>
        public override void writeXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("command_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("text", text);
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }
        public override string ToString()
        {
            return "Command_Event: " + time + " " + text + " "  + device;
        }
    }

    //Describes a single input device
    public class RawDevice
    {
        //Just want to know what this device is called, the hand it's on and its base color.
        public string name;
        public int startIntensity;
        public bool isPrimary;
        public Hand hand;
        public Color color;
        /// <summary>
        /// start must be "+inf" or an integer string. Anything else makes int.Parse throw
        /// FormatException.
        /// </summary>
        public RawDevice(string nameIn, string start, bool primary, string handIn, string colorIn)
        {
            this.name = nameIn;
            // "+inf" is stored as 4, and getMaxStart then treats it like any other start value.
            if (start.Equals("+inf"))
                this.startIntensity = 4;
            else
                this.startIntensity = int.Parse(start);
            this.isPrimary = primary;
            // Any value other than "dominant", in any letter case, becomes NonDominant.
            if (handIn.ToLower().Equals("dominant"))
                this.hand = Hand.Dominant; else
                this.hand = Hand.NonDominant;
            this.color = Color.FromName(colorIn); //sometimes it is a hex value...
            // Color.FromName gives ARGB 0 for an unknown name, so colorIn is then parsed as hex.
            // The int is taken as ARGB, so six digits give alpha 0: "FF0000" becomes 0x00FF0000. A
            // non-hex string throws FormatException.
            if (this.color.ToArgb() == 0)
                this.color = Color.FromArgb(int.Parse(colorIn, System.Globalization.NumberStyles.HexNumber));

        }
        public void writeXml(XmlTextWriter writer)
        {
            // The device name itself becomes the element name.
            writer.WriteStartElement(name);
            writer.WriteAttributeString("primary", isPrimary.ToString());
            writer.WriteAttributeString("hand", hand.ToString());
            writer.WriteAttributeString("color", color.Name);
            writer.WriteAttributeString("start_intensity", startIntensity.ToString());
            writer.WriteEndElement();
        }
    }
    public class RawInfo
    {


        /// <summary>
        /// devices and allEvents are not created here. Devices and AllEvents must be set before
        /// PrimaryDevice, isPrimary, getMax or organizeLists are used, or those throw
        /// NullReferenceException.
        /// </summary>
        public RawInfo()
        {
            graphs = new Hashtable();
            deviceHash = new Hashtable();
            twoHands = new List<TwoHand>();
            commandEvents = new List<CommandEvent>();
            events = new List<Event>();
            tensionChanges = new List<TensionChange>();
            primaryChanges = new List<TensionChange>();
        }

        //tensionChanges lists ALL of the tension changes which can be accessed via the graphs hashtable
        //but tensionChanges is just an easier way to access ALL of the changes.
        private List<TensionChange> tensionChanges;

        //The events can be accessed through the hashtable, but this list is easier to access 
        //and one would be able to diff the unparsed (i.e. not xml) file to see if things were parsed
        //correctly.
        private List<Event> events;
        public List<Event> Events
        {
            get { return events; }
        }
        private List<CommandEvent> commandEvents;
        public List<TensionChange> TensionChanges
        {
            get { return tensionChanges; }
        }
        public List<CommandEvent> CommandEvents
        {
            get { return commandEvents; }
        }
        private List<TwoHand> twoHands;

     
        public List<TwoHand> TwoHands
        {
            get { return twoHands; }
        }

        //Some interactions are ordered, so if we just recorded them unordered, we'd have to sort.
        private List<GeneralEvent> allEvents;
        public List<GeneralEvent> AllEvents
        {
            get { return allEvents; }
            set { allEvents = value; }
        }

        //the key is the device name, e.g. Palette
        private Hashtable graphs;
        public Hashtable Graphs
        {
            get { return graphs; }
            set { graphs = value; }
        }

        private List<RawDevice> devices;
        private List<TensionChange> primaryChanges;
        private int numHands;
        /// <summary>
        /// Key is the device name, value is a List&lt;TensionChange&gt; of that device's changes in
        /// allEvents order. organizeLists rebuilds it.
        /// </summary>
        private Hashtable deviceHash;
        public Hashtable DeviceHash
        {
            get { return deviceHash; }
        }

        /// <summary>
        /// Returns the first device flagged primary, or null when none is.
        /// </summary>
        public RawDevice PrimaryDevice
        {
            get
            {
                foreach (RawDevice device in devices)
                    if (device.isPrimary)
                        return device;

                return null;
            }
        }
        public List<TensionChange> PrimaryChanges
        {
            get { return primaryChanges; }
        }
        //Keep track of the list of devices
        public List<RawDevice> Devices
        {
            get { return devices; }
            set
            {
                // numHands ends at 0, 1 or 2, with each hand counted once however many devices it
                // has. The loop stops once both hands have been seen. Assigning null throws.
                int numH = 0;
                bool foundDom = false, foundNonDom = false;
                devices = value;
                foreach (RawDevice d in devices)
                    if (d.hand == Hand.Dominant && !foundDom)
                    {
                        numH++;
                        foundDom = true;
                    }
                    else
                        if (d.hand == Hand.NonDominant && !foundNonDom)
                        {
                            numH++;
                            foundNonDom = true;
                        }
                        else
                            if (foundDom && foundNonDom) break;
                numHands = numH;
            }

        }
        public int NumHands
        {
            get { return numHands; }
        }
        public void writeXml(XmlTextWriter writer)
        {
            // Each section is left out entirely when its list is null or empty, rather than
            // written as an empty element.
            if (devices != null && devices.Count > 0)
            {
                writer.WriteStartElement("devices");
                foreach (RawDevice d in devices)
                {
                    d.writeXml(writer);
                }
                writer.WriteEndElement();
            }
            // organizeLists copies these elements instead of changing them, so the times written
            // are the offsets it reads, not running totals.
            if (allEvents != null && allEvents.Count > 0)
            {
                writer.WriteStartElement("interactions");
                foreach (GeneralEvent e in allEvents)
                    e.writeXml(writer);
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Returns 0 when the hand has no device or no start above 0.
        /// </summary>
        private int getMaxStart(Hand handIn)
        {
            int start = 0;
            foreach (RawDevice d in devices)
                if (d.hand == handIn && d.startIntensity > start)
                    start = d.startIntensity;

            return start;
        }

        /// <summary>
        /// The name match is exact and case-sensitive. An unknown name returns false.
        /// </summary>
        public bool isPrimary(string device)
        {
            foreach (RawDevice d in devices)
                if (d.name.Equals(device) && d.isPrimary)
                    return true;

            return false;
        }

        //We need to edit the lists if we want to fill in the "crossover" events, i.e. marks like TwoHands and tension changes that
        //start in command scope and end in task scope
        public void organizeLists()
        {
            // Every list is replaced, so calling this again rebuilds from allEvents rather than
            // appending.
            float time = 0;
            twoHands = new List<TwoHand>();
            commandEvents = new List<CommandEvent>();
            events = new List<Event>();
            deviceHash = new Hashtable();
            tensionChanges = new List<TensionChange>();
            primaryChanges = new List<TensionChange>();
            foreach (GeneralEvent e in allEvents)
            {
                // Times are offsets that add up: offsets 1.5, 2 and 0.5 give times 1.5, 3.5 and
                // 4.0.
                time += e.time;
                if (e is TwoHand)
                    twoHands.Add(new TwoHand(((TwoHand)e).domDevice, ((TwoHand)e).nonDomDevice, time));
                else
                    if (e is CommandEvent)
                        commandEvents.Add(new CommandEvent(time, ((CommandEvent)e).text, ((CommandEvent)e).error, ((CommandEvent)e).device));
                    else
                        if (e is Event)
                            events.Add(new Event(time, ((Event)e).text, ((Event)e).error, ((Event)e).device));
                        else
                        {
                            // Anything not matched above is cast to TensionChange, so another
                            // GeneralEvent subtype would throw InvalidCastException.
                            TensionChange eNew = new TensionChange(time, ((TensionChange)e).amount, ((TensionChange)e).scope, ((TensionChange)e).hand, ((TensionChange)e).deviceName, ((TensionChange)e).hatch);
                            this.tensionChanges.Add(eNew);
                            // The same object is shared by tensionChanges, primaryChanges and the
                            // device's list in deviceHash.
                            if (isPrimary(eNew.deviceName))
                                this.primaryChanges.Add(eNew);
                            if (deviceHash.ContainsKey(eNew.deviceName))
                            {
                                List<TensionChange> changes = (List<TensionChange>)deviceHash[eNew.deviceName];
                                changes.Add(eNew);
                            }
                            else
                            {
                                List<TensionChange> changes = new List<TensionChange>();
                                changes.Add(eNew);
                                deviceHash.Add(eNew.deviceName, changes);
                            }
                        }
            }
        }

        //Returns the highest cumulative tension for the given hand and scope, or -1 when
        //there was no change in command scope.
        public int getMax(Hand handIn, Scope scopeIn)
        {
            //We need to take into account the offsets.
            int max = getMaxStart(handIn);
            // The running sum starts from the hand's highest start intensity. Example: start 2 and
            // amounts +1, +2, -4 give sums 3, 5, 1, so the result is 5.
            int sum = max;
            bool changed = false;
            foreach (GeneralEvent e in allEvents)
            {
                if (e is TensionChange) //so that we don't waste time with other events
                {
                    TensionChange change = (TensionChange)e;

                    if (change.hand == handIn && change.scope == scopeIn)
                    {
                        changed = true;
                        sum += change.amount;
                        if (sum > max)
                            max = sum;
                    }
                }
            }

            // Task scope with no changes still returns the start value, never -1.
            if(changed || scopeIn != Scope.Command)
                return max;
            return -1;
        }

        //Just a helper method that can be nice to have.
        private int[] getMaxes()
        {
            // Order is dominant command, dominant task, non-dominant command, non-dominant task.
            // Command entries may be -1.
            int[] maxes = new int[4];

            maxes[0] = getMax(Hand.Dominant, Scope.Command);
            maxes[1] = getMax(Hand.Dominant, Scope.Task);
            maxes[2] = getMax(Hand.NonDominant, Scope.Command);
            maxes[3] = getMax(Hand.NonDominant, Scope.Task);
            return maxes;

        }
    }

}
