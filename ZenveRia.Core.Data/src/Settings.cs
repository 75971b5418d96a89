/*
 * Site settings document holding the data service address under its own ObjectId.
 */
using MongoDB.Bson;

namespace ZenveRia.Core.Data
{
    public class Settings
    {
        #region Properties

        public ObjectId Id { get; set; }

        public string DataServiceAddress { get; set; }

        #endregion
    }
}
