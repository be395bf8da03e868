using System;
using System.IO;
using System.Collections;
using System.Xml;

namespace ExperiScope
{
    /// <summary>
    /// This is one of our more hacked out things. It basically tries to read the files,
    /// throwing an error when that just won't do. It'll take in a list of files, and then
    /// put the diagrams made from those files into the matching folders under the
    /// destination directory. I reeeeeeally hope no one has to mess with this code - it's fairly 
    /// disgusting.
    /// </summary>
    public class PatternReader
    {
        #region Fields
            //we need a variety of fields, namely anything that the file will need, and
            //other random things as well.
        private StreamReader reader;
        /// <summary>
        /// The task name is concatenated straight onto this, with no separator added, so it needs
        /// its own trailing backslash.
        /// </summary>
        private string directory;
        private string hands;
        #endregion

        #region Constructor
            //The constructor will take in a string of the number of hands and the source(s) as a 
            //param array. The hand param is to make xml files that are consistent with our
            //currently ridiculous xml format, and the sources are, you guessed it, the sources
            //of the data files. This is going to get more non-straightforward, so hang tight.
        public PatternReader(String numHands, string dest_dir,params string[] sources)
        {
                //set these fields up for all functions called
            directory = dest_dir;
                //we process each line sent in.
            foreach (String source in sources)
            {
                // Each source gets its own reader, and process closes it once the whole file has
                // been read. Sources are handled in the order given.
                reader = new StreamReader(source);
                hands = numHands;
                process();
            }
        }
        #endregion

        #region Processing Info
        /// <summary>
        /// This is where the actual processing of the files happens. Basically, we take in
        /// the information from the datafile, and then decypher it based on what exactly
        /// we're processing.
        /// </summary>
        private void process()
        {
            // Maps each DATA line's tokens[1] to the total in tokens[3]. Hashtable.Add throws on a
            // duplicate key, so that value must be unique within one file.
            Hashtable hashTable = new Hashtable();
            String contents = reader.ReadToEnd();
            reader.Close();

            // Splitting on '\n' alone leaves a '\r' on the last token of CRLF lines. int.Parse and
            // float.Parse with default styles accept trailing whitespace, '\r' included, so those
            // tokens still parse. Parsing uses the current culture's decimal separator.
            String[] lines = contents.Split('\n');
            // These carry over from line to line. A pattern line sets patternStr, frequency and
            // times, and PEN_SPEED sets penData. Only PUCK_SPEED writes a file, using whatever was
            // read last, so each record must come as pattern line, then PEN_SPEED, then
            // PUCK_SPEED, after its DATA line.
            String pattern = null, task = null;
            int[] times = null;
            float[] penData = null;
            float[] puckData = null;
            String patternStr = null;
            int frequency = 0;
                //for each line...
            foreach (String line in lines){
                    //we don't want to do anything with empty lines
                if (line != null && !line.Equals(""))
                {
                        //split the line into chunks based on tab
                    String[] tokens = line.Split('\t');
                        //if our line starts with 'DATA', enter it into the hashtable
                        //and then move on to the next line
                    if (tokens[0].Equals("DATA:"))
                    {
                        // DATA line layout: DATA:, tokens[1], tokens[2], total. createFile
                        // receives tokens[1] as its task and tokens[2] as its menu.
                        task = tokens[2];
                        pattern = tokens[1];
                        hashTable.Add(pattern, int.Parse(tokens[3]));
                    }
                        //if our line begins with PEN_SPEED, read in those vals. Then
                        //move on to the next one. The pen speed appears before we create
                        //the diagram, which is why we're creating it at puck speed,
                        //because puck speed always comes after pen speed...
                    else if(tokens[0].Equals("PEN_SPEED:"))
                    {
                        // Takes every value after the label. processSpeedData reads exactly 21, so
                        // fewer than 21 throws and extra values are ignored.
                        penData = new float[tokens.Length -1];
                        for(int i = 0; i < penData.Length; i++)
                        {
                            tokens[i + 1].Replace("\r", "");
                            penData[i] = float.Parse(tokens[i + 1]);
                        }
                    } else if(tokens[0].Equals("PUCK_SPEED:"))
                    {
                        puckData = new float[tokens.Length -1];
                        for( int i = 0; i < puckData.Length; i++)
                        {
                            tokens[i + 1].Replace("\r", "");
                            puckData[i] = float.Parse(tokens[i + 1]);
                        }
                        // A DATA line must come before the first PUCK_SPEED. Otherwise pattern is
                        // null and the lookup fails.
                        createFile(patternStr, (int)hashTable[pattern], frequency, pattern, task, times, penData, puckData);
                    }
                        //else it's a pattern, and treat it as such!
                    else
                    {
                        // Any other nonblank line is treated as a pattern: name, then an integer
                        // frequency, then one time per pattern character.
                        patternStr = tokens[0];
                        frequency = int.Parse(tokens[1]);
                        times = new int[tokens.Length - 2];
                        for(int i = 0; i < times.Length; i++)
                        {
                            tokens[i + 2].Replace("\r", "");
                            // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes
                            // 4.
                            times[i] = (int)Math.Round(float.Parse(tokens[i + 2]));
                        }
                    }
                }
            }

        }
        #endregion

