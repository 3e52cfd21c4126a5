using System.Collections.Generic;
namespace Licensing {public sealed class ZoneSet {public List<ZoneRecord> Zones=new List<ZoneRecord>();public ZoneRecord ActiveZone;public int ZoneCount=0;public ZoneRecord Strongest;public ZoneRecord Latest;public ZoneRecord Previous;public ZoneSet(){}}}
