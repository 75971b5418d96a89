// Stand-in for FeatureToggle (not served here): FeatureToggle.Toggles.SimpleFeatureToggle, whose subclasses are
// switched by the app setting "FeatureToggle.<ClassName>" (true/false) in the program's App.config.
using System.Configuration;

namespace FeatureToggle
{
    /// <summary>What a toggle answers; the namespace FeatureToggle is imported by the callers.</summary>
    public interface IFeatureToggle
    {
        bool FeatureEnabled { get; }
    }
}

namespace FeatureToggle.Toggles
{
    public abstract class SimpleFeatureToggle : IFeatureToggle
    {
        /// <summary>
        /// The app setting FeatureToggle.&lt;ClassName&gt;. Unlike the real package, which throws, a missing
        /// setting or one that is not true/false reads as false (the feature stays off).
        /// </summary>
        public virtual bool FeatureEnabled
        {
            get
            {
                bool enabled;
                return bool.TryParse(ConfigurationManager.AppSettings["FeatureToggle." + GetType().Name], out enabled) && enabled;
            }
        }
    }
}
