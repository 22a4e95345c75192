/*
 * Holds a start and an end time as plain strings; nothing here parses or checks them.
 */
namespace MideVio.Neo.ModelData
{
	public class Break
	{
		public string StartTime { get; set; }
		public string EndTime { get; set; }
	}
}
