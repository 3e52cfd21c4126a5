/*
 * Collects zones in a list, with an index and separate references for the current, nearest,
 * strongest and latest zones.
 */
#region Using declarations
using System.Collections.Generic;
using Licensing;

#endregion
namespace Licensing {
	public sealed class ZoneSet2 {
		public List<Zone2> Zones = new List<Zone2>();
		public Zone2 Current;
		public int ActiveIndex;
		public Zone2 Nearest;
		public Zone2 Strongest;
		public Zone2 Latest;
	}
}
