/*
 * Merges two trial sets into one Data whose counts and times are frequency-weighted means of the
 * two inputs. The constructor runs organizeLists on both inputs, and merge then works in a fixed
 * order. valid checks that the two inputs line up item for item. initializeEvents averages primary
 * changes, commands, events and two-hand events by index. mergeNonPrimaries maps each non-primary
 * change onto the merged primary timeline. combineEverything sorts everything by time and turns
 * the times into gaps between events. The fields hold state shared by these steps, so they are
 * only meaningful within one merge call.
 */
using System;
using System.Collections.Generic;

namespace ExperiScope
{
    //this one barely works. Most of it is the cool algorithm stuff, but
    //it doesn't really make sense/work.
    public class Merger
    {
        /// <summary>
        /// First input; its categories, devices and non-time fields are the ones copied into the
        /// result.
        /// </summary>
        private Data data1;
        private Data data2;
        /// <summary>
        /// Result; it stays null until a merge passes valid.
        /// </summary>
        private Data data;
        /// <summary>
        /// Merged primary tension changes, built by initializeEvents; mergeNonPrim reads these as
        /// the target timeline.
        /// </summary>
        private List<TensionChange> primaryTimes;
        /// <summary>
        /// One merged list per non-primary device, in DeviceHash key order.
        /// </summary>
        private List<List<TensionChange>> nonPrimaryChanges;
        private List<CommandEvent> commEvents;
        private List<Event> events;
        private List<TwoHand> twoHands;

        public Merger(Data d1, Data d2)
        {
            data1 = d1;
            data2 = d2;
            data1.RawInfo.organizeLists();
            data2.RawInfo.organizeLists();
        }

        public Data merge()
        {
            // When valid fails, nothing is built and the current data is returned, which is null
            // on a first call.
            if (valid())
            {
                data = new Data();
                // This shares the same List object as data1, so later edits to either list show in
                // both.
                data.Categories = data1.Categories;
                data.RawInfo.Devices = data1.RawInfo.Devices;
                data.Frequency = data1.Frequency + data2.Frequency;
                // Frequency-weighted mean: frequency 3 at 100 ms with frequency 1 at 200 ms gives
                // (300 + 200) / 4 = 125. If both frequencies are zero, the float division yields
                // NaN.
                data.Duration = (data1.Frequency * data1.Duration + data2.Frequency * data2.Duration) / data.Frequency;
                // The standard deviations are averaged with the same weights as the durations.
                data.StdDev = (data1.StdDev * data1.Frequency + data2.StdDev * data2.Frequency) / data.Frequency;
                data.Pattern = "Merged";
                
                // This must run first, because mergeNonPrim reads primaryTimes and
                // combineEverything reads every list built here.
                initializeEvents();
                mergeNonPrimaries();
                combineEverything();
            }

            return data;
        }

        private void combineEverything()
        {
            List<GeneralEvent> events = new List<GeneralEvent>();
            foreach (TensionChange change in primaryTimes)
                events.Add(change);
            foreach (TwoHand twoHand in twoHands)
                events.Add(twoHand);
            foreach (CommandEvent comm in commEvents)
                events.Add(comm);
            foreach (Event e in this.events)
                events.Add(e);
            foreach (List<TensionChange> nonprimaries in nonPrimaryChanges)
            {
                foreach (TensionChange change in nonprimaries)
                    events.Add(change);
            }
            // The lists are sorted ascending by absolute time. List.Sort is not stable, so events
            // with equal times may come out in either order.
            events.Sort(new Comparison<GeneralEvent>(compareEvent));
            foreach (GeneralEvent e in events)
                Console.WriteLine(e.ToString());

            //fix that little shifting issue...
            for (int i = events.Count - 1; i > 0; i--)
                events[i].time -= events[i - 1].time;

            data.RawInfo.AllEvents = events;
        }

        private int compareEvent(GeneralEvent e1, GeneralEvent e2)
        {
            return e1.time.CompareTo(e2.time);
        }

