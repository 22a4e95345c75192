/*
 * Describes one required quantity of a material with three dates, when it is required, when to
 * order and when the supplier ships, plus order and supplier ids.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class MaterialRequirement
	{
		public string CustomerId { get; set; }
		public string CustomerOrderID { get; set; }
		public string MaterialId { get; set; }
		public string PurchaseOrderId { get; set; }
		public string SupplierId { get; set; }
		public double Quantity { get; set; }
		public DateTime RequiredDate { get; set; }
		public DateTime RequiredOrderDate { get; set; }
		public DateTime RequiredSupplierShipmentDate { get; set; }
	}
}
