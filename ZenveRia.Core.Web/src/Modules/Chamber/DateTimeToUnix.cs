/*
 * Converts a DateTime to whole seconds since 1970-01-01 and converts seconds back.
 */
using System;

namespace ZenveRia.Core.Web.Modules.Chamber
{
   public static class DateTimeToUnix
   {
       private static readonly DateTime BaseTime = new DateTime(1970, 1, 1);

       public static long ToUnixEpoch(this DateTime dt)
       {
            // The cast drops fractions, so 90.7 seconds past the base gives 90.
            return (long)(dt - BaseTime).TotalSeconds;
       }

       public static DateTime ToDateTime(this long seconds)
       {
           long newTime = seconds*TimeSpan.TicksPerSecond;
           return new DateTime(BaseTime.Ticks + newTime);
       }
   }
}
