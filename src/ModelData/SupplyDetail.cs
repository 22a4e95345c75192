/*
 * Describes one way to buy a material: supplier, load period, time scale, pack and order limits,
 * cost, quota, priority and production time; Priority reads None when unset.
 */
namespace MideVio.Neo.ModelData
{
	public class SupplyDetail
	{
		public string SupplierId { get; set; }
		public LoadPeriod LoadPeriod { get; set; }
		public int TimeScale { get; set; }
		public double PackQty { get; set; }
		public double MinOrderQty { get; set; }
		public double MaxOrderQty { get; set; }
		public double PurchasingCost { get; set; }
		public double Quota { get; set; }
		public PriorityType Priority { get; set; }
		public int ProductionTime { get; set; }
	}
}
