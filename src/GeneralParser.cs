using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

// Parses device data logs for visualization, sorts based on type:
// tension, special, command, and two_hand ignoring all others
namespace ExperiScope
{
    /// <summary>
    /// Reads every .xml log in one directory. Logs with the same signature string share one Data
    /// whose event times and graphs are averages. Each log is also kept as an element under its
    /// user id. Outliers are then dropped and the results passed to the tree.
    /// </summary>
    public class GeneralParser
    {

        /// <summary>
        /// total counts logs entered. totalCount counts calls to readAndSortEvents.
        /// </summary>
        private int total = 0;
        private DirectoryInfo directory;
        private Hashtable data;
        private int totalCount;
        private Hashtable itemHash;
        private Hashtable deviceHash;
        private char startChar;
        private TaxonomyWindow window;

        public GeneralParser(TaxonomyWindow w, string dir)
        {
            window = w;
            directory = new DirectoryInfo(dir);
            data = new Hashtable();
            itemHash = new Hashtable();
            deviceHash = new Hashtable();
            startChar = 'a';
        }
        //Output: the character that stands for key in table; a key not yet in table gets the next character from startChar on
        private char getCharRep(String key, Hashtable table)
        {
            // A new key gets startChar plus the current count, so keys map to 'a', 'b' and so on,
            // and past 26 keys the characters go beyond 'z'. itemHash is shared by categories,
            // events and intensities in every file, so one key always gets one character.
            if (table.ContainsKey(key))
                return (char)table[key];
            else
            {
                table.Add(key, (char)(table.Count + startChar));
                return (char)table[key];
            }
        }
        //Output: a float average
        //Input: total, individualValue, and originalAvg are numbers for calculating average
        //Does: performs the addition and division necessary to get an average
        private float average(int total, float individualValue, float originalAvg)
        {
            // Running mean: with total earlier values averaging originalAvg, adding 16 to two
            // values averaging 10 gives (16 + 20) / 3 = 12.
            float sum = total * originalAvg;
            return (individualValue + sum) / (total + 1);
        }

        //Input: reader is a XML pointer to the logged data
        //Output: channels is a list of RawDevice that contains all the devices used in this log
        //Does: it reads through the xml and adjusts the pointer to the section because there's only one for devices
        //then it gets the device name, the starting strength, the hand its suppose to run on and
        //whether its the primary channel or not, basic error checking is used for retrieving the primary channel and finally adds it as a RawDevice into a list

        private List<RawDevice> hashDevices(XmlTextReader reader)
        {
            // The reader must start on the devices start tag. Each child element name is taken as
            // a device, until the closing devices tag.
            List<RawDevice> channels = new List<RawDevice>();
            reader.Read();

            while (!(reader.EOF) && !(reader.LocalName.Equals("devices")))
            {
                string startIntensity = reader.GetAttribute("start_intensity");
                string hand = reader.GetAttribute("hand");
                String primaryChannel = reader.GetAttribute("primary");

                //return false as default value for primary channel, not specifying primary channel means false by default
                if (primaryChannel == null)
                    primaryChannel = "false";
                if (!(deviceHash.ContainsKey(reader.LocalName)))
                {
                    // Only the first log that names a device records its hand. Later logs cannot
                    // change it.
                    deviceHash.Add(reader.LocalName, hand);
                }

                channels.Add(new RawDevice(reader.LocalName, startIntensity,
                    Boolean.Parse(primaryChannel), hand, reader.GetAttribute("color")));
                reader.Read();
            }
            return channels;
        }

