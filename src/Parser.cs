/*
 * Turns tab-separated log files into one XML command diagram per record. The constructor creates
 * the output directory and, for each source path, opens a reader and runs process. process reads
 * the whole file, keeps the latest DATA:, pattern and PEN_SPEED: values, and on each PUCK_SPEED:
 * line calls createFile. createFile strips three one-digit start states off the pattern and hands
 * only patterns ending in 'e' to writeXml. writeXml walks the pattern one character at a time,
 * writing interval, tension, command and special events with running times, then pen and puck
 * speed distributions.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace ExperiScope
{
    public class Parser
    {
        /// <summary>
        /// Reader for the current source; process closes it after reading all of it.
        /// </summary>
        private StreamReader reader;
        private string directory;
        /// <summary>
        /// Written as-is into every diagram's hands element.
        /// </summary>
        private string hands;
        /// <summary>
        /// Counts records across all sources of one Parser and goes up on every PUCK_SPEED: line,
        /// even when createFile writes nothing, so output numbers can skip.
        /// </summary>
        private int fileNo;

        public Parser(TaxonomyWindow window, string numHands, string dest_dir, params string[] sources)
        {
            directory = dest_dir;
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            fileNo = 0;
            foreach (string s in sources)
            {
                reader = new StreamReader(s);
                hands = numHands;
                process();                
            }
        }

        private void process()
        {
            // Maps task to its total count from DATA: lines; Hashtable.Add throws if a task
            // repeats within one file.
            Hashtable freq = new Hashtable();
            string contents = reader.ReadToEnd();
            reader.Close();
            string[] lines = contents.Split('\n');
            string task = null;
            string menuType = null;
            int[] times = null;
            float[] puckSpeeds = null;
            float[] penSpeeds = null;

            string patternString = null;

            int frequency = 0;

            // Records depend on line order. DATA: sets task and menu, a pattern row sets pattern,
            // frequency and times, and PEN_SPEED: sets pen speeds. PUCK_SPEED: then closes the
            // record with whatever values were seen last.
            foreach (string line in lines)
            {
                if (line != null && !line.Equals(""))
                {
                    string[] fields = line.Split('\t');
                    // DATA: fields are the tag, task, menu type and total count.
                    if (fields[0].Equals("DATA:"))
                    {
                        menuType = fields[2];
                        task = fields[1];
                        freq.Add(task, Int32.Parse(fields[3]));
                    }
                    else if (fields[0].Equals("PEN_SPEED:"))
                    {
                        // Every field after the tag becomes one speed value.
                        penSpeeds = new float[fields.Length - 1];
                        for (int i = 0, j = 1; i < penSpeeds.Length; i++, j++)
                        {
                            fields[j].Replace("\r", "");
                            penSpeeds[i] = Single.Parse(fields[j]);
                        }
                    }
                    else if (fields[0].Equals("PUCK_SPEED:")) // This is the last part of data
                    {
                        puckSpeeds = new float[fields.Length - 1];
                        for (int i = 0, j = 1; i < puckSpeeds.Length; i++, j++)
                        {
                            fields[j].Replace("\r", "");
                            puckSpeeds[i] = Single.Parse(fields[j]);
                        }

                        // Throws if no DATA: line came before, since freq[task] then yields no
                        // count to unbox.
                        createFile(fileNo, patternString, (int)freq[task], frequency, task, menuType, times, penSpeeds, puckSpeeds);
                        fileNo++;
                    }
                    else
                    {
                        // Any other line is a pattern row: pattern code, its frequency, then one
                        // time per step, rounded to whole numbers.
                        patternString = fields[0];
                        frequency = Int32.Parse(fields[1]);
                        times = new int[fields.Length - 2];
                        for (int i = 0, j = 2; i < times.Length; i++, j++)
                        {
                            fields[j].Replace("\r", "");
                            times[i] = (int)Math.Round(Single.Parse(fields[j]));
                        }
                    }
                }
            }
        }

        private void createFile(int filNo, string patternStr, int totalFreq, int frequency, string task, string menu, int[] times, float[] penData, float[] puckData)
        {
            string fileDest = "" + directory;
            int penDownStart = 0;
            int buttonDownStart = 0;
            int puckDownStart = 0;

            // The last three characters are single digits giving the pen, button and puck start
            // states; e.g. 'sdue010' gives 0, 1, 0 and leaves 'sdue'.
            penDownStart = Int32.Parse(patternStr.Substring(patternStr.Length - 3, 1));
            buttonDownStart = Int32.Parse(patternStr.Substring(patternStr.Length - 2, 1));
            puckDownStart = Int32.Parse(patternStr.Substring(patternStr.Length - 1, 1));
            patternStr = patternStr.Remove(patternStr.Length - 3);

            // Patterns not ending in 'e' are dropped but still use up a file number.
            if (patternStr.EndsWith("e"))
                writeXml(patternStr, menu, task, frequency, totalFreq, times, fileDest + "\\nick" + filNo + ".xml", penDownStart, buttonDownStart, puckDownStart, penData, puckData);
        }

        private void writeXml(string patternStr, string menuType, string task, int frequency, int totalFreq, int[] times, string fileDest, int penDownStart, int buttonDownStart, int puckDownStart, float[] penData, float[] puckData)
        {
            // If the name is taken, menu type and task are put in front of the file name: menu
            // 'palette' and task 'T' turn ...\nick3.xml into ...\paletteTnick3.xml.
            if (File.Exists(fileDest))
            {
                string[] individualDirs = fileDest.Split('\\');
                individualDirs[individualDirs.Length - 1] = individualDirs[individualDirs.Length - 1].Insert(0, menuType + task);
                fileDest = individualDirs[0];
                for (int i = 1; i < individualDirs.Length; i++)
                    fileDest += "\\" + individualDirs[i];
            }

            XmlTextWriter writer = new XmlTextWriter(fileDest, System.Text.Encoding.ASCII);
            writer.Indentation = 4;
            writer.Formatting = System.Xml.Formatting.Indented;

            char[] pattern = patternStr.ToCharArray();

            bool error = false;
            // A 'w' or 'p' anywhere in the pattern marks the whole diagram as an error.
            if (patternStr.Contains("w") || patternStr.Contains("p"))
                error = true;

            // For the repeatisorandom task, n is 1 before the first 'e' of a trial pair and 2
            // after it.
            int n = 1;

            writer.WriteStartElement("command_diagram");
            writer.WriteAttributeString("category", task + " : " + menuType);
            writer.WriteAttributeString("name", patternStr);
            writer.WriteAttributeString("error", error.ToString());
            // Example: frequency 3 of a total of 12 gives 25, written with two decimals by the N2
            // format in the current culture.
            float percentage = (100.0f * frequency / totalFreq);
            writer.WriteStartElement("frequency_data");
            writer.WriteAttributeString("frequency", frequency.ToString());
            writer.WriteAttributeString("percent", percentage.ToString("N2"));
            writer.WriteEndElement();
            writer.WriteStartElement("hands");
            writer.WriteString(hands);
            writer.WriteEndElement();
            writer.WriteStartElement("devices");
            writer.WriteStartElement("pen");
            writer.WriteAttributeString("hand", "dominant");
            writer.WriteAttributeString("primary", true.ToString());
            writer.WriteAttributeString("color", "DarkMagenta");
            // Start intensities are written one above the parsed digit, so 0 becomes 1.
            penDownStart += 1;
            writer.WriteAttributeString("start_intensity", penDownStart.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("button");
            writer.WriteAttributeString("hand", "dominant");
            writer.WriteAttributeString("color", "Green");
            buttonDownStart += 1;
            writer.WriteAttributeString("start_intensity", buttonDownStart.ToString());
            writer.WriteEndElement();
            writer.WriteStartElement("puck");
            writer.WriteAttributeString("hand", "non_dominant");
            writer.WriteAttributeString("color", "Blue");
            puckDownStart += 1;
            writer.WriteAttributeString("start_intensity", puckDownStart.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Pen tension is scoped to the command only from a palette 'd' directly followed by
            // 'c' until the next 'u'; otherwise it is task.
            string scopePen = "task";

            // fixTimes turns step durations into running totals in place, so times[i] is the time
            // of pattern character i; e.g. 100, 50, 200 becomes 100, 150, 350.
            times = fixTimes(times);

            for (int i = 0; i < pattern.Length; i++)
                switch (pattern[i])
                {
                    // 's' opens an interval whose end_time is the time of the last 'e'; createFile
                    // passes only patterns ending in 'e', so the search stops at once. On later
                    // repeatisorandom trials it writes a Second Trial event instead.
                    case 's':
                        if (!task.Equals("repeatisorandom") || n == 1)
                        {
                            writer.WriteStartElement("interval");
                            int endIndex = pattern.Length - 1;
                            while (pattern[endIndex] != 'e')
                                endIndex--;
                            writer.WriteAttributeString("end_time", times[endIndex].ToString());
                        }
                        else
                            writeSpecialEvent(writer, times[i], "Second Trial", false, "pen");
                        break;
                    // 'e' writes a pen pointing command and closes the open interval, except on
                    // the first repeatisorandom trial, where it only moves n to 2.
                    case 'e':
                        if (!task.Equals("repeatisorandom") || n == 2)
                        {
                            writeCommand(writer, times[i], CommandType.Pointing, "pen");
                            writer.WriteEndElement();
                            n = 1;
                        }
                        else
                        {
                            writeCommand(writer, times[i], CommandType.Pointing, "pen");
                            n += 1;
                        }
                        break;
                    // d, b and x raise the tension of pen, button and puck; u, v and y lower it.
                    case 'd':
                        if (menuType.Equals("palette") && i + 1 < pattern.Length && pattern[i + 1] == 'c')
                            scopePen = "command";
                        writeTensionChange(writer, "tension_increase", times[i], "pen", scopePen, 1);
                        break;
                    case 'b':
                        writeTensionChange(writer, "tension_increase", times[i], "button", "task", 1);
                        break;
                    case 'x':
                        writeTensionChange(writer, "tension_increase", times[i], "puck", "task", 1);
                        break;
                    case 'u':
                        writeTensionChange(writer, "tension_decrease", times[i], "pen", scopePen, 1);
                        // Releasing the pen ends any command scope set by 'd'.
                        scopePen = "task";
                        break;
                    case 'v':
                        writeTensionChange(writer, "tension_decrease", times[i], "button", "task", 1);
                        break;
                    case 'y':
                        writeTensionChange(writer, "tension_decrease", times[i], "puck", "task", 1);
                        break;
                    case 'p':
                        writeSpecialEvent(writer, times[i], "Premature Release", true, "pen");
                        break;
                    case 'w':
                        writeSpecialEvent(writer, times[i], "Wrong Color at Dest.", true, "pen");
                        break;
                    case 'c':
                        // After the colour event, toolglass adds a pen-and-puck two-hand event and
                        // bimanual a puck marking command at the same time.
                        writeSpecialEvent(writer, times[i], "Color Selected", false, "pen");
                        if (menuType.Equals("toolglass"))
                            writeTwoHandEvent(writer, times[i], "pen", "puck");
                        else if (menuType.Equals("bimanual"))
                            writeCommand(writer, times[i], CommandType.Marking, "puck");
                        break;
                    case 'h':
                        writeCommand(writer, times[i], CommandType.Pointing, "pen");
                        break;
                    // These codes are accepted but write nothing.
                    case 'f':
                        break;
                    case 'g':
                        break;
                    case 'q':
                        break;
                    case 'r':
                        break;
                    case 't':
                        break;
                }
            // Speed distributions follow the events inside the root element, which is closed only
            // after them.
            processSpeedData(penData, writer, "pen");
            processSpeedData(puckData, writer, "puck");
            writer.WriteEndElement();
            writer.Flush();
            writer.Close();
        }

        private int[] fixTimes(int[] times)
        {
            // Adds each entry to the one before it, changing the caller's array as well as
            // returning it.
            for (int i = 1; i < times.Length; i++)
                times[i] += times[i - 1];
            return times;
        }

        private void writeTwoHandEvent(XmlTextWriter writer, int time, string dominant, string nonDominant)
        {
            writer.WriteStartElement("two_hand_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("dominant_device", dominant);
            writer.WriteAttributeString("non_dominant_device", nonDominant);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Each helper writes one self-contained element at the writer's current position, so it
        /// lands inside whichever element is open.
        /// </summary>
        private void writeTensionChange(XmlTextWriter writer, string incOrDec, int time, string device, string scope, int value)
        {
            writer.WriteStartElement(incOrDec);
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("scope", scope);
            writer.WriteAttributeString("value", value.ToString());
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }

        private void writeSpecialEvent(XmlTextWriter writer, int time, string text, bool error, string device)
        {
            writer.WriteStartElement("special_event");
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("text", text);
            writer.WriteAttributeString("error", error.ToString());
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }

        private void writeCommand(XmlTextWriter writer, int time, CommandType type, string device)
        {
            writer.WriteStartElement("command_event");
            writer.WriteAttributeString("type", type.ToString());
            writer.WriteAttributeString("time", time.ToString());
            writer.WriteAttributeString("device", device);
            writer.WriteEndElement();
        }

        private int[] roundTimes(int[] times)
        {
            int[] newTimes = new int[times.Length];
            int remainder;
            for (int i = 0; i < times.Length; i++)
            {
                remainder = times[i] % 50;
                if (remainder >= 25)
                    newTimes[i] = times[i] + (50 - remainder);
                else
                    newTimes[i] = times[i] - remainder;
            }
            return newTimes;
        }

        private void processSpeedData(float[] data, XmlTextWriter writer, string device)
        {
            writer.WriteStartElement("max_speed_distribution");
            writer.WriteAttributeString("device", device);
            // Writes 21 bins with x values 0, 5, ..., 100; data needs at least 21 entries or
            // indexing throws, and any further entries are ignored.
            for (int i = 0; i < 21; i++)
            {
                string xval = "" + (i * 5);
                writer.WriteStartElement("data_entry");
                writer.WriteAttributeString("x_value", xval);
                writer.WriteAttributeString("y_value", data[i] + "");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
