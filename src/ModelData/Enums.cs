/*
 * Declares the enumerations used by the model classes. No member has an explicit value, so each is
 * numbered from 0 in the order written, and an unset property of one of these types takes its
 * first member.
 */
namespace MideVio.Neo.ModelData
{
	/// <summary>
	/// Outcome of a Solve: 0 NonConvergent, 1 Infeasible, 2 SubOptimal, 3 Optimal.
	/// </summary>
	public enum OptimizationResultType { NonConvergent, Infeasible, SubOptimal, Optimal }

	public enum OptimizationCompletionType { ConvergentSolutionOnly }

	/// <summary>
	/// Medium, set on the example's customer, has the value 3.
	/// </summary>
	public enum PriorityType { None, Lowest, Low, Medium, High, Critical }

	public enum SupplierPreferenceType { Priority, PurchaseCost, Quota }

	public enum PeriodType { Daily, NonPeriodic }

	public enum LocationLinkType { SupplierToMain, Material }

	public enum MakeOrBuyType { Make, Buy, Subcontract, CBM }

	public enum PlanningType { ReoptimizeAll }

	public enum DataIntegrityAlertSourceType { Material, OffTimeCalendar, Operation, Production, ProductionOrder, Route, Workstation }

	public enum AlertSeverityType { Medium, High }

	public enum AlertSourceType { Supplier, Customer, InventoryLevel }

	public enum ViolatedConstraintType { MinOrderViolation, FixedParameterViolation, DemandableQuantityNotConsumed, SafetyStockViolation, InventoryHigherThanMaxStockLevel, NegativeInventory }
}
