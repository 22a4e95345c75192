/*
 * Holds one part of a Schedule entry: customer and order ids, a work-order route string, setup and
 * operation windows as DateTime and its quantity.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class ScheduleSection
	{
		public string CustomerId { get; set; }
		public string CustomerOrderId { get; set; }
		public string WorkOrderRoute { get; set; }
		public DateTime OperationStartTime { get; set; }
		public DateTime OperationEndTime { get; set; }
		public DateTime SetupStartTime { get; set; }
		public DateTime SetupEndTime { get; set; }
		public double Quantity { get; set; }
	}
}