        // This method reads the pertinent event data and sorts it according to type
        //Does: Sorts all of the events by :
        //tension change,special event,command event, and then two_hand
        //logically sorts them by using conditional if tags then downcasts those generalEvents and
        //specifies which attributes and get from that particular event and insert them.
        //at the end of the execution of this method it returns a List<GeneralEvent> structure which is the data structure containing all the events.
        private List<GeneralEvent> readAndSortEvents(XmlTextReader reader)
        {
            // Only these four element names are stored; other elements are skipped. Every element
            // must still carry a time attribute, since time is parsed first. float.Parse follows
            // the current culture's decimal separator.
            List<GeneralEvent> generalEvents = new List<GeneralEvent>();


            reader.ReadToFollowing("interactions");
            totalCount++;
            //this to go inside the interactions element
            reader.Read();


            while (!(reader.EOF) && !(reader.LocalName.Equals("interactions")))
            {
                string val = reader.LocalName;
                //all of the interactions will have times
                float time = float.Parse(reader.GetAttribute("time"));
                //value of how much to turn up or turn down a segment
                if (val.Equals("tension_change"))
                {
                    int amount = int.Parse(reader.GetAttribute("value"));
                    string scopeString = reader.GetAttribute("scope");
                    Scope scopeVal = Scope.Command;
                    // Any scope other than "task" counts as Command.
                    if (scopeString.Equals("task"))
                        scopeVal = Scope.Task;
                    Hand handVal = Hand.Dominant;
                    string deviceName = reader.GetAttribute("device");
                    // A device that was never declared in a devices section has no entry here, and
                    // this line then throws.
                    if (((string)deviceHash[deviceName]).Equals("non_dominant"))
                        handVal = Hand.NonDominant;
                    string hatch = reader.GetAttribute("hatch");
                    //reading the time and value 
                    TensionChange tc = new TensionChange(time, amount, scopeVal, handVal, deviceName, hatch);
                    //adding to the end of the list of generalevents.
                    generalEvents.Add(tc);
                }
                else if (val.Equals("special_event"))
                {
                    //basically an error message or general message.
                    string text = reader.GetAttribute("text");
                    bool error = bool.Parse(reader.GetAttribute("error"));
                    string device = reader.GetAttribute("device");
                    Event e = new Event(time, text, error, device);
                    generalEvents.Add(e);
                }
                //command events are the pointing, marking, gesture, crossing, timeout, mental and homing actions of a device
                else if (val.Equals("command_event"))
                {
                    string text = reader.GetAttribute("type");
                    string device = reader.GetAttribute("device");
                    CommandEvent ce = new CommandEvent(time, text, false, device);
                    generalEvents.Add(ce);
                }
                //two_hand events join a dominant and a non-dominant device at one time
                else if (val.Equals("two_hand_event"))
                {
                    string domDevice = reader.GetAttribute("dominant_device");
                    string nonDomDevice = reader.GetAttribute("non_dominant_device");
                    TwoHand th = new TwoHand(domDevice, nonDomDevice, time);
                    generalEvents.Add(th);
                }
                reader.Read();
            }
            return generalEvents;
        }

        //Input: two GeneralEvents
        //Output: the rounded time difference between them
        private int compareEvents(GeneralEvent x, GeneralEvent y)
        {
            return (int)Math.Round(x.time - y.time);
        }

        //this creates a hashtable that puts a list of pointF into the key of the value of the device hashed
        private void hashSingleGraph(XmlTextReader reader, Hashtable hash)
        {
            // Skips forward to a graph_data start tag unless the reader is already on one. Child
            // points are read until the closing tag. Reaching the end of the file throws
            // XmlException, which ends the graph list. A second graph for the same device makes
            // Add throw ArgumentException, which is not caught.
            string deviceName;
            List<PointF> lvValues = new List<PointF>();

            if (!reader.LocalName.Equals("graph_data"))
                reader.ReadToFollowing("graph_data");
            deviceName = reader.GetAttribute("device");
            //reader goes right into graph_data element
            reader.Read();
            while (!reader.EOF && !reader.LocalName.Equals("graph_data"))
            {
                //adding the points from that reader into the list of pointF
                lvValues.Add(new PointF(float.Parse(reader.GetAttribute("x_value")),
                    float.Parse(reader.GetAttribute("y_value"))));
                reader.Read();
            }
            if (reader.EOF)
                throw new XmlException();
            //add the list into the hashtable for what device its suppose to be on.
            hash.Add(deviceName, lvValues);
        }
        private Hashtable getGraphValues(XmlTextReader reader)
        {
            Hashtable graphValues = new Hashtable();
            //attempt to hash all of the graphs. will throw an exception when theres no longer any graphs
            try
            {

                hashSingleGraph(reader, graphValues);
                // The loop ends only through XmlException. A malformed graph also ends it, and the
                // graphs already read are kept.
                while (true)
                {
                    // Steps off the closing graph_data tag before looking for the next graph.
                    reader.Read();
                    hashSingleGraph(reader, graphValues);
                }
            }
            catch (XmlException e) { }
            return graphValues;
        }

