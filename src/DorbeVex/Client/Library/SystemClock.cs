/*
 * Gives the machine's local time through one static property.
 */
using System;

namespace DorbeVex.Client.Library
{
    public static class SystemClock
    {
        public static DateTime Now
        {
            get { return DateTime.Now; }
        }
    }
}
