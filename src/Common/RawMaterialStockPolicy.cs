namespace MideVio.Neo.Optimization.Common
{
	public enum RawMaterialStockPolicy
	{
		/// <summary>
		/// Selects neither of the two ordering policies below.
		/// </summary>
		None,

		/// <summary>
		/// List ordering policy
		/// </summary>
		OrderQuantity,

		/// <summary>
		/// An order will be created if stock level falls below its maximum.
		/// </summary>
		MaxStockLevel,

		/// <summary>
		/// The name the result getters give to None: orders are placed whenever stock would fall
		/// short.
		/// </summary>
		ReorderPoint = None
	}
}