        #region XML Work
        /// <summary>
        /// Processes the speed data taken in during the experiment window.
        /// </summary>
        /// <param name="data">
        /// The data that is stored in the puck or pen, taken in during the experiment. It
        /// will have 21 data values, as we preset the intervals intervals to .05 m/s.
        /// </param>
        /// <param name="writer">
        /// The xml writer that is writing the file.
        /// </param>
        /// <param name="device">
        /// The device we are processing. Pen and puck are our only current choices.
        /// </param>
        private void processSpeedData(float[] data, XmlTextWriter writer, String device)
        {
            // Always writes 21 entries with x_value 0, 5, 10 … 100 (i = 3 gives "15"). data[i] is
            // paired with x = i * 5.
            writer.WriteStartElement("max_speed_distribution");
            writer.WriteAttributeString("device", device);
            for(int i = 0; i < 21; i++)
            {
                string x = "" + (i * 5);
                writer.WriteStartElement("data_entry");
                writer.WriteAttributeString("x_value", x);
                writer.WriteAttributeString("y_value", data[i].ToString());
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// This is the central XML file creation method. It doesn't actually do a whole
        /// lot, it basically sets the path of the actual file ('/data/task/menu/pattern'), and
        /// then calls specific methods that write the info.
        /// </summary>
        /// <param name="patternStr">
        /// The pattern we're creating a file for, including tags like 'x' for clear page,
        /// 'b' for button hold, yada yada.
        /// </param>
        /// <param name="totalFreq">
        /// The total number of repetitions of that pattern, so we can calculate percents.
        /// </param>
        /// <param name="frequency">
        /// The number of times that that pattern occurred.
        /// </param>
        /// <param name="task">
        /// The experiment task. We'll have one for each task, because they're so diff.
        /// </param>
        /// <param name="menu">
        /// The type of menu used in the experiment.
        /// </param>
        /// <param name="times">
        /// Time data - all the actual data of when things occurred.
        /// </param>
        private void createFile(String patternStr, int totalFreq, int frequency, String task, String menu, int[] times, float[] penData, float[] puckData)
        {
                //do all this jazz with actually setting up a diagram
            string fileDest = directory + task + "\\" + menu;
            // The path built here is directory +
            // task\menu\(error|correct)[\infrequent]\pattern.xml. XmlTextWriter does not create
            // folders, so these must already exist.
            int penStart = 0, buttonStart = 0, puckStart = 0;
                //this little baby checks to make sure we didn't make a mistake. Y'know, just
                //in case.
            if(patternStr.Contains("p") || patternStr.Contains("w"))
                fileDest += "\\error";
            else 
                fileDest +="\\correct";
            
            // The last three characters must be single digits: pen, button and puck start
            // intensity. For "sdue120" that is pen 1, button 2, puck 0, and the name becomes
            // "sdue". Shorter strings or non-digits throw.
            penStart = Int32.Parse(patternStr.Substring(patternStr.Length - 3, 1));
            buttonStart = Int32.Parse(patternStr.Substring(patternStr.Length - 2 , 1));
            puckStart = Int32.Parse(patternStr.Substring(patternStr.Length - 1, 1));
                //per our protocol, we take off the last three characters in this situation.
            patternStr = patternStr.Remove(patternStr.Length - 3);
            // Share of the total, as a percentage. For example 3 of 80 gives 3.75, which is under
            // 5 and so goes to the infrequent folder. A total of 0 gives Infinity, or NaN when
            // frequency is also 0; neither is below 5.
            var percent = ((float)frequency) / ((float)totalFreq) * 100;
            if (percent < 5) 
                fileDest += "\\infrequent";
            // Named without the three start digits, so two patterns that differ only in those
            // digits write the same file, and the later one replaces the earlier.
            fileDest += "\\" + patternStr + ".xml";
            writeXml(patternStr, menu, task, frequency, percent, times, fileDest, penStart, buttonStart, puckStart, penData, puckData);
        }
        /// <summary>
        /// This is a biggie! It takes in about a kajillion params, and then finds some way
        /// to put those all in the right place. I hate hate hate the format of our xml
        /// files, and haven't done a ton to the reading/writing of these files. Sorry.
        /// Basically, a LOT of strange things happen in this method that kinda sorta make
        /// the diagram easier, or something. You'll have to find something most likely,
        /// but the experiments are not so easy to understand, tension wise. There are
        /// numerous special cases.
        /// </summary>
        /// <param name="patternStr">
        /// The pattern being formed
        /// </param>
        /// <param name="menuType">
        /// The type of menu you have.
        /// </param>
        /// <param name="task">
        /// The task being performed.
        /// </param>
        /// <param name="frequency">
        /// The frequency with which the pattern occurred.
        /// </param>
        /// <param name="percent">
        /// The percent.
        /// </param>
        /// <param name="times">
        /// All of the times for the pattern.
        /// </param>
        /// <param name="fileDest">
        /// The destination of the file to be written.
        /// </param>
        /// <param name="penStart">
        /// the starting value of the tension for the pen
        /// </param>
        /// <param name="buttonStart">
        /// starting value for the button
        /// </param>
        /// <param name="puckStart">
        /// starting value for the puck
        /// </param>
        private void writeXml(String patternStr, String menuType, String task, int frequency, float percent, int[] times, String fileDest, int penStart, int buttonStart, int puckStart, float[] penData, float[] puckData)
        {
            //writing out the file
            XmlTextWriter writer = new XmlTextWriter(fileDest, System.Text.Encoding.ASCII);
            writer.Indentation = 4;
            writer.Formatting = Formatting.Indented;
            

            //setting up the 'chars' array as a char array
            char[] chars = patternStr.ToCharArray();
            // Trial counter used only by the repeatisorandom task. With 1, the first 's' opens an
            // interval and the first 'e' writes a command and moves i to 2 while leaving the
            // interval open. With 2, the next 's' writes a "Second Trial" event and the next 'e'
            // closes the interval and resets i to 1. Both trials therefore share one interval.
            int i = 1;
            writer.WriteStartElement("command_diagram");
            // Uses the same " : " separator that Data.Category joins with.
            writer.WriteAttributeString("category", task + " : " + menuType);
            writer.WriteAttributeString("name", patternStr);
            writer.WriteStartElement("frequency_data"); // optional -in order if it exists
            writer.WriteAttributeString("frequency", frequency.ToString());
            // "N2" always gives two decimals, so 3.75 is written as "3.75".
            writer.WriteAttributeString("percent", percent.ToString("N2"));
            writer.WriteEndElement();
            // if defined, have the device section before the tensing
            writer.WriteStartElement("devices"); // optional
            // Pen, button and puck are all written on every call, whatever the pattern contains.
            writer.WriteStartElement("pen"); // required (w/o profilers)
            writer.WriteAttributeString("hand", "dominant");
            writer.WriteAttributeString("color", "DarkMagenta");
	        writer.WriteAttributeString("start_intensity", penStart.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("button"); // optional
            writer.WriteAttributeString("hand", "dominant");
            writer.WriteAttributeString("color", "Green");
            writer.WriteAttributeString("start_intensity", buttonStart.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("puck"); // required (w/o profilers)
            writer.WriteAttributeString("hand", "non_dominant");
            writer.WriteAttributeString("color", "Blue");
            writer.WriteAttributeString("start_intensity", puckStart.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
            //</devices>
            writer.WriteStartElement("hands");
            writer.WriteString(hands);
            writer.WriteEndElement(); //hands
            //the scope is task by default
            string scope = "task";
                //turn the time offsets into running times
            times = fixTimes(times);
                //deciding how to process each character appropriately
            for (int j = 0; j < chars.Length; j++)
            {
                // times[j] is read for chars[j], so times needs at least as many entries as the
                // pattern has characters once the digits are removed. fixTimes has already made
                // these running totals.
                switch (chars[j])
                {
                    case 's':
                            //the difference for this is that we want to draw one, and
                            //only one, interval. Some commands can get away with two,
                            //but in general, we want to stick to one.
                        if (!(task.Equals("repeatisorandom") && i != 1))
                        {
                            writer.WriteStartElement("interval");
                            // Searches back from the end for the last 'e', so the interval ends at
                            // the pattern's final 'e'. A pattern with an 's' and no 'e' runs k
                            // below zero.
                            int k = chars.Length - 1;
                                //finds where this interval should end
                            while (chars[k] != 'e')
                                k--;
                            writer.WriteAttributeString("end_time", "" + times[k]);
                        }
                        else
                            writeSpecialEvent(writer, times[j], "Second Trial", false, "pen");

                        break;

                    case 'e':
                            //again, if we find that this is the second trial, we want
                            //to draw the TimeLine, and then close up the loop.
                        if (!(task.Equals("repeatisorandom") && i != 2))
                        {
                            writeCommand(writer, times[j], CommandType.Pointing, "pen");
                            // Closes the interval opened at 's'. Everything written between 's'
                            // and this point nests inside it, so opens and closes must pair up.
                            writer.WriteEndElement();
                            i = 1;
                        }
                        else
                        {
                            writeCommand(writer, times[j], CommandType.Pointing, "pen");
                            i++; //set the time to 'off'
                        }
                        break;
                    case 'd': //d = pen down

                            //again... if the next event is a color selection, we want to do a
                            //really strange thing in the name of fixing it for
                            //palettes.
                            if(menuType.Equals("palette") && j + 1 < chars.Length && chars[j + 1] == 'c')
                                scope = "command";

                            // In palette menus, a pen down followed directly by 'c' is given
                            // command scope. That scope stays until the next 'u' resets it.
                            writeTensionChange(writer, "tension_increase", times[j], "pen", scope);
                        break;
                    case 'b': //b = button down
                        writeTensionChange(writer, "tension_increase", times[j], "button", "task");
                        break;
                    case 'x': //x = puck down
                        writeTensionChange(writer, "tension_increase", times[j], "puck", "task");
                        break;
                    case 'u': //u = pen up
                        writeTensionChange(writer, "tension_decrease", times[j], "pen", scope);

                        //turn the scope back to normal (could have been turned in the down case)
                        scope = "task";
                        break;
                    case 'v':  //v = button up
                        writeTensionChange(writer, "tension_decrease", times[j], "button", "task");
                        break;
                    case 'y':   //y = puck up
                        writeTensionChange(writer, "tension_decrease", times[j], "puck", "task");
                        break;
                    case 'p': //p = premature release
                        writeSpecialEvent(writer, times[j], "Premature Release", true, "pen");
                        break;
                    case 'w': //w = wrong color released
                        writeSpecialEvent(writer, times[j], "Wrong Color at Dest.", true, "pen");
                        break;
                    case 'c': //c = color selected
                        writeSpecialEvent(writer, times[j], "Color Selected", false, "pen");
                        // A color selection adds a two-hand event for toolglass and a puck marking
                        // command for bimanual. Other menus get only the special event.
                        if (menuType.Equals("toolglass"))
                            writeTwoHandEvent(writer, times[j], "pen", "puck");
                        else if (menuType.Equals("bimanual"))
                            writeCommand(writer, times[j], CommandType.Marking, "puck");
                        break;
                        //basically this is when we encounter the pointer event, so we
                        //put in a command window for the pen.
                    case 'h':
                        writeCommand(writer, times[j], CommandType.Pointing, "pen");
                        break;
                    default: //anything else is ignored, but we need a default state
                        // Nothing follows the switch inside the loop, so this behaves like break.
                        continue;
                } //end of the switch statement

            }
            //process pen data
            processSpeedData(penData, writer, "pen");

            //process puck data

            processSpeedData(puckData, writer, "puck");
            // Closes command_diagram. The speed distributions come after all events, pen before
            // puck.
            writer.WriteEndElement();
            
            //flush out remaining data into the file, and close it
            writer.Flush();
            writer.Close();
        }
        /// <summary>
        /// This looks so confusing in C#, but if we need it we could rewrite it in just
        /// an Append method. It's like here because I got annoyed with reading in this
        /// multi-line Append method in the actual writeXml. It just adds the current
        /// time to whatever was it before, so that we have a time x, then x + y, 
        /// then we draw the column from x + y to x.
        /// </summary>
        /// <param name="times"> The times that we need to fix. </param>
        /// <returns> Array of times in the correct format.</returns>
        private int[] fixTimes(int[] times)
        {
            // Turns offsets into running times in place. For example [100, 250, 50] becomes [100,
            // 350, 400]. The caller's array is changed too, and an empty or single-entry array
            // comes back unchanged.
            for (int i = 1; i < times.Length; i++)
                times[i] += times[i - 1];

            return times;
        }

        /// <summary>
        /// This basically writes the XML specific only to writing two hand events.
        /// </summary>
        /// <param name="writer"> The writer that needs to write this event. </param>
        /// <param name="time"> The time the event occurs at. </param>
        /// <param name="dominant"> The dominant device. </param>
        /// <param name="nonDominant"> The non-dominant device. </param>
        private void writeTwoHandEvent(XmlTextWriter writer, int time, String dominant, String nonDominant){
            writer.WriteStartElement("two_hand_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("dominant_device", dominant);
            writer.WriteAttributeString("non_dominant_device", nonDominant);
            writer.WriteEndElement();
        }
        /// <summary>
        /// The element name is taken from incOrDec, so callers pass "tension_increase" or
        /// "tension_decrease".
        /// </summary>
        private void writeTensionChange(XmlTextWriter writer, String incOrDec, int time, String device, String scope){
            writer.WriteStartElement(incOrDec);
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("scope", scope);
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }
        private void writeSpecialEvent(XmlTextWriter writer, int time, String text, bool error, String device)
        {
            writer.WriteStartElement("special_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("text", text);
            // bool.ToString writes "True" or "False", capitalised.
            writer.WriteAttributeString("error", error.ToString());
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }
        private void writeCommand(XmlTextWriter writer, int time, CommandType type, String device)
        {
            writer.WriteStartElement("command_event");
            // Writes the enum member's name, such as "Pointing" or "Marking".
            writer.WriteAttributeString("type", type.ToString());
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Rounds each time to the nearest multiple of 50, with halves going up: 1274 becomes 1250
        /// and 1275 becomes 1300. A new array is returned and the input is left as is. For
        /// negatives % is negative, so -30 becomes 0.
        /// </summary>
        private int[] roundTimes(int[] times)
        {
            int mod;
            int[] newTimes = new int[times.Length];
            for (int i = 0; i < times.Length; i++)
            {
                mod = times[i] % 50;
                if (mod >= 25)
                    newTimes[i] = times[i] + (50 - mod);
                else
                    newTimes[i] = times[i] - mod;
            }
            return newTimes;
        }
        #endregion
    }
}
