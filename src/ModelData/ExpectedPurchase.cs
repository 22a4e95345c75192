/*
 * Holds one expected incoming quantity and date, tied to a purchase order, a supplier and a
 * customer order.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class ExpectedPurchase
	{
		public string CustomerId { get; set; }
		public string CustomerOrderId { get; set; }
		public string PurchaseOrderId { get; set; }
		public string SupplierId { get; set; }
		public DateTime ExpectedDate { get; set; }
		public double ExpectedQuantity { get; set; }
	}
}
