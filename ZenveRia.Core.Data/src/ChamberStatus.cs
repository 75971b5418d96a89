/*
 * Tracks a chamber's latest snapshot. UpdateStatus takes a tag-to-value dictionary read from the
 * chamber, rebuilds the per-input process values and set points, and reduces the configured output
 * and alarm tags to one light state and one alarm flag. The tags it reads come from the chamber's
 * CurrentConfig, so that configuration must be set first. Reset empties the collected values
 * before each update.
 */
using ZenveRia.Core.Data.Enums;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenveRia.Core.Data
{
    public class ChamberStatus
    {
        public ChamberStatus()
        {
            Id = DataStore.GenerateNewId();
            DataValues = new Dictionary<int, string>();
            SetPoints = new Dictionary<int, string>();
            Reset();
        }

        public ChamberStatus(ObjectId id)
        {
            Id = id;
            DataValues = new Dictionary<int, string>();
            SetPoints = new Dictionary<int, string>();
            Reset();
        }

        public ObjectId Id { get; private set; }

        public ObjectId DataId { get; private set; }

        public DateTime Timestamp { get; set; }

        public string ProgramMode { get; set; }

        /// <summary>
        /// Integer keys are stored as an array of key/value pairs rather than as a subdocument.
        /// </summary>
        [BsonDictionaryOptions(DictionaryRepresentation.ArrayOfArrays)]
        public Dictionary<int, string> DataValues { get; set; }

        [BsonDictionaryOptions(DictionaryRepresentation.ArrayOfArrays)]
        public Dictionary<int, string> SetPoints { get; set; }

        public LightStatus LightStatus { get; set; }

        public bool AlarmStatus { get; set; }

        public int AlarmEmailsSent { get; set; }

        /// <summary>
        /// Expects Year, Month, Day, Hour, Minute and Mode entries in the dictionary. If one is
        /// missing, the indexer throws KeyNotFoundException after DataId is set and the old values
        /// are cleared.
        /// </summary>
        public void UpdateStatus(Chamber chamber, Dictionary<string, string> tagDictionary)
        {
            bool alarmStatus = false;
            int outputCount = 0;
            int outputActiveCount = 0;
            int outputInactiveCount = 0;
            LightStatus newLightStatus = LightStatus.Off;

            DataId = chamber.CurrentDataId;
            // Clearing first means an input missing from this read leaves no stale entry behind.
            Reset();

            // Update chamber timestamp
            Timestamp = DateTime.Parse(
                    $"{tagDictionary["Year"]}/{tagDictionary["Month"]}/{tagDictionary["Day"]} " +
                    $"{tagDictionary["Hour"]}:{tagDictionary["Minute"]}:00",
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal);

            // Extract program mode from the tag dictionary
            ProgramMode = tagDictionary["Mode"];

            // Process input tags (PVs and SPs)
            foreach (InputConfig input in chamber.CurrentConfig.Inputs)
            {
                // Only inputs present in this read are recorded. The key is the number after PV_
                // minus one, so PV_3 gives 2, and SP_3 is then looked up for its set point.
                if (tagDictionary.ContainsKey(input.Tag))
                {
                    // Extract PV number (from "PV_1" -> 0)
                    int pvIndex = int.Parse(input.Tag.Substring("PV_".Length)) - 1;
                    DataValues.Add(pvIndex, tagDictionary[input.Tag]);

                    // Process the corresponding Set Point
                    string setpointTag = string.Format("SP_{0}", pvIndex + 1);
                    // The set point is kept only when the config enabled it for this input and the
                    // reading carries it.
                    if (input.IsSetPointEnabled && tagDictionary.ContainsKey(setpointTag))
                    {
                        SetPoints.Add(pvIndex, tagDictionary[setpointTag]);
                    }
                }
            }

            // Process all the output tags to determine LightStatus
            foreach (string tag in chamber.CurrentConfig.OutputLightTags)
            {
                // Attempt to parse the output value
                if (tagDictionary.ContainsKey(tag) && float.TryParse(tagDictionary[tag], out float outputValue))
                {
                    // Outputs whose value is missing or is not a float are left out of every
                    // count.
                    outputCount++;

                    // Determine if output is OFF: Value < 10%
                    if ((int)outputValue < 10)
                    {
                        // The cast truncates, so 9.9 counts as off, while 99.9 becomes 99 and is
                        // neither off nor on.
                        outputInactiveCount++;
                    }
                    // Determine if output is ON: Value >= 100%
                    else if ((int)outputValue >= 100)
                    {
                        outputActiveCount++;
                    }
                }
            }

            // Process alarm tags to determine AlarmStatus
            foreach (string tag in chamber.CurrentConfig.AlarmsTags)
            {
                // Any one active alarm tag sets the flag, and absent tags count as inactive.
                if (tagDictionary.ContainsKey(tag) && IsAlarmActive(tagDictionary[tag]))
                {
                    alarmStatus = true;
                }
            }

            // Determine LightStatus
            if (outputCount > 0)
            {
                // Example: readings 5, 100 and 50 give three outputs, one off and one on, so the
                // state is Partial. With no countable outputs the state stays Off.
                if (outputCount == outputInactiveCount)
                {
                    // All outputs off
                    newLightStatus = LightStatus.Off;
                }
                else if (outputCount == outputActiveCount)
                {
                    // All outputs on
                    newLightStatus = LightStatus.On;
                }
                else
                {
                    // Mixed state
                    newLightStatus = LightStatus.Partial;
                }
            }

            LightStatus = newLightStatus;
            AlarmStatus = alarmStatus;
        }

        /// <summary>
        /// Trims and compares without regard to case. So " off " is inactive, null or empty is
        /// inactive, and any other text, including whitespace alone, is active.
        /// </summary>
        private bool IsAlarmActive(string dataString)
        {
            bool active = false;

            // Active if string is not empty and something other than "Off"
            if (!string.IsNullOrEmpty(dataString))
            {
                active = (string.Compare("OFF", dataString.Trim(), StringComparison.OrdinalIgnoreCase) != 0);
            }

            return active;
        }

        /// <summary>
        /// Leaves Timestamp, ProgramMode, DataId and AlarmEmailsSent untouched.
        /// </summary>
        private void Reset()
        {
            DataValues.Clear();
            SetPoints.Clear();
            LightStatus = LightStatus.Off;
            AlarmStatus = false;
        }
    }
}
