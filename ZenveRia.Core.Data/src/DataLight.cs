/*
 * Integer samples for one output, omitted from storage while null.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class DataLight
    {
        public const int Multiplier = 1000;

        [BsonIgnoreIfNull]
        public int[] Values { get; set; }
    }
}
