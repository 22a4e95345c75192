using System;

namespace MideVio.Neo.Optimization.Common
{
	/// <summary>
	/// Type of the origin of a PlannedProductionOrder instance.
	/// </summary>
	public enum OrderInformationSource
	{
		/// <summary>
		/// Generated from demand to be delivered.
		/// </summary>
		Demand,

		/// <summary>
		/// Fixed from MRP information.
		/// </summary>
		FixedOrder,

		/// <summary>
		/// Expected purchase.
		/// </summary>
		ExpectedPurchase,

		/// <summary>
		/// Created from safety stock requirements.
		/// </summary>
		SafetyStock
	}
}