        //input: Data is basically the pattern and all the information with it as well.
        //output: float duration which is a length of time in milliseconds.
        //this goes through the raw xml file that was parsed and gets all of the information and adds up all the generalEvent's time. and returns it as float
        private float findDuration(Data d)
        {
            float duration = 0;

            foreach (GeneralEvent e in d.RawInfo.AllEvents)
                duration += e.time;

            return duration;
        }
        //Removes elements whose duration lies more than three standard deviations from the pattern's average
        private void calculateOutliers(ICollection data)
        {
            // For each pattern, the standard deviation is computed once, before any removal.
            // Elements more than 3 deviations from the mean duration are collected first, then
            // removed, so Elements is never changed while it is enumerated.
            foreach (Data e in data)
            {
                List<Data> outliers = new List<Data>();
                e.StdDev = stdDev(e);
                foreach (string key in e.Elements.Keys)
                    foreach (Data h in (List<Data>)e.Elements[key])
                        if (Math.Abs(h.Duration - e.Duration) > 3 * e.StdDev)
                            outliers.Add(h);

                foreach (Data remove in outliers)
                {
                    // Undoes one value from a mean: (mean * n - x) / (n - 1). With n 3, mean 20
                    // and an outlier of 50, this gives (60 - 50) / 2 = 5.
                    float duration = e.Duration * e.Frequency;
                    duration -= remove.Duration;
                    duration /= e.Frequency - 1;
                    e.Duration = duration;

                    // Event times are taken out index by index, so the pattern needs at least as
                    // many events as the removed element.
                    for (int i = 0; i < remove.RawInfo.AllEvents.Count; i++)
                    {
                        float time = e.RawInfo.AllEvents[i].time * e.Frequency;
                        time -= remove.RawInfo.AllEvents[i].time;
                        time /= e.Frequency - 1;
                        e.RawInfo.AllEvents[i].time = time;
                    }
                    e.Frequency--;
                    List<Data> elements = (List<Data>)e.Elements[remove.ID];
                    elements.Remove(remove);
                    // A user whose last element is removed loses the key, so Elements holds only
                    // users with elements.
                    if (elements.Count == 0)
                        e.Elements.Remove(remove.ID);
                    e.Outliers.Add(remove);
                    remove.IsOutlier = true;
                }
            }
        }
        //copies the events, graphs and devices of toCopy into a new element for the given user and file
        private Data deepCopy(Data toCopy, String id, String filename)
        {

            // Events and graph points are new objects, so later averaging of the pattern's lists
            // leaves this copy raw. Categories and Devices still share the original lists.
            Data myCopy = new Data();
            myCopy.ID = id;
            myCopy.RawInfo.AllEvents = new List<GeneralEvent>();
            myCopy.RawInfo.Graphs = new Hashtable();
            myCopy.Duration = toCopy.Duration;
            myCopy.FileName = filename;
            myCopy.Error = toCopy.Error;
            myCopy.Pattern = toCopy.Pattern;
            myCopy.Categories = toCopy.Categories;
            myCopy.RawInfo.Devices = toCopy.RawInfo.Devices;
            //basically a checker to see which generalEvent the event is classified as.
            foreach (GeneralEvent ge in toCopy.RawInfo.AllEvents)
            {
                if (ge is TensionChange)
                {
                    TensionChange t = (TensionChange)ge;
                    myCopy.RawInfo.AllEvents.Add(new TensionChange(t.time, t.amount, t.scope, t.hand, t.deviceName, t.hatch));
                }
                else if (ge is TwoHand)
                {
                    TwoHand th = (TwoHand)ge;
                    myCopy.RawInfo.AllEvents.Add(new TwoHand(th.domDevice, th.nonDomDevice, th.time));
                }
                else if (ge is CommandEvent)
                {
                    CommandEvent ce = (CommandEvent)ge;
                    myCopy.RawInfo.AllEvents.Add(new CommandEvent(ce.time, ce.text, false, ce.device));
                }
                else
                {
                    Event e = (Event)ge;
                    myCopy.RawInfo.AllEvents.Add(new Event(e.time, e.text, e.error, e.device));
                }
            }

            //Go through each graph
            foreach (string key in toCopy.RawInfo.Graphs.Keys)
            {
                List<PointF> coordinates = (List<PointF>)toCopy.RawInfo.Graphs[key];
                List<PointF> newCoordinates = new List<PointF>();
                foreach (PointF p in coordinates)
                    newCoordinates.Add(new PointF(p.X, p.Y));

                myCopy.RawInfo.Graphs.Add(key, newCoordinates);
            }

            return myCopy;
        }

