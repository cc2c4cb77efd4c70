/*
 * Holds one calendar lesson and derives fixed reminder moments from its start and end times.
 */
namespace MelviVia.Windows.Models
{
    public sealed record Lesson(
        string StudentName,
        DateTimeOffset StartTime,
        DateTimeOffset EndTime,
        string Platform)
    {
        /// <summary>
        /// For a 10:00 start: preparation 9:56, one minute 9:59, join 9:59:30, start now 9:59:40;
        /// finish-up is one minute before the end.
        /// </summary>
        public DateTimeOffset PreparationTime =>
            StartTime.AddMinutes(-4);

        public DateTimeOffset OneMinuteTime =>
            StartTime.AddMinutes(-1);

        public DateTimeOffset JoinTime =>
            StartTime.AddSeconds(-30);

        public DateTimeOffset StartNowTime =>
            StartTime.AddSeconds(-20);

        public DateTimeOffset FinishUpTime =>
            EndTime.AddMinutes(-1);
    }
}
