/*
 * Holds a list of boolean alarm samples, created already filled with capacity false entries, so
 * every index below capacity is valid.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZenveRia.Core.Data
{
    public class DataAlarm
    {
        public DataAlarm(int capacity)
        {
            Value = new List<bool>(capacity);
            Value.AddRange(Enumerable.Repeat(false, capacity));
        }

        public List<bool> Value { get; private set; }
    }
}