        // stdDev:	Functionality: Calculates the standard deviation of the given data
        // 			Input: A data object containing all the pertinent information
        // 			Output: Element's standard deviation
        //          Used: when noticing outliers... which appears only when the same pattern is used repeatedly,
        //          an average is taken and then stddev  is used
        private float stdDev(Data data)
        {
            // Population deviation, dividing by Frequency. Durations 10, 20 and 30 with mean 20
            // give (100 + 0 + 100) / 3 = 66.7, whose root is about 8.16.
            float stdDev = 0;
            foreach (string key in data.Elements.Keys)
                foreach (Data e in (List<Data>)data.Elements[key])
                    stdDev += (float)Math.Pow(e.Duration - data.Duration, 2);

            stdDev /= data.Frequency;
            stdDev = (float)Math.Sqrt(stdDev);

            return stdDev;
        }

        //Input: Pattern, id, category, events, graphs, error, and FileName
        //Output: N/A
        //Called by process function
        //Functionality: Checks to see if the pattern already exists in Hashtable
        //               data structure to adjust duration or create a new one
        private void enterAverage(string pattern, string id, string filename, List<string> categories, List<GeneralEvent> events,
            Hashtable graphs, Boolean error, List<RawDevice> devices)
        {
            // The key is the signature string from process. For a known pattern, the new element
            // takes the pattern's categories, and this log's categories and error flag are not
            // used.
            Data patternPlate;
            Data element;
            if (data.ContainsKey(pattern))
            {
                patternPlate = (Data)data[pattern];

                element = new Data();
                element.ID = id;
                element.Categories = patternPlate.Categories;
                element.RawInfo.Devices = devices;
                element.RawInfo.AllEvents = events;
                element.RawInfo.Graphs = graphs;
                element.Duration = findDuration(element);
                element.FileName = filename;
                element.RawInfo.Devices = devices;
                if (patternPlate.Elements.ContainsKey(id))
                    ((List<Data>)patternPlate.Elements[id]).Add(element);
                else
                {
                    List<Data> elementList = new List<Data>();
                    elementList.Add(element);
                    patternPlate.Elements.Add(id, elementList);
                }

                // Times are averaged by position, assuming this log's events line up with the
                // pattern's. Frequency is still the old count here and is raised only afterward;
                // swapping the two would weight the new log wrongly.
                for (int i = 0; i < events.Count; i++)
                    patternPlate.RawInfo.AllEvents[i].time = average(patternPlate.Frequency, events[i].time, patternPlate.RawInfo.AllEvents[i].time);

                foreach (string key in graphs.Keys)
                {
                    List<PointF> addedPoints = (List<PointF>)graphs[key];
                    // Each graph device in this log must already exist in the pattern, with at
                    // least as many points.
                    List<PointF> originalPoints = ((List<PointF>)patternPlate.RawInfo.Graphs[key]);

                    for (int i = 0; i < addedPoints.Count; i++)
                        originalPoints[i] = new PointF(average(patternPlate.Frequency, addedPoints[i].X,
                                                                originalPoints[i].X),
                                                               average(patternPlate.Frequency, addedPoints[i].Y,
                                                                originalPoints[i].Y));
                }
                // The sum of the averaged times equals the average of the logs' summed durations.
                patternPlate.Duration = findDuration(patternPlate);
                patternPlate.Frequency++;
                element.Pattern = patternPlate.Pattern;
            }
            else
            {
                element = new Data();

                element.RawInfo.Devices = devices;
                element.Frequency = 1;
                element.Error = error;
                element.RawInfo.AllEvents = events;
                element.RawInfo.Graphs = graphs;
                element.Pattern = convertPattern(element);
                // For a new pattern, FileName is the pattern string. The log's own path goes to
                // the kept copy.
                element.FileName = element.Pattern;
                element.Categories = categories;

                // This categories list becomes shared with every later element of the pattern, so
                // "error" or "correct" is added once, here.
                if (element.Error)
                    element.Categories.Add("error");
                else
                    element.Categories.Add("correct");

                element.Duration = findDuration(element);
                List<Data> temp = new List<Data>();
                // The first log is kept as a deep copy, because this element's own lists become
                // the running averages.
                temp.Add(deepCopy(element, id, filename));

                element.Elements.Add(id, temp);

                data.Add(pattern, element);
            }
            total++;
        }

