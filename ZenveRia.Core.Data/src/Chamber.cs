/*
 * Holds one chamber's identity, owner, naming, recording settings, current configuration, data
 * position and live status. The constructor builds a new chamber with defaults and a fresh status
 * object, and callers or the MongoDB serializer fill the remaining properties later.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.ComponentModel;
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class Chamber
    {
        public Chamber(string customerId, string serialNumber)
        {
            // Create our first expiration date
            DateTime expirationDate = DateTime.Now.Date.AddYears(1);

            Id = DataStore.GenerateNewId();
            CustomerId = customerId;
            SerialNumber = serialNumber;
            Name = "Chamber " + serialNumber;
            CurrentStatus = new ChamberStatus();
            CurrentLog = null;
            RecordingResolution = 1;
            // The expiration is today's local calendar date plus one year, with its kind marked
            // Utc and the clock value left unconverted.
            ExpirationDate = DateTime.SpecifyKind(expirationDate, DateTimeKind.Utc);
            LinkUrl = null;
        }

        [DisplayName("Chamber ID")]
        public ObjectId Id { get; set; }

        [DisplayName("Customer ID")]
        public string CustomerId { get; set; }

        [DisplayName("Serial Number")]
        public string SerialNumber { get; set; }

        [DisplayName("Chamber Name")]
        public string Name { get; set; }

        public string LinkUrl { get; set; }

        public bool Locked { get; set; }

        public int RecordingResolution { get; set; }

        public DateTime ExpirationDate { get; set; }

        public Config CurrentConfig { get; set; }

        public ObjectId CurrentDataId { get; set; }

        public int CurrentDataIndex { get; set; }

        public ChamberStatus CurrentStatus { get; private set; }

        /// <summary>
        /// CurrentLog is left out of the stored document, so it is null after loading until set
        /// again.
        /// </summary>
        [BsonIgnore]
        public ChamberData CurrentLog { get; set; }
    }
}
