/*
 * Keeps a time-sorted list of economic events and answers time queries against their blocking
 * windows. ParseCalendar builds a calendar from JSON and marks it loaded only when the root checks
 * pass. AddEvents merges further events without duplicates. GetBlockBefore and GetBlockAfter size
 * each window from the event's own minutes, the scale factors or fixed overrides.
 * FindActiveWindow, NextEvent and LastPassedEvent walk the sorted list and skip events rejected by
 * the currency and importance filters. HasEventOnDate compares Eastern calendar dates and applies
 * neither filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Licensing;
using Resources;

namespace Trading3
{
    public sealed class EventCalendar
    {
        public readonly List<EconomicEvent> Events = new List<EconomicEvent>();
        /// <summary>
        /// Stays at MinValue when the update stamp is missing or cannot be parsed.
        /// </summary>
        public DateTime LastUpdated = DateTime.MinValue;
        public string Source = StringResources.B();
        public string ErrorMessage = StringResources.B();
        public bool IsLoaded;
        public double BeforeScale = 1;
        public double AfterScale = 1;
        /// <summary>
        /// A value of -1, or any negative value, means no fixed override: the event's own minutes
        /// are scaled instead.
        /// </summary>
        public int FixedBefore = -1;
        public int FixedAfter = -1;
        public bool UseImportanceFilter;
        /// <summary>
        /// When null, events of every currency are allowed.
        /// </summary>
        public HashSet<string> AllowedCurrencies;

        /// <summary>
        /// Returns true only for a loaded calendar, and only for times at or before the update
        /// stamp.
        /// </summary>
        public bool IsFreshAt(DateTime t)
        {
            return IsLoaded && t <= LastUpdated;
        }

        /// <summary>
        /// Title matching is done on the upper-cased title, and a null title is treated as the
        /// empty resource string. The event counts when its Country equals one resource value, its
        /// title starts with one of three resource prefixes, or its title contains a fourth.
        /// </summary>
        public static bool IsHighImpact(EconomicEvent item)
        {
            string title = (item.Title ?? StringResources.B()).ToUpperInvariant();
            return item.Country == StringResources.kB() ||
                   title.StartsWith(StringResources.kb()) ||
                   title.StartsWith(StringResources.kC()) ||
                   title.StartsWith(StringResources.kc()) ||
                   title.Contains(StringResources.kD());
        }

        /// <summary>
        /// The currency filter runs first; a null currency is checked as the default currency
        /// resource. The importance filter then applies only when UseImportanceFilter is set.
        /// </summary>
        private bool IsAllowed(EconomicEvent item)
        {
            if (AllowedCurrencies != null && !AllowedCurrencies.Contains(item.Currency ?? StringResources.ka()))
                return false;
            if (UseImportanceFilter)
                return IsHighImpact(item);
            return true;
        }

        public void AddEvents(IEnumerable<EconomicEvent> items)
        {
            foreach (EconomicEvent eventItem in items)
            {
                // An event is a duplicate when it has the same time and title as one already
                // stored. New items are added one by one, so a duplicate inside the same batch is
                // also dropped.
                if (!Events.Exists(e => e.EventTime == eventItem.EventTime && e.Title == eventItem.Title))
                    Events.Add(eventItem);
            }
            // Re-sorting after each merge keeps the time order that NextEvent and FindActiveWindow
            // depend on.
            Events.Sort((x, y) => x.EventTime.CompareTo(y.EventTime));
        }

        public int GetBlockBefore(EconomicEvent item)
        {
            if (FixedBefore >= 0)
                return FixedBefore;
            // Scales below 1 are raised to 1, so scaling can only lengthen a window. Math.Round
            // rounds halves to even: 15 × 1.5 = 22.5 becomes 22.
            return (int)Math.Round(item.MinutesBefore * Math.Max(1, BeforeScale));
        }

        public int GetBlockAfter(EconomicEvent item)
        {
            if (FixedAfter >= 0)
                return FixedAfter;
            return (int)Math.Round(item.MinutesAfter * Math.Max(1, AfterScale));
        }

        public static EventCalendar ParseCalendar(string json, string source)
        {
            EventCalendar calendar = new EventCalendar { Source = source };
            Dictionary<string, object> root = JsonReader.Parse(json) as Dictionary<string, object>;
            // A missing root, a status field that does not match, or a false flag returns an
            // unloaded calendar with an error message and no events.
            if (root == null ||
                JsonReader.GetStringValue(root, StringResources.aa()) != StringResources.kd() ||
                !JsonReader.GetBoolValue(root, StringResources.kE()))
            {
                calendar.ErrorMessage = StringResources.ke();
                return calendar;
            }

            DateTime updated;
            if (DateTime.TryParse(JsonReader.GetStringValue(root, StringResources.kF()), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out updated))
                calendar.LastUpdated = updated;

            object rawEvents;
            if (root.TryGetValue(StringResources.kf(), out rawEvents) && rawEvents is List<object>)
            {
                foreach (object rawEvent in (List<object>)rawEvents)
                {
                    Dictionary<string, object> entry = rawEvent as Dictionary<string, object>;
                    DateTime eventTime;
                    // Entries that are not objects, or whose time does not parse, are skipped.
                    // Times without an offset are assumed to be UTC.
                    if (entry == null ||
                        !DateTime.TryParse(JsonReader.GetStringValue(entry, StringResources.kG()), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out eventTime))
                        continue;

                    // Currency is upper-cased so it can match an upper-case AllowedCurrencies set.
                    calendar.Events.Add(new EconomicEvent
                    {
                        EventTime = eventTime,
                        Title = JsonReader.GetStringValue(entry, StringResources.kg()) ?? StringResources.B(),
                        Country = JsonReader.GetStringValue(entry, StringResources.kH()) ?? StringResources.kA(),
                        MinutesBefore = ReadInt(entry, StringResources.kh(), 15),
                        MinutesAfter = ReadInt(entry, StringResources.kI(), 30),
                        Currency = (JsonReader.GetStringValue(entry, StringResources.ki()) ?? StringResources.ka()).ToUpperInvariant()
                    });
                }
            }

            // Events are sorted here, but ParseCalendar itself does not remove duplicates; only
            // AddEvents does.
            calendar.Events.Sort((x, y) => x.EventTime.CompareTo(y.EventTime));
            calendar.IsLoaded = true;
            return calendar;
        }

        private static int ReadInt(Dictionary<string, object> values, string key, int fallback)
        {
            object raw;
            double parsed;
            // The value is parsed as a double and then truncated, so 12.9 becomes 12. A missing,
            // null or unparsable value returns the fallback.
            if (values.TryGetValue(key, out raw) && raw != null &&
                double.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return (int)parsed;
            return fallback;
        }

        /// <summary>Position of T in the window before an event (1), after it (2) or outside both (0).</summary>
        public int FindActiveWindow(DateTime t, out EconomicEvent item, out DateTime expireUtc)
        {
            item = null;
            expireUtc = DateTime.MinValue;

            // The first allowed event in time order whose window contains t is returned. Example:
            // an event at 14:00 with 15 and 30 minutes returns 1 for t = 13:50 and 2 for t =
            // 14:10, and both set expireUtc to 14:30.
            foreach (EconomicEvent eventItem in Events)
            {
                if (!IsAllowed(eventItem))
                    continue;

                DateTime start = eventItem.EventTime.AddMinutes(-GetBlockBefore(eventItem));
                DateTime end = eventItem.EventTime.AddMinutes(GetBlockAfter(eventItem));

                if (t >= start && t < eventItem.EventTime)
                {
                    item = eventItem;
                    expireUtc = end;
                    return 1;
                }

                if (t >= eventItem.EventTime && t < end)
                {
                    item = eventItem;
                    expireUtc = end;
                    return 2;
                }
            }

            return 0;
        }

        /// <summary>The next event after T.</summary>
        public EconomicEvent NextEvent(DateTime t)
        {
            // Because the list is sorted, the first allowed event after t is the earliest one.
            foreach (EconomicEvent eventItem in Events)
            {
                if (eventItem.EventTime > t && IsAllowed(eventItem))
                    return eventItem;
            }
            return null;
        }

        /// <summary>The last event whose window ended at or before T.</summary>
        public EconomicEvent LastPassedEvent(DateTime t)
        {
            EconomicEvent last = null;
            foreach (EconomicEvent eventItem in Events)
            {
                // The scan covers the whole list and keeps the last match in event-time order,
                // which is the latest-starting allowed event whose window has closed.
                if (IsAllowed(eventItem) && eventItem.EventTime.AddMinutes(GetBlockAfter(eventItem)) <= t)
                    last = eventItem;
            }
            return last;
        }

        /// <summary>
        /// Unlike the other queries, this one ignores the currency and importance filters.
        /// </summary>
        public bool HasEventOnDate(DateTime t, TimeZoneInfo easternZone)
        {
            DateTime sessionDate = ToEastern(t, easternZone).Date;
            foreach (EconomicEvent eventItem in Events)
            {
                if (ToEastern(eventItem.EventTime, easternZone).Date == sessionDate)
                    return true;
            }
            return false;
        }

        private static DateTime ToEastern(DateTime utc, TimeZoneInfo easternZone)
        {
            // If the conversion throws, a fixed four-hour offset from UTC is used instead.
            try { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), easternZone); }
            catch { return utc.AddHours(-4); }
        }
    }
}
