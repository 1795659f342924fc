using System;
using System.Runtime.InteropServices;

namespace DorbeVex.Client.Library.Tools
{
    /// <summary>
    /// A date and time in the layout of Windows' SYSTEMTIME, for native libraries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public UInt16 Year;
        public UInt16 Month;
        public UInt16 DayOfWeek;
        public UInt16 Day;
        public UInt16 Hour;
        public UInt16 Minute;
        public UInt16 Second;
        public UInt16 Milliseconds;
    }
}
