/*
 * Describes a production order already placed on a machine, with integer start and end times where
 * Schedule uses DateTime, plus quantity and resource detail ids.
 */
namespace MideVio.Neo.ModelData
{
	public class PlannedProductionOrder
	{
		public string WorkOrderId { get; set; }
		public string ProdOrderID { get; set; }
		public string OperationId { get; set; }
		public string MachineId { get; set; }
		public string CustomerId { get; set; }
		public string CustomerOrderId { get; set; }
		public int OperationStartTime { get; set; }
		public int OperationEndTime { get; set; }
		public double Quantity { get; set; }
		public string[] ResourceDetailIds { get; set; }
	}
}
