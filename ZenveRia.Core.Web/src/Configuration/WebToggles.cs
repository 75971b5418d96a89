/*
 * Copies feature toggle states into plain booleans, so callers read fixed values captured when
 * Load ran.
 */
using ZenveRia.Core.Web.Configuration.FeatureToggles;

namespace ZenveRia.Core.Web.Configuration
{
    public class WebToggles
    {
        /// <summary>
        /// False until Load runs, which is their only writer.
        /// </summary>
        public bool UseEmailForPasswordRecovery { get; private set; }
        public bool AllowDataServiceIPOverrideFromDatabase { get; private set; }

        public void Load()
        {
            UseEmailForPasswordRecovery = new UseEmailForPasswordRecovery().FeatureEnabled;  
            AllowDataServiceIPOverrideFromDatabase = new AllowDataServiceIPOverrideFromDatabase().FeatureEnabled;
        }
    }
}
