/*
 * Describes one machine: its capacity steps, its current setup group and current resource detail
 * ids.
 */
namespace MideVio.Neo.ModelData
{
	public class Machine
	{
		public string MachineId { get; set; }
		public Capacity[] Capacities { get; set; }
		public string CurrentSetupGroupId { get; set; }
		public string[] CurrentResourceDetailIds { get; set; }
	}
}
