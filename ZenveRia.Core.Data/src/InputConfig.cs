/*
 * Immutable description of one input: a tag, display name, units and a set-point flag, all fixed
 * by the constructor.
 */
namespace ZenveRia.Core.Data
{
    public class InputConfig
    {
        #region Constructors

        /// <summary>
        /// isSetPointEnabled is false when the caller omits it.
        /// </summary>
        public InputConfig(string tag, string name, string units, bool isSetPointEnabled = false)
        {
            Tag = tag;
            Name = name;
            Units = units;
            IsSetPointEnabled = isSetPointEnabled;
        }

        #endregion

        #region Properties

        public string Tag { get; private set; }

        public string Name { get; private set; }

        public string Units { get; private set; }

        public bool IsSetPointEnabled { get; private set; }

        #endregion
    }
}
