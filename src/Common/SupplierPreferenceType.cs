namespace MideVio.Neo.Optimization.Common
{
	/// <summary>
	/// Supplier selection during optimization.
	/// </summary>
	public enum SupplierPreferenceType
	{
		/// <summary>
		/// Supplier will not be used during optimization.
		/// </summary>
		None,  // Supplier will not be used.

		/// <summary>
		/// Linear balanced supply is used.
		/// </summary>
		Quota,  // linear balance

		/// <summary>
		/// Priorities are taken into account.
		/// </summary>
		Priority, // Balance with priorities

		/// <summary>
		/// Purchasing costs are used to balance supply.
		/// </summary>
		PurchasingCost  // priorities are internally calculated
	}
}
