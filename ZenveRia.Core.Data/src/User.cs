/*
 * Concrete IUser stored in Mongo, with an ObjectId _id and a separate UserId Guid saved as a
 * string, the same Guid type sessions and reset tokens use.
 */
using System;
using System.Collections.Generic;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class User : IUser
    {
        #region Properties

        // Mongo _id.
        public ObjectId Id { get; set; }

        // Stable application-level user identity stored as a string in Mongo.
        [BsonRepresentation(BsonType.String)]
        public Guid UserId { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// Public setters here fill UserName and Password, which IUser exposes as get-only.
        /// </summary>
        public string Password { get; set; }

        public string CustomerId { get; set; }

        public string EmailAddress { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public bool Enabled { get; set; }

        public List<string> UserClaims { get; set; }

        public List<string> Chambers { get; set; }

        #endregion
    }
}
