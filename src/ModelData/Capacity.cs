/*
 * Pairs an integer switch time with an integer capacity count.
 */
namespace MideVio.Neo.ModelData
{
	public class Capacity
	{
		public int SwitchTime { get; set; }
		public int CapacityCount { get; set; }
	}
}