        //Output: N/A
        //Functionality: Goes through each xml file in the directory and then
        //generates data values of the parsed items and stores it in a Hashtable called data.
        public void process()
        {
            // Progress is marshalled to the dialog's thread with BeginInvoke. Maximum counts every
            // file in the directory, but only processed logs increment the bar.
            FileInfo[] filesInDir = directory.GetFiles();

            window.ProgressDialog.BeginInvoke(new MethodInvoker(delegate { window.ProgressDialog.ProgressBar.Minimum = 0; }));
            window.ProgressDialog.BeginInvoke(new MethodInvoker(delegate { window.ProgressDialog.ProgressBar.Maximum = filesInDir.Length; }));

            //cycle through each file in directory
            foreach (FileInfo f in filesInDir)
            {
                // The match is case-sensitive, so a file ending in ".XML" is skipped.
                if (f.Extension.Equals(".xml"))
                {
                    //open XML file
                    XmlTextReader reader = new XmlTextReader(f.FullName);
                    try
                    {
                        // With no resolver, external DTDs and entities are not fetched.
                        reader.XmlResolver = null;
                        reader.WhitespaceHandling = WhitespaceHandling.None;
                        reader.MoveToContent();
                        // The signature is built from category characters, then event characters,
                        // then one character for all start intensities.
                        String itemHashing = "";
                        //error-checking before loading the categories
                        string ignoreAttribute = reader.GetAttribute("ignore");
                        bool ignore = false;
                        bool error = false;
                        if (ignoreAttribute != null)
                            ignore = Boolean.Parse(ignoreAttribute);

                        //the pattern name is called command_diagram
                        if (reader.LocalName.Equals("command_diagram") && !ignore)
                        {
                            //loads the categories
                            reader.ReadToDescendant("category");
                            reader.Read();
                            List<string> categories = new List<string>();
                            while (!(reader.EOF) && !(reader.LocalName.Equals("devices")))
                            {
                                categories.Add(reader.LocalName);
                                reader.Read();
                            }
                            //hashing for a pattern instance 
                            for (int i = 0; i < categories.Count; i++)
                            {
                                //gets the character representation as in abc to signify which category goes first
                                itemHashing += getCharRep(categories[i], itemHash);
                            }
                            //adds all the channels into the list and returns it as a list of channels
                            List<RawDevice> channels = hashDevices(reader);
                            string startIntensities = "";


                            //concatenates the start intensity of every channel
                            foreach (RawDevice rd in channels)
                                startIntensities += rd.startIntensity;

                            reader.ReadToFollowing("user");

                            string id = reader.GetAttribute("id");

                            // Reads and sorts events
                            List<GeneralEvent> events = readAndSortEvents(reader);
                            foreach (GeneralEvent ge in events)
                            {
                                if (ge is TensionChange)
                                {
                                    TensionChange event1 = (TensionChange)ge;
                                    // tension change: creating a string just displaying a tension change along with its intensity.
                                    itemHashing += getCharRep(event1.amount.ToString() + event1.deviceName, itemHash);
                                }
                                else if (ge is Event)
                                {
                                    Event event1 = (Event)ge;
                                    //error event hashing. Basically it find any error events that occured during the pattern
                                    if (event1.error)
                                    {
                                        error = true;
                                        // One error event marks the whole log as an error. Special
                                        // events that are neither errors nor commands add nothing
                                        // to the signature.
                                        itemHashing += getCharRep(event1.text + event1.device, itemHash);
                                    }
                                    //continues to hash events
                                    else if (event1 is CommandEvent)
                                        itemHashing += getCharRep(event1.text + event1.device, itemHash);
                                }
                                else if (ge is TwoHand)
                                {
                                    //continues to hash the events
                                    TwoHand event1 = (TwoHand)ge;
                                    itemHashing += getCharRep(event1.domDevice + event1.nonDomDevice, itemHash);
                                }
                            }
                            itemHashing += getCharRep(startIntensities, itemHash);
                            //now it puts all the base information inside a hashtable mainly to put all that information on the graph later.
                            Hashtable graphValues = getGraphValues(reader);

                            //average out all the instances of a pattern
                            enterAverage(itemHashing, id, f.FullName, categories, events, graphValues, error, channels);
                            window.ProgressDialog.BeginInvoke(new MethodInvoker(delegate { window.ProgressDialog.ProgressBar.Increment(1); }));
                        }
                    }
                    finally
                    {
                        reader.Close();
                    }
                }

            }

            // Run only after every file is read, so each deviation covers all logs of its pattern.
            calculateOutliers(data.Values);

            //prcoesses all the information from the pattern
            window.Tree.Invoke(new FileTree.processFromData(window.Tree.processFromDataList), data.Values);
            window.ProgressDialog.BeginInvoke(new MethodInvoker(window.ProgressDialog.Close));
        }