        private void mergeNonPrimaries()
        {
            nonPrimaryChanges = new List<List<TensionChange>>();
            // Only data1's keys are walked; valid has already made sure that data2 has each key
            // with a list of the same length.
            foreach (String key in data1.RawInfo.DeviceHash.Keys)
            {
                if (!data1.RawInfo.isPrimary(key))
                {
                    mergeNonPrim((List<TensionChange>)data1.RawInfo.DeviceHash[key],
                        (List<TensionChange>)data2.RawInfo.DeviceHash[key]);
                }
            }
        }

        private void mergeNonPrim(List<TensionChange> nonPrimaries1, List<TensionChange> nonPrimaries2)
        {
            float origTime, leftTime2, rightTime2;
            int leftIndex1, leftIndex2, rightIndex1, rightIndex2;
            List<TensionChange> nonPrimariesResult = new List<TensionChange>();
            
                // The j-th change of each trial is paired by index. The span of a change runs from
                // its time to its hatch value, parsed as a float and taken in either direction, so
                // left is the smaller value and right is the larger.
                for (int j = 0; j < nonPrimaries1.Count; j++)
                {
                    float leftTime1 = nonPrimaries1[j].time;
                    float rightTime1 = nonPrimaries1[j].time;
                    leftTime2 = nonPrimaries2[j].time;
                    rightTime2 = nonPrimaries2[j].time;

                    if (nonPrimaries1[j].hatch != null && float.Parse(nonPrimaries1[j].hatch) > rightTime1)
                        rightTime1 = float.Parse(nonPrimaries1[j].hatch);
                    if (nonPrimaries1[j].hatch != null && float.Parse(nonPrimaries1[j].hatch) < leftTime1)
                        leftTime1 = float.Parse(nonPrimaries1[j].hatch);
                    if (nonPrimaries2[j].hatch != null && float.Parse(nonPrimaries2[j].hatch) > rightTime2)
                        rightTime2 = float.Parse(nonPrimaries2[j].hatch);
                    if (nonPrimaries2[j].hatch != null && float.Parse(nonPrimaries2[j].hatch) < leftTime2)
                        leftTime2 = float.Parse(nonPrimaries2[j].hatch);
                    // Each index is that of the first primary change at or after the endpoint,
                    // which places the endpoint between two primary changes in its own trial.
                    leftIndex1 = findChangeRightAfterThisTime(leftTime1, data1.RawInfo.PrimaryChanges);
                    leftIndex2 = findChangeRightAfterThisTime(leftTime2, data2.RawInfo.PrimaryChanges);
                    rightIndex1 = findChangeRightAfterThisTime(rightTime1, data1.RawInfo.PrimaryChanges);
                    rightIndex2 = findChangeRightAfterThisTime(rightTime2, data2.RawInfo.PrimaryChanges);

                    // When the trials disagree on the interval, the trial with the earlier left
                    // index is used. Its endpoint keeps its relative place in that interval on the
                    // merged primary timeline. For example, with primaries at 100 and 300, merged
                    // at 120 and 320, and an endpoint at 200 with index 1, the result is 120 + 100
                    // / 200 * 200 = 220. At index 0, startRef and point stay 0, so the interval is
                    // measured from time zero.
                    if (leftIndex1 != leftIndex2)
                    {
                        float startRef1 = 0, point1 = 0, difference1 = 0, scaleDif1 = 0, leftDif1 = 0;
                        if (leftIndex1 < leftIndex2)
                        {
                            if (leftIndex1 > 0)
                            {
                                startRef1 = primaryTimes[leftIndex1 - 1].time;
                                point1 = data1.RawInfo.PrimaryChanges[leftIndex1 - 1].time;
                            }
                            difference1 = primaryTimes[leftIndex1].time - startRef1;
                            scaleDif1 = data1.RawInfo.PrimaryChanges[leftIndex1].time - point1;
                            leftDif1 = leftTime1 - point1;
                        }
                        else
                        {
                            if (leftIndex2 > 0)
                            {
                                startRef1 = primaryTimes[leftIndex2 - 1].time;
                                point1 = data2.RawInfo.PrimaryChanges[leftIndex2 - 1].time;
                            }
                            difference1 = primaryTimes[leftIndex2].time - startRef1;
                            scaleDif1 = data2.RawInfo.PrimaryChanges[leftIndex2].time - point1;
                            leftDif1 = leftTime2 - point1;
                        }
                        leftTime1 = startRef1 + leftDif1 / scaleDif1 * difference1;
                    }
                    else
                        leftTime1 = (leftTime1 * data1.Frequency + leftTime2 * data2.Frequency) / data.Frequency;

                    if (rightIndex1 != rightIndex2)
                    {
                        float startRef1 = 0, point1 = 0, difference1 = 0, scaleDif1 = 0, rightDif1 = 0;
                        // For the right end, the trial with the later index is used, so the merged
                        // span covers the wider of the two.
                        if (rightIndex1 > rightIndex2)
                        {
                            if (rightIndex1 > 0)
                            {
                                startRef1 = primaryTimes[rightIndex1 - 1].time; 
                                point1 = data1.RawInfo.PrimaryChanges[rightIndex1 - 1].time;
                            }
                            difference1 = primaryTimes[rightIndex1].time - startRef1;
                            scaleDif1 = data1.RawInfo.PrimaryChanges[rightIndex1].time - point1;
                            rightDif1 = rightTime1 - point1;
                        }
                        else
                        {
                            if (rightIndex2 > 0)
                            {
                                startRef1 = primaryTimes[rightIndex2 - 1].time; 
                                point1 = data2.RawInfo.PrimaryChanges[rightIndex2 - 1].time;
                            }
                            difference1 = primaryTimes[rightIndex2].time - startRef1;
                            scaleDif1 = data2.RawInfo.PrimaryChanges[rightIndex2].time - point1;
                            rightDif1 = rightTime2 - point1;
                        }
                        rightTime1 = startRef1 + rightDif1 / scaleDif1 * difference1;
                    }
                    else
                        rightTime1 = (rightTime1 * data1.Frequency + rightTime2 * data2.Frequency) / data.Frequency;
                    // When both ends agree, the change keeps its averaged time and data1's
                    // original hatch. Otherwise it is stored with the mapped left end as its time
                    // and the mapped right end as its hatch string.
                    if (leftIndex1 == leftIndex2 && rightIndex1 == rightIndex2)
                    {
                        origTime = (nonPrimaries1[j].time * data1.Frequency + nonPrimaries2[j].time * data2.Frequency) / data.Frequency;
                        nonPrimariesResult.Add(new TensionChange(origTime, nonPrimaries1[j].amount, 
                            nonPrimaries1[j].scope, nonPrimaries1[j].hand, 
                            nonPrimaries1[j].deviceName, nonPrimaries1[j].hatch));
                    }
                    else
                    {
                        nonPrimariesResult.Add(new TensionChange(leftTime1, nonPrimaries1[j].amount,
                            nonPrimaries1[j].scope, nonPrimaries1[j].hand,
                            nonPrimaries1[j].deviceName, rightTime1.ToString()));
                    }
                }
                nonPrimaryChanges.Add(nonPrimariesResult);

        }
        /// <summary>
        /// If no change is at or after the time, the index is capped at the last entry, and an
        /// empty list gives 0. For example, with changes at 100, 300 and 500, a time of 250 gives
        /// 1, a time of 100 gives 0 and a time of 600 gives 2.
        /// </summary>
        private int findChangeRightAfterThisTime(float time, List<TensionChange> changes)
        {
            int index = 0;
            while (index < changes.Count - 1 && changes[index].time < time)
                index++;
            return index;
        }
        private void initializeEvents()
        {
            primaryTimes = new List<TensionChange>();
            commEvents = new List<CommandEvent>();
            events = new List<Event>();
            twoHands = new List<TwoHand>();
            // Items are paired by position across the two trials. Only the time is averaged;
            // amount, scope, hand, device and hatch come from data1.
            for (int i = 0; i < data1.RawInfo.PrimaryChanges.Count; i++)
            {
                TensionChange change = data1.RawInfo.PrimaryChanges[i];
                float avgTime = (data1.RawInfo.PrimaryChanges[i].time * data1.Frequency
                    + data2.RawInfo.PrimaryChanges[i].time * data2.Frequency) / data.Frequency;
                primaryTimes.Add(new TensionChange(avgTime, change.amount, change.scope, change.hand, change.deviceName, change.hatch));
            }

            for (int i = 0; i < data1.RawInfo.CommandEvents.Count; i++)
            {
                CommandEvent command = data1.RawInfo.CommandEvents[i];
                float avgTime = (data1.RawInfo.CommandEvents[i].time * data1.Frequency
                    + data2.RawInfo.CommandEvents[i].time * data2.Frequency) / data.Frequency;
                commEvents.Add(new CommandEvent(avgTime, command.text, command.error, command.device));
            }

            for (int i = 0; i < data1.RawInfo.Events.Count; i++)
            {
                Event e = data1.RawInfo.Events[i];
                float avgTime = (data1.RawInfo.Events[i].time * data1.Frequency
                    + data2.RawInfo.Events[i].time * data2.Frequency) / data.Frequency;
                events.Add(new Event(avgTime, e.text, e.error, e.device));
            }

            for (int i = 0; i < data1.RawInfo.TwoHands.Count; i++)
            {
                TwoHand t = data1.RawInfo.TwoHands[i];
                float avgTime = (data1.RawInfo.TwoHands[i].time * data1.Frequency
                    + data2.RawInfo.TwoHands[i].time * data2.Frequency) / data.Frequency;
                twoHands.Add(new TwoHand(t.domDevice, t.nonDomDevice, avgTime));
            }
        }

