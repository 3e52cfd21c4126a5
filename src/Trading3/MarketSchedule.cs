/*
 * Classifies a time of day into trading sessions and turns the configured schedule into user
 * messages. SessionNameAt maps a time to one of three session keys or to a separate key for the
 * 17:00 hour, and IsSessionEnabled and JoinEnabledSessions relate those keys to the three enable
 * flags. GetNotTradingMessage and GetPreCloseMessage return a warning string or null, depending on
 * Mode, the configured times and the break fields. InSession, BreakStart, BreakEnd and
 * AwaitingOpen are public fields that callers set before asking for messages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Resources;
using VelneFenLib;

namespace Trading3
{
    public sealed class MarketSchedule
    {
        public VelneFenLib.MpHorario Mode;

        /// <summary>
        /// Read only by GetPreCloseMessage in PorSesiones mode.
        /// </summary>
        public bool AwaitingOpen;

        /// <summary>
        /// The break times are full DateTimes compared against now, and nothing in this class sets
        /// them.
        /// </summary>
        public bool InSession;
        public DateTime SessionOpen, BreakStart, BreakEnd;

        /// <summary>
        /// Ranges: the 17:00 hour has its own key. 18:00 to 03:00 gets the key checked by
        /// OvernightEnabled, 03:00 to 09:30 the one checked by EarlySessionEnabled, and 09:30 to
        /// 17:00 the one checked by RegularSessionEnabled. Example: 08:00 is at or after 03:00 but
        /// before 09:30, so it gets the early key.
        /// </summary>
        public static string SessionNameAt(DateTime now)
        {
            TimeSpan time = now.TimeOfDay;

            if (time.Hours == 17)
                return StringResources.kM();

            // Hour 17 has already returned above, so the inner test only catches 18:00 onward.
            if (time >= new TimeSpan(9, 30, 0))
                return time >= new TimeSpan(17, 0, 0) ? StringResources.km() : StringResources.kN();

            return time >= new TimeSpan(3, 0, 0) ? StringResources.kn() : StringResources.km();
        }

        /// <summary>
        /// The 17:00-hour key matches none of the flags, so it is always reported as disabled.
        /// </summary>
        public bool IsSessionEnabled(string session)
        {
            if (session == StringResources.km()) return OvernightEnabled;
            if (session == StringResources.kn()) return EarlySessionEnabled;
            return session == StringResources.kN() && RegularSessionEnabled;
        }

        /// <summary>
        /// All three enabled and none enabled each produce a single fixed text. Otherwise the
        /// enabled names are joined.
        /// </summary>
        public string JoinEnabledSessions()
        {
            var items = new List<string>();
            if (OvernightEnabled) items.Add(StringResources.kO());
            if (EarlySessionEnabled) items.Add(StringResources.ko());
            if (RegularSessionEnabled) items.Add(StringResources.kP());
            return items.Count == 3 ? StringResources.kQ()
                                    : items.Count == 0 ? StringResources.kp()
                                    : string.Join(StringResources.DI(), items.ToArray());
        }

        /// <summary>
        /// True when the upcoming break lasts more than two hours, and only while InSession.
        /// </summary>
        public bool LongBreakAhead => InSession && (BreakEnd - BreakStart).TotalHours > 2.0;

        /// <summary>
        /// The end is exclusive, and windows may wrap past midnight: with 18:00 to 03:00, both
        /// 23:00 and 02:00 are inside, but 03:00 is not.
        /// </summary>
        private static bool IsWithin(TimeSpan time, TimeSpan start, TimeSpan end)
        {
            return start <= end ? time >= start && time < end : time >= start || time < end;
        }

        /// <summary>
        /// A fixed 09:30 to 16:00 window, independent of the configured times.
        /// </summary>
        public static bool IsRegularHours(DateTime now)
        {
            TimeSpan time = now.TimeOfDay;
            return time >= new TimeSpan(9, 30, 0) && time < new TimeSpan(16, 0, 0);
        }

        /// <summary>
        /// Returns why trading is not allowed at now, or null. The break warning comes first, then
        /// the 17:00 hour, then the mode-specific window.
        /// </summary>
        public string GetNotTradingMessage(DateTime now)
        {
            TimeSpan time = now.TimeOfDay;

            // The minute difference turns negative once BreakStart has passed, so the warning
            // keeps showing after the break starts while InSession holds.
            if (InSession && (BreakStart - now).TotalMinutes <= BreakWarningMinutes && (LongBreakAhead || ShowsAfterHours || Mode == MpHorario.Globex))
                return LongBreakAhead ? StringResources.kR() : StringResources.kq();

            if (time.Hours == 17)
                return StringResources.kr();

            if (Mode == MpHorario.Globex)
                return null;

            switch (Mode)
            {
                case MpHorario.PorSesiones:
                {
                    string session = SessionNameAt(now);
                    return IsSessionEnabled(session)
                        ? null
                        : StringResources.kS() + session + StringResources.ks() + JoinEnabledSessions() + StringResources.aN();
                }

                // Personalizado and any other non-Globex mode both test SessionStartTime to
                // SessionEndTime. They differ only in message text.
                case MpHorario.Personalizado:
                    return IsWithin(time, SessionStartTime, SessionEndTime)
                        ? null
                        : StringResources.kT() + FormatTime(SessionStartTime) + StringResources.dr() + FormatTime(SessionEndTime) + StringResources.kt();
            }

            return IsWithin(time, SessionStartTime, SessionEndTime) ? null : StringResources.kU() + FormatTime(SessionStartTime) + StringResources.dF() + FormatTime(SessionEndTime) + StringResources.ku();
        }

        /// <summary>
        /// Returns a warning that trading is about to stop, or null. The after-hours test runs
        /// before the Friday test, so with ShowsAfterHours set, Friday at 17:00 gets the
        /// after-hours text.
        /// </summary>
        public string GetPreCloseMessage(DateTime now)
        {
            TimeSpan time = now.TimeOfDay;

            // In session, a break within PreCloseWarningMinutes warns only for a long break or
            // when ShowsAfterHours is set. Otherwise evaluation continues below.
            if (InSession && (BreakStart - now).TotalMinutes <= PreCloseWarningMinutes)
            {
                if (LongBreakAhead)
                    return StringResources.kV();
                if (ShowsAfterHours)
                    return StringResources.kv();
            }

            if (!InSession && ShowsAfterHours && time >= new TimeSpan(16, 55, 0) && time < new TimeSpan(18, 0, 0))
                return StringResources.kv();

            if (!InSession && now.DayOfWeek == DayOfWeek.Friday && time >= new TimeSpan(16, 55, 0))
                return StringResources.kW();

            switch (Mode)
            {
                case MpHorario.Globex:
                    return null;

                case MpHorario.PorSesiones:
                {
                    // Warns only while AwaitingOpen and the current session is disabled. The 17:00
                    // hour is exempt.
                    return !AwaitingOpen || IsSessionEnabled(SessionNameAt(now)) || SessionNameAt(now) == StringResources.kM()
                        ? null
                        : StringResources.kw();
                }

                default:
                    // Times outside SessionStartTime to PreCloseTime warn. With the defaults of
                    // 09:31 to 15:55, both 09:00 and 15:56 warn.
                    return IsWithin(time, SessionStartTime, PreCloseTime)
                        ? null
                        : StringResources.kX() + FormatTime(PreCloseTime) + StringResources.kt();
            }
        }

        /// <summary>
        /// Summarizes Mode together with its times or its enabled sessions.
        /// </summary>
        public string DescribeSchedule()
        {
            switch (Mode)
            {
                case MpHorario.Globex:
                    return StringResources.kx();
                case MpHorario.PorSesiones:
                    return StringResources.kY() + JoinEnabledSessions();
                case MpHorario.Personalizado:
                    return StringResources.ky() + FormatTime(SessionStartTime) + StringResources.dr() + FormatTime(SessionEndTime) + StringResources.ku();
                default:
                    return StringResources.kZ() + FormatTime(SessionStartTime) + StringResources.dr() + FormatTime(SessionEndTime) + StringResources.ku();
            }
        }

        /// <summary>
        /// The format string comes from StringResources.
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            return time.ToString(StringResources.kz(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used by Personalizado and the other non-Globex modes. PreCloseTime bounds
        /// GetPreCloseMessage, while SessionEndTime bounds GetNotTradingMessage and
        /// DescribeSchedule.
        /// </summary>
        public TimeSpan SessionStartTime = new TimeSpan(9, 31, 0);
        public TimeSpan SessionEndTime = new TimeSpan(15, 30, 0);
        public TimeSpan PreCloseTime = new TimeSpan(15, 55, 0);
        public int BreakWarningMinutes = 15;
        public int PreCloseWarningMinutes = 5;
        public bool ShowsAfterHours = true;
        public bool OvernightEnabled = true;
        public bool EarlySessionEnabled = true;
        public bool RegularSessionEnabled = true;
    }
}
