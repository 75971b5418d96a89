/*
 * Lists three light states, numbered 0 for off, 1 partial and 2 on.
 */
namespace ZenveRia.Core.Data.Enums
{
    public enum LightStatus
    {
        Off = 0,
        Partial = 1,
        On = 2
    }
}
