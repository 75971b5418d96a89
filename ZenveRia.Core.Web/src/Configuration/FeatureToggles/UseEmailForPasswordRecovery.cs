/*
 * Feature switch read by WebToggles.Load, which copies its FeatureEnabled state into a bool.
 */
using FeatureToggle.Toggles;

namespace ZenveRia.Core.Web.Configuration.FeatureToggles
{
    public class UseEmailForPasswordRecovery : SimpleFeatureToggle
    {
        public UseEmailForPasswordRecovery()
        {

        }
    }
}
