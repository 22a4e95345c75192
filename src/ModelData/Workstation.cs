/*
 * Describes one workstation: capacity flags, time scale, machines, setup matrix and an untyped
 * Hashtable shift calendar, which the example keys by day offset.
 */
using System.Collections;

namespace MideVio.Neo.ModelData
{
	public class Workstation
	{
		public string WorkstationId { get; set; }
		public bool IsLimitedCapacity { get; set; }
		public bool IsIncludedInSchedule { get; set; }
		public int TimeScale { get; set; }
		public Hashtable ShiftCalendar { get; set; }
		public Machine[] Machines { get; set; }
		public SetupGroupMatrixEntry[] SetupGroupMatrixEntries { get; set; }
	}
}
