/*
 * Stored session record linking a session Guid to a user Guid with a timestamp; both Guids are
 * written to Mongo as strings.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class UserSession
    {
        public ObjectId Id { get; set; }
        public DateTime Timestamp { get; set; }
        [BsonRepresentation(BsonType.String)]
        public Guid SessionId { get; set; }
        [BsonRepresentation(BsonType.String)]
        public Guid UserId { get; set; }
    }
}
