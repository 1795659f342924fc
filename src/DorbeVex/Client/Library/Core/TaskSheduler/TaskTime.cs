using System;

namespace DorbeVex.Client.Library.Core.TaskSheduler
{
    public enum TaskFrequency
    {
        Once,
        Daily,
        Weekly
    }

    /// <summary>
    /// When a scheduled task runs: once at StartTime, or every day or on DaysOfWeek at its time of
    /// day, each run put off by up to RandomDelay.
    /// </summary>
    public class TaskTime
    {
        public TaskFrequency Frequency { get; set; }

        public DateTime StartTime { get; set; }

        public DayOfWeek[] DaysOfWeek { get; set; }

        public TimeSpan RandomDelay { get; set; }
    }
}
