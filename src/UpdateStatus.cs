/*
 * Holds one progress report: local creation time, a thread index, optional percent, caption and
 * message, and log and error flags.
 */
namespace Gardatra.Updater.Common
{
    using System;

    public class UpdateStatus
    {
        public DateTime Timestamp { get; } = DateTime.Now;

        public int ThreadIndex { get; set; }

        public int? Percent { get; set; }

        public string? Caption { get; set; }

        public string? Message { get; set; }

        public bool Log { get; set; }

        public bool Error { get; set; }
    }
}
