/*
 * Defines the JSON payloads posted as class events: each subclass fixes its event_id in the base
 * constructor call and adds the fields that event carries. Newtonsoft serializes the internal and
 * private properties because they carry JsonProperty, and the attribute names, not the C# names,
 * set the JSON keys. Properties marked DefaultValueHandling.Ignore are left out when null, so
 * station data appears only when given.
 */
using Newtonsoft.Json;

namespace Telletro.NetworkApi.Notifications.Models
{
    /// <summary>
    /// Base payload with the two keys every event shares; its constructor is internal, so code
    /// outside the assembly creates events only through the public subclasses.
    /// </summary>
    public class NotificationEvent
    {
        [JsonProperty("event_id")]
        internal string EventId { get; set; }
        [JsonProperty("class_name")]
        internal string ClassName { get; set; }

        internal NotificationEvent(string eventId, string className)
        {
            EventId = eventId;
            ClassName = className;
        }
    }

    /// <summary>
    /// Delay and duration are always written, even when 0, while station_count is omitted when
    /// null.
    /// </summary>
    public class ClassWillStartNotificationEvent : NotificationEvent
    {
        [JsonProperty("delay_seconds")]
        internal double DelaySeconds { get; set; }
        [JsonProperty("duration_seconds")]
        internal double DurationSeconds { get; set; }
        [JsonProperty("station_count", DefaultValueHandling = DefaultValueHandling.Ignore)]
        internal int? StationCount { get; set; }

        /// <summary>
        /// Example: ("Spin", 10, 2700) produces event_id "class_will_start", class_name "Spin",
        /// delay_seconds 10.0, duration_seconds 2700.0 and no station_count key.
        /// </summary>
        public ClassWillStartNotificationEvent(string className, double delaySeconds, double durationSeconds, int? stationCount = null) : 
            base ("class_will_start", className)
        {
            DelaySeconds = delaySeconds;
            DurationSeconds = durationSeconds;
            StationCount = stationCount;
        }
    }

    /// <summary>
    /// Same duration and optional station count as the will-start event, but without delay_seconds.
    /// </summary>
    public class ClassDidStartNotificationEvent : NotificationEvent
    {
        [JsonProperty("duration_seconds")]
        private double DurationSeconds { get; set; }
        [JsonProperty("station_count", DefaultValueHandling = DefaultValueHandling.Ignore)]
        private int? StationCount { get; set; }

        public ClassDidStartNotificationEvent(string className, double durationSeconds, int? stationCount = null) :
            base("class_did_start", className)
        {
            DurationSeconds = durationSeconds;
            StationCount = stationCount;
        }
    }

    /// <summary>
    /// Adds only delay_seconds to the two shared keys.
    /// </summary>
    public class ClassWillEndNotificationEvent : NotificationEvent
    {
        [JsonProperty("delay_seconds")]
        private double DelaySeconds { get; set; }

        public ClassWillEndNotificationEvent(string className, double delaySeconds) :
            base("class_will_end", className)
        {
            DelaySeconds = delaySeconds;
        }
    }

    /// <summary>
    /// Needs nothing beyond event_id and class_name.
    /// </summary>
    public class ClassDidEndNotificationEvent : NotificationEvent
    {
        public ClassDidEndNotificationEvent(string className) :
            base("class_did_end", className)
        {
        }
    }

    /// <summary>
    /// Needs nothing beyond event_id and class_name.
    /// </summary>
    public class ClassDidPauseNotificationEvent : NotificationEvent
    {
        public ClassDidPauseNotificationEvent(string className) :
            base("class_did_pause", className)
        {
        }
    }

    /// <summary>
    /// Needs nothing beyond event_id and class_name.
    /// </summary>
    public class ClassDidResumeNotificationEvent : NotificationEvent
    {
        public ClassDidResumeNotificationEvent(string className) :
            base("class_did_resume", className)
        {
        }
    }

    /// <summary>
    /// Color has no Ignore setting, so a null zone colour is written as "color": null, while a null
    /// station name drops station_name entirely.
    /// </summary>
    public class ClassZoneWillChangeNotificationEvent : NotificationEvent
    {
        [JsonProperty("delay_seconds")]
        private double DelaySeconds { get; set; }
        [JsonProperty("station_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        private string StationName { get; set; }
        [JsonProperty("color")]
        private string Color { get; set; }

        public ClassZoneWillChangeNotificationEvent(
            string className,
            double delaySeconds,
            string stationName,
            string zoneColor) :
            base("class_zone_will_change", className)
        {
            DelaySeconds = delaySeconds;
            StationName = stationName;
            Color = zoneColor;
        }
    }

    /// <summary>
    /// Same keys as the will-change event except delay_seconds.
    /// </summary>
    public class ClassZoneDidChangeNotificationEvent : NotificationEvent
    {
        [JsonProperty("station_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        private string StationName { get; set; }
        [JsonProperty("color")]
        private string Color { get; set; }

        public ClassZoneDidChangeNotificationEvent(
            string className,
            string stationName,
            string zoneColor) :
            base("class_zone_did_change", className)
        {
            StationName = stationName;
            Color = zoneColor;
        }
    }
}
