/*
 * Sums up one machine: setup change count, total setup time as an int and a utilization rate.
 */
namespace MideVio.Neo.ModelData
{
	public class PlanPerformance
	{
		public string MachineId { get; set; }
		public int SetupChangeCount { get; set; }
		public int TotalSetupTime { get; set; }
		public double UtilizationRate { get; set; }
	}
}
