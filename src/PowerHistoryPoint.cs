/*
 * Timestamped snapshot holding a list of integer power values.
 */
using System;
using System.Collections.Generic;

namespace ReworkPro
{
    public class PowerHistoryPoint
    {
        public DateTime Timestamp { get; set; }
        public List<int> PowerValues { get; set; } = new();
    }
}
