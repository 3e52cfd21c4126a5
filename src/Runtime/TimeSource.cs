/*
 * Holds a replaceable clock delegate (UTC by default) and an optional exit action.
 */
using System;

namespace Runtime
{
    public static class TimeSource
    {
        public static Func<DateTime> NowProvider = () => DateTime.UtcNow;
        public static Action ExitHandler;
    }
}
