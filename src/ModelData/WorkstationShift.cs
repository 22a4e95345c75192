/*
 * Assigns a shift id with an efficiency rate; the example uses 1.
 */
namespace MideVio.Neo.ModelData
{
	public class WorkstationShift
	{
		public string ShiftId { get; set; }
		public double EfficiencyRate { get; set; }
	}
}
