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
		/// An order will be created if stock level falls below its reorder point.
		/// </summary>
		ReorderPoint
	}
}
