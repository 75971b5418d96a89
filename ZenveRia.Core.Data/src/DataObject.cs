/*
 * Base for objects that hold a DataStore. SetDataStore assigns it only once, ignoring null and any
 * later call once a store is set.
 */
namespace ZenveRia.Core.Data
{
    public class DataObject
    {
        protected DataStore datastore;

        public void SetDataStore(DataStore datastore)
        {
            if ((this.datastore == null) && (datastore != null))
            {
                this.datastore = datastore;
            }
        }

        protected DataObject(DataStore dataStore)
        {
            datastore = dataStore;
        }

        protected DataObject()
        {
        }
    }
}
