/*
 * Describes one scheduled run of an operation on a machine, with DateTime setup and operation
 * windows, a quantity, input materials and resource details. Sections holds ScheduleSection parts,
 * each with its own customer order, times and quantity.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class Schedule
	{
		public string CustomerId { get; set; }
		public string CustomerOrderId { get; set; }
		public string WorkOrderId { get; set; }
		public string MachineId { get; set; }
		public string MaterialId { get; set; }
		public string OperationId { get; set; }
		public DateTime OperationStartTime { get; set; }
		public DateTime OperationEndTime { get; set; }
		public DateTime SetupStartTime { get; set; }
		public DateTime SetupEndTime { get; set; }
		public double Quantity { get; set; }
		public ScheduleInputMaterial[] InputMaterials { get; set; }
		public string[] ResourceDetails { get; set; }
		public ScheduleSection[] Sections { get; set; }
	}
}
