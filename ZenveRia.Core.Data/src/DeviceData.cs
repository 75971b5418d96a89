using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class DeviceData
    {
        #region Properties

        /// <summary>
        /// New records get a fresh id from DataStore; Count stays 0 and Timestamp stays at its
        /// default until set.
        /// </summary>
        public DeviceData(ObjectId chamberId, ObjectId configId)
        {
            Id = DataStore.GenerateNewId();
            ChamberId = chamberId;
            ConfigId = configId;
        }

        /// <summary>
        /// Keeps the given id, for rebuilding a record that already exists.
        /// </summary>
        public DeviceData(ObjectId id, ObjectId chamberId, ObjectId configId, int count)
        {
            Id = id;
            ChamberId = chamberId;
            ConfigId = configId;
            Count = count;
        }

        /// <summary>
        /// Fixed at 240 for every instance; it is not derived from Count or DataSamples.
        /// </summary>
        public static int DataSize
        {
            get { return 240; }
        }

        // ID of this piece of device data in the DeviceData collection
        public ObjectId Id { get; private set; }

        // ID of the chamber in the Chambers collection
        public ObjectId ChamberId { get; private set; }

        // ID of the chamber configuration in the Configurations collection
        public ObjectId ConfigId { get; private set; }

        // The timestamp for this piece of data
        public DateTime Timestamp { get; set; }

        public int Count { get; set; }

        /// <summary>
        /// A null array is left out of the stored document.
        /// </summary>
        [BsonIgnoreIfNull]
        public string[] DataSamples { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Chamber and configuration can only change together, through this method.
        /// </summary>
        public void SetChamber(ObjectId chamberId, ObjectId configId)
        {
            ChamberId = chamberId;
            ConfigId = configId;
        }

        #endregion
    }
}
