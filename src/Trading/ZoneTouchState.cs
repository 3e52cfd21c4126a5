/*
 * Tracks touches and hits on one zone level; the first and last touch bars start at -1.
 */
using Resources;

namespace Trading
{
    public sealed class ZoneTouchState
    {
        public int TouchCount;
        public int HitCount;
        public System.DateTime FormedAt;
        public double ZoneLevel;
        public int FirstTouchBar = -1, LastTouchBar = -1;
        public string Note = StringResources.B();
    }
}
