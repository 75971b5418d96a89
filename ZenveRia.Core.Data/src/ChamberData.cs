/*
 * Represents one block of recorded samples for a chamber under a given configuration. It has one
 * data channel per configured input and one light series per output light or event tag, all keyed
 * by tag.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Options;
using System;
using System.Collections.Generic;

namespace ZenveRia.Core.Data
{
    public class ChamberData
    {
        public ChamberData(Config config, int size)
        {
            Id = DataStore.GenerateNewId();
            ChamberId = config.ChamberId;
            ConfigId = config.Id;
            Size = size;
            Count = 0;

            Inputs = new Dictionary<string, DataChannel>();
            foreach (InputConfig input in config.Inputs)
            {
                Inputs.Add(input.Tag, new DataChannel());
            }

            Lights = new Dictionary<string, DataLight>();
            foreach (string tag in config.OutputLightTags)
            {
                Lights.Add(tag, new DataLight());
            }
            // Event tags share the Lights dictionary with light tags, and Dictionary.Add throws if
            // a tag repeats across the light and event lists.
            foreach (string tag in config.OutputEventTags)
            {
                Lights.Add(tag, new DataLight());
            }
        }

        public ObjectId Id { get; private set; }

        public ObjectId ChamberId { get; private set; }

        public ObjectId ConfigId { get; private set; }

        public DateTime Timestamp { get; set; }

        public int Count { get; set; }

        public int Size { get; set; }

        /// <summary>
        /// Stored as a BSON subdocument whose element names are the tags.
        /// </summary>
        [BsonDictionaryOptions(DictionaryRepresentation.Document)]
        public Dictionary<string, DataChannel> Inputs { get; set; }

        [BsonDictionaryOptions(DictionaryRepresentation.Document)]
        public Dictionary<string, DataLight> Lights { get; set; }
    }
}
