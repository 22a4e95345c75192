/*
 * Holds one order line: customer, order and material ids, a quantity and a ship date.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class Demand
	{
		public string CustomerId { get; set; }
		public string OrderId { get; set; }
		public string MaterialId { get; set; }
		public double Quantity { get; set; }
		public DateTime ShipDate { get; set; }
		public string HigherLevelMaterialId { get; set; }
	}
}