        private bool valid()
        {
            bool retVal = true;
            bool bothSame = false;
            //check to make sure that the two primaries are the same
            retVal = data1.RawInfo.PrimaryDevice.name.Equals(data2.RawInfo.PrimaryDevice.name);
            if (retVal)
            {
                int samePairs = 0;
                // Each device in data1 counts once if data2 has a device with the same name and
                // start intensity. The totals must equal both device counts, so an extra or
                // unmatched device on either side fails.
                foreach (RawDevice dev in data1.RawInfo.Devices)
                {
                    foreach (RawDevice dev1 in data2.RawInfo.Devices)
                    {
                        if (dev.name.Equals(dev1.name) && dev.startIntensity == dev1.startIntensity)
                        {
                            samePairs++;
                            break;
                        }
                    }
                }
                if (samePairs != data2.RawInfo.Devices.Count || samePairs != data1.RawInfo.Devices.Count)
                    return false;

                //check to make sure that there are the same number of primary tension changes
                bothSame = data1.RawInfo.PrimaryChanges.Count == data2.RawInfo.PrimaryChanges.Count;
                //and the same number of changes on every other device
                foreach (String key in data1.RawInfo.DeviceHash.Keys)
                    if (!data2.RawInfo.DeviceHash.ContainsKey(key) || ((List<TensionChange>)data1.RawInfo.DeviceHash[key]).Count
                        != ((List<TensionChange>)data2.RawInfo.DeviceHash[key]).Count)
                        return false;
            }
            // Every list that initializeEvents pairs by index must have the same length in both
            // trials.
            return retVal && bothSame
                && data1.RawInfo.Events.Count == data2.RawInfo.Events.Count
                && data1.RawInfo.CommandEvents.Count == data2.RawInfo.CommandEvents.Count
                && data1.RawInfo.TwoHands.Count == data2.RawInfo.TwoHands.Count;
        }
    }
}
