/*
 * Holds one chamber configuration. Configuration is a comma-separated list of the tags the chamber
 * reports, and the Update methods turn raw comma-separated type, name, unit and alarm settings
 * into the tag lists the status and data code use. Each update first clears its own results, then
 * fills them only with tags that appear in Configuration. UpdateAlarms looks up entries in Inputs,
 * so UpdateInputs must run before it for input-linked alarms to be picked up.
 */
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZenveRia.Core.Data
{
    public class Config
    {
        /// <summary>
        /// Starts at version 1 with empty tag lists and no raw settings. Nothing is derived until
        /// the Update methods are called.
        /// </summary>
        public Config(ObjectId id, ObjectId chamberId, string tags)
        {
            Id = id;
            ChamberId = chamberId;
            ConfigDate = DateTime.UtcNow;
            ConfigVersion = 1;
            Configuration = tags;
            OutputTypes = null;
            InputTypes = null;
            SlotTypes = null;
            InputNames = null;
            InputUnits = null;
            AlarmValues = null;

            OutputLightTags = new List<string>();
            OutputEventTags = new List<string>();
            AlarmsTags = new List<string>();
            Inputs = new List<InputConfig>();
        }

        [DisplayName("Config ID")]
        public ObjectId Id { get; private set; }

        [DisplayName("Config Date")]
        public DateTime ConfigDate { get; private set; }

        [DisplayName("Chamber ID")]
        public ObjectId ChamberId { get; private set; }

        public int ConfigVersion { get; private set; }

        public string Configuration { get; private set; }

        public string OutputTypes { get; private set; }

        public string InputTypes { get; private set; }

        public string SlotTypes { get; private set; }

        public string InputNames { get; private set; }

        public string InputUnits { get; private set; }

        public string AlarmValues { get; private set; }

        public List<string> OutputLightTags { get; private set; }

        public List<string> OutputEventTags { get; private set; }

        public List<string> AlarmsTags { get; private set; }

        public List<InputConfig> Inputs { get; private set; }

        /// <summary>
        /// Position i in outputTypes maps to tag EO_{i+1}. Types 1, 2 and 5 make it a light tag,
        /// type 4 makes it an event tag, and any other or unparsable type is ignored. Example:
        /// "1,4,3" with EO_1 and EO_2 configured yields light tag EO_1 and event tag EO_2, and EO_3
        /// is skipped.
        /// </summary>
        public void UpdateOutputs(string outputTypes)
        {
            const int LIGHT_OUTPUT = 1;
            const int COOLING_PUMP_OUTPUT = 2;
            const int WETTING_PUMP_OUTPUT = 5;
            const int FILL_SOLENOID_OUTPUT = 4;

            // Tags are split without trimming, so a tag matches only if written exactly as in
            // Configuration.
            List<string> configTags = Configuration.Split(",").ToList();
            OutputTypes = null;
            OutputLightTags.Clear();
            OutputEventTags.Clear();

            // OutputTypes is stored whenever the input is non-empty, even if none of its entries
            // yields a tag.
            if (!String.IsNullOrEmpty(outputTypes))
            {
                OutputTypes = outputTypes;
                string[] outputTypesArray = outputTypes.Split(",");
                for (int i = 0; i < outputTypesArray.Length; i++)
                {
                    string tag = $"EO_{i + 1}";
                    // A position whose EO tag is not in Configuration is skipped whatever its
                    // type.
                    if ((Int32.TryParse(outputTypesArray[i], out int value)) && (configTags.Contains(tag)))
                    {
                        switch (value)
                        {
                            case LIGHT_OUTPUT:
                            case COOLING_PUMP_OUTPUT:
                            case WETTING_PUMP_OUTPUT:
                                OutputLightTags.Add(tag);
                                break;
                            case FILL_SOLENOID_OUTPUT:
                                OutputEventTags.Add(tag);
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Positions 0 to 6 of the type, name and unit lists describe inputs PV_1 to PV_7, and slot
        /// types 0 to 3 belong to input indexes 3 to 6. Unless all four lists have exactly those
        /// counts, every stored setting stays null and Inputs stays empty.
        /// </summary>
        public void UpdateInputs(string inputTypes, string slotTypes, string inputNames, string inputUnits)
        {
            const int MAX_INPUTS = 7;
            const int MAX_SLOTS = 4;
            const int THERMOCOUPLE_SLOT = 5;

            string[] inputNamesArray = null;
            string[] inputUnitsArray = null;
            var configTags = Configuration.Split(",").ToList();

            // Reset input lists
            InputTypes = null;
            SlotTypes = null;
            InputNames = null;
            InputUnits = null;
            Inputs.Clear();

            // Parse each input and slot configuration into an int array
            int[] inputTypesValues = ParseStringToIntegerArray(inputTypes);
            // Unparsable entries become -1 rather than being dropped, so the counts still line up
            // and those inputs read as inactive.
            int[] slotTypesValues = ParseStringToIntegerArray(slotTypes);

            if (!String.IsNullOrEmpty(inputNames))
            {
                inputNamesArray = inputNames.Split(",");
            }

            if (!String.IsNullOrEmpty(inputUnits))
            {
                inputUnitsArray = inputUnits.Split(",");
            }

            // Process all the values if we have the expected data
            if ((inputNamesArray != null) && (inputNamesArray.GetLength(0) == MAX_INPUTS) &&
                (inputUnitsArray != null) && (inputUnitsArray.GetLength(0) == MAX_INPUTS) &&
                (inputTypesValues != null) && (inputTypesValues.GetLength(0) == MAX_INPUTS) &&
                (slotTypesValues != null) && (slotTypesValues.GetLength(0) == MAX_SLOTS))
            {
                // Set all the input and slot configs
                InputTypes = inputTypes;
                // The raw strings are kept only when all the counts match.
                SlotTypes = slotTypes;
                InputNames = inputNames;
                InputUnits = inputUnits;

                for (int i = 0; i < MAX_INPUTS; i++)
                {
                    string pvTag = $"PV_{i + 1}";
                    string spTag = $"SP_{i + 1}";
                    string inputName = inputNamesArray[i].Trim();
                    string inputUnit = inputUnitsArray[i].Trim();

                    // An input is active only when its type is above zero, and inactive ones add
                    // no entry.
                    bool hasActiveSetPoint = false;

                    // Process only active inputs
                    if (inputTypesValues[i] > 0)
                    {
                        // First 3 inputs always have a set point, others only on thermocouple slots
                        hasActiveSetPoint = (i <= 2);
                        // Input indexes 3 to 6 look up slot i - 3. For example, index 4 (PV_5)
                        // gets a set point when slot 1 has type 5.
                        if (i >= 3)
                        {
                            int slotIndex = i - 3;
                            if (slotTypesValues[slotIndex] == THERMOCOUPLE_SLOT)
                            {
                                hasActiveSetPoint = true;
                            }
                        }

                        // Names were trimmed above, so blank or whitespace-only names fall back to
                        // the PV tag.
                        if (string.IsNullOrEmpty(inputName))
                        {
                            inputName = pvTag;
                        }

                        // Enable setpoint only if set point tag exists in config
                        if (hasActiveSetPoint)
                        {
                            hasActiveSetPoint = configTags.Contains(spTag);
                        }

                        // PV tag must exist in config to create input config
                        if (configTags.Contains(pvTag))
                        {
                            // An active input whose PV tag is not configured is skipped entirely,
                            // even if its SP tag is configured.
                            var inputConfig = new InputConfig(pvTag, inputName, inputUnit, hasActiveSetPoint);
                            Inputs.Add(inputConfig);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each position i in alarmValues is one alarm setting, and a value above zero enables it.
        /// Positions 0, 3 and 4 map to Alm_1_Alarm, Lim_1_Alarm and Dev_Alarm and need input PV_1.
        /// Positions 1 and 2 need PV_2 and PV_3, and positions 7 to 10 map to Alm_4_Alarm through
        /// Alm_7_Alarm with PV_4 to PV_7. Other positions are ignored, and the alarm tag must also
        /// be in Configuration.
        /// </summary>
        public void UpdateAlarms(string alarmValues)
        {
            List<string> configTags = Configuration.Split(",").ToList();
            AlarmValues = null;
            AlarmsTags.Clear();

            // AlarmValues is kept whenever the input is non-empty, while zero, negative or
            // unparsable entries are skipped.
            if (!String.IsNullOrEmpty(alarmValues))
            {
                AlarmValues = alarmValues;
                string[] alarmValuesArray = alarmValues.Split(",");
                for (int i = 0; i < alarmValuesArray.Length; i++)
                {
                    if ((Int32.TryParse(alarmValuesArray[i], out int value)) && (value > 0))
                    {
                        // These are the alarms we are currently processing
                        switch (i)
                        {
                            case 0:
                            case 3:
                            case 4:
                                // Reads Inputs as the last UpdateInputs call left it. With no PV_1
                                // entry, none of these three alarms is added.
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_1") != null)
                                {
                                    if (i == 0)
                                    {
                                        if (configTags.Contains("Alm_1_Alarm"))
                                        {
                                            AlarmsTags.Add("Alm_1_Alarm");
                                        }
                                    }
                                    else if (i == 3)
                                    {
                                        if (configTags.Contains("Lim_1_Alarm"))
                                        {
                                            AlarmsTags.Add("Lim_1_Alarm");
                                        }
                                    }
                                    else if (i == 4)
                                    {
                                        if (configTags.Contains("Dev_Alarm"))
                                        {
                                            AlarmsTags.Add("Dev_Alarm");
                                        }
                                    }
                                }
                                break;
                            case 1:
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_2") != null)
                                {
                                    if (configTags.Contains("Alm_2_Alarm"))
                                    {
                                        AlarmsTags.Add("Alm_2_Alarm");
                                    }
                                }
                                break;
                            case 2:
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_3") != null)
                                {
                                    if (configTags.Contains("ALm_3_Alarm"))
                                    {
                                        AlarmsTags.Add("ALm_3_Alarm");
                                    }
                                }
                                break;
                            case 7:
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_4") != null)
                                {
                                    if (configTags.Contains("Alm_4_Alarm"))
                                    {
                                        AlarmsTags.Add("Alm_4_Alarm");
                                    }
                                }
                                break;
                            case 8:
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_5") != null)
                                {
                                    if (configTags.Contains("Alm_5_Alarm"))
                                    {
                                        AlarmsTags.Add("Alm_5_Alarm");
                                    }
                                }
                                break;
                            case 9:
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_6") != null)
                                {
                                    if (configTags.Contains("Alm_6_Alarm"))
                                    {
                                        AlarmsTags.Add("Alm_6_Alarm");
                                    }
                                }
                                break;
                            case 10:
                                if (Inputs.FirstOrDefault(c => c.Tag == "PV_7") != null)
                                {
                                    if (configTags.Contains("Alm_7_Alarm"))
                                    {
                                        AlarmsTags.Add("Alm_7_Alarm");
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty array for null or empty input, and otherwise one entry per
        /// comma-separated item; for example, "1,x,3" gives [1, -1, 3].
        /// </summary>
        private int[] ParseStringToIntegerArray(string input)
        {
            var list = new List<int>();

            if (!String.IsNullOrEmpty(input))
            {
                var stringValues = input.Split(",");
                foreach (string stringValue in stringValues)
                {
                    if (!Int32.TryParse(stringValue, out int value))
                    {
                        value = -1;
                    }
                    // Int32.TryParse accepts surrounding whitespace, so " 2" parses as 2.
                    list.Add(value);
                }
            }

            return list.ToArray();
        }
    }
}
