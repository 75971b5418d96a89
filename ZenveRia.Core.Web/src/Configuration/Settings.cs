/*
 * Static holder for web configuration and toggles, null until Load runs; Load assigns both only
 * after both loads finish, so a throwing load keeps earlier values.
 */
using ZenveRia.Core.Data;

namespace ZenveRia.Core.Web.Configuration
{
    public static class Settings
    {
        public static WebConfig? WebConfig { get; set; }

        public static WebToggles? WebToggles { get; set; }        

        public static void Load()
        {
            WebConfig webConfig = new WebConfig();
            WebToggles webToggles = new WebToggles();

            webConfig.Load();
            webToggles.Load();

            WebConfig = webConfig;
            WebToggles = webToggles;            
        }
    }
}
