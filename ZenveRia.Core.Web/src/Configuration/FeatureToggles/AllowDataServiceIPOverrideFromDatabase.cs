/*
 * Feature switch whose FeatureEnabled state WebToggles.Load copies into a bool property.
 */
using FeatureToggle.Toggles;

namespace ZenveRia.Core.Web.Configuration.FeatureToggles
{
    public class AllowDataServiceIPOverrideFromDatabase : SimpleFeatureToggle
    {
        public AllowDataServiceIPOverrideFromDatabase()
        {

        }
    }
}
