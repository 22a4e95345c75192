/*
 * Records a shipped quantity of a material against a customer order, with its date.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class DemandShipment
	{
		public string CustomerId { get; set; }
		public string CustomerOrderId { get; set; }
		public string MaterialId { get; set; }
		public double Quantity { get; set; }
		public DateTime ShipmentDate { get; set; }
	}
}
