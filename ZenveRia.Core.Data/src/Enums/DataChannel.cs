/*
 * Names seven data channels with the values 0 to 6: temperature, relative humidity and five
 * auxiliary channels.
 */
namespace ZenveRia.Core.Data.Enums
{
    public enum DataChannel
    {
        Temperature = 0,
        RelativeHumidity = 1,
        AuxiliaryChannel1 = 2,
        AuxiliaryChannel2 = 3,
        AuxiliaryChannel3 = 4,
        AuxiliaryChannel4 = 5,
        AuxiliaryChannel5 = 6
    }
}
