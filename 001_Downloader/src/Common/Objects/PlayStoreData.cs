/*
 * Serializable store settings. PlayStoreData adds its own URLs, a caption and an analytics id to
 * ApplicationDataBase. Its Schedule holds one default entry plus a list of dated entries, each a
 * Type/Value pair of strings.
 */
using System;
using System.Collections.Generic;

namespace Common.Objects
{
    [Serializable]
    public class PlayStoreData : ApplicationDataBase
    {
        public string SourceUrl { get; set; }
        public string Caption { get; set; }
        public string ImageUrl { get; set; }
        public Schedule Schedule { get; set; }
        public string ApplicationBlacklistUrl { get; set; }
        public string MainPageUrl { get; set; }
        public string GoogleAnalyticsId { get; set; }
    }

    [Serializable]
    public class Schedule
    {
        public ScheduleDefault ScheduleDefault { get; set; }
        public List<ScheduleData> ScheduleData { get; set; }
    }

    [Serializable]
    public class ScheduleDefault
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class ScheduleData
    {
        /// <summary>
        /// The date is kept as a string; nothing here parses it.
        /// </summary>
        public string Date { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
