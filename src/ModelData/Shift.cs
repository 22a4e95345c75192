/*
 * Holds a shift id, start and end times as strings such as "08:00", and breaks.
 */
namespace MideVio.Neo.ModelData
{
	public class Shift
	{
		public string ShiftId { get; set; }
		public string StartTime { get; set; }
		public string EndTime { get; set; }
		public Break[] Breaks { get; set; }
	}
}
