/*
 * Integer sample and set-point arrays for one input, each omitted from storage while null.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace ZenveRia.Core.Data
{
    public class DataChannel
    {
        public const int Multiplier = 1000;

        [BsonIgnoreIfNull]
        public int[] Values { get; set; }

        [BsonIgnoreIfNull]
        public int[] SetPoints { get; set; }
    }
}
