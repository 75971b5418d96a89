/*
 * Stored record pairing a password reset token with its user and a timestamp; both Guids are saved
 * in Mongo as strings.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class ResetToken
    {
        public ObjectId Id { get; set; }
        public DateTime Timestamp { get; set; }
        [BsonRepresentation(BsonType.String)]
        public Guid Token { get; set; }
        [BsonRepresentation(BsonType.String)]
        public Guid UserId { get; set; }
    }
}
