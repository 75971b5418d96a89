/*
 * Describes a request to export one chamber's data between a start and an end date for a user and
 * a customer. DisplayName attributes supply the labels for its fields, and GetChamber asks the
 * store held by the DataObject base for the matching chamber.
 */
using System;
using System.ComponentModel;
using MongoDB.Bson;

namespace ZenveRia.Core.Data
{
    public class ExportRequest : DataObject
    {
        #region Constructors

        public ExportRequest(DataStore datastore)
            : base(datastore)
        {
        }

        /// <summary>
        /// Passes no store to the base, unlike the public constructor.
        /// </summary>
        protected ExportRequest()
        { }

        #endregion

        #region Properties

        [DisplayName("Export ID")]
        public string Id { get; set; }

        [DisplayName("Description")]
        public string Description { get; set; }

        public string UserId { get; set; }

        [DisplayName("Customer ID")]
        public string CustomerId { get; set; }

        [DisplayName("Chamber ID")]
        public ObjectId ChamberId { get; set; }

        [DisplayName("Start Date")]
        public DateTime StartDate { get; set; }

        [DisplayName("End Date")]
        public DateTime EndDate { get; set; }

        #endregion

        #region Methods

        public Chamber GetChamber()
        {
            // Hands the whole request to the store, which decides how to find the chamber from it.
            return datastore.GetChamber(this);
        }

        #endregion
    }
}
