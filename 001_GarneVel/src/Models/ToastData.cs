/*
 * Holds one toast message: its wait time, text, identifier and a daily display window. The window
 * is stored as strings so it serializes as given, and it is exposed as TimeSpan values that are
 * marked JsonIgnore so they stay out of the JSON.
 */
using System;
using System.Text.Json.Serialization;

namespace GarneVel.Models
{
    public class ToastData
    {
        public int WaitTime { get; set; }

        public string Message { get; set; } = string.Empty;

        public string DisplayStartTime { get; set; } = string.Empty;
        public string DisplayEndTime { get; set; } = string.Empty;
        public string Id { get; set; } = string.Empty;

        [JsonIgnore]
        public TimeSpan DisplayStart
        {
            get
            {
                TimeSpan parsedTime;
                // TryParse accepts forms such as "08:30", which gives 8 h 30 min; an empty or
                // unparsable string makes the window start at midnight.
                if (TimeSpan.TryParse(DisplayStartTime, out parsedTime))
                {
                    return parsedTime;
                }

                return TimeSpan.Zero;
            }
        }

        [JsonIgnore]
        public TimeSpan DisplayEnd
        {
            get
            {
                TimeSpan parsedTime;
                if (TimeSpan.TryParse(DisplayEndTime, out parsedTime))
                {
                    return parsedTime;
                }

                // An empty or unparsable end string falls back to 23:59:59, so the window then
                // runs to the end of the day.
                return new TimeSpan(23,59,59);
            }
        }
    }
}