        //Input: a Data element holding the parsed events
        //Output: a pattern string with letters for the tension changes, scope changes,
        //two hand events and command events of the element
        private string convertPattern(Data element)
        {
            // k marks a positive tension change and r a zero or negative one. v follows the letter
            // when the scope differs from the previous tension change's scope; the first change
            // never gets v. Unknown command types and special events add nothing. For example,
            // +task, then -command, then pointing gives "krvp".
            String pattern = "";
            Scope oldScope = Scope.Task;
            Boolean start = true;

            foreach (GeneralEvent e in element.RawInfo.AllEvents)
            {
                if (e is TensionChange)
                {
                    if (((TensionChange)e).amount > 0)
                        pattern += "k";
                    else
                        pattern += "r";

                    if (oldScope != ((TensionChange)e).scope && !start)
                        pattern += "v";

                    oldScope = ((TensionChange)e).scope;

                    start = false;
                }
                else if (e is TwoHand)
                    pattern += "2";
                else if (e is CommandEvent)
                {
                    CommandEvent ce = (CommandEvent)e;
                    if (ce.text.Equals("marking", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "l";
                    else if (ce.text.Equals("crossing", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "c";
                    else if (ce.text.Equals("gesture", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "g";
                    else if (ce.text.Equals("pointing", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "p";
                    else if (ce.text.Equals("timeout", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "t";
                    else if (ce.text.Equals("mental", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "m";
                    else if (ce.text.Equals("homing", StringComparison.CurrentCultureIgnoreCase))
                        pattern += "h";
                }
            }

            return pattern;
        }

    }
}
