/*
 * Holds the planning inputs of one material in a single mutable object: stock and lot quantities,
 * demands, expected purchases, supply options and flags. Demands is a List while ExpectedPurchases
 * and SupplyDetails are arrays; MakeOrBuy reads Make and PurchasingPreference reads Priority when
 * not set.
 */
using System.Collections.Generic;

namespace MideVio.Neo.ModelData
{
	public class Material
	{
		public string MaterialId { get; set; }
		public double CurrentStockQty { get; set; }
		public List<Demand> Demands { get; set; }
		public ExpectedPurchase[] ExpectedPurchases { get; set; }
		public SupplyDetail[] SupplyDetails { get; set; }
		public bool IsIntegerQuantity { get; set; }
		public bool IsTraceableOrders { get; set; }
		public MakeOrBuyType MakeOrBuy { get; set; }
		public PlanningType PlanningType { get; set; }
		public double MaxStockQty { get; set; }
		public double MinLotSize { get; set; }
		public double OrderQty { get; set; }
		public double SafetyStockQty { get; set; }
		public double ProductScrapRate { get; set; }
		public SupplierPreferenceType PurchasingPreference { get; set; }
	}
}
