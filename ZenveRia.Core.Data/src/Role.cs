/*
 * Role with an id, name and description; the string Id is stored as the Mongo ObjectId _id, so a
 * value set here has to parse as an ObjectId.
 */
using System.ComponentModel;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class Role
    {
        #region Properties

        // Keeps using Mongo's _id as the stable role identifier.
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        [DisplayName("Role ID")]
        public string Id { get; set; }

        [DisplayName("Role Name")]
        public string Name { get; set; }

        [DisplayName("Role Description")]
        public string Description { get; set; }

        #endregion
    }
}
