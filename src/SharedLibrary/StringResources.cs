/*
 * Builds coded AppMessage objects for the optimizer's log and alert texts. Fixed texts are static
 * properties with codes 1001 to 1023; texts that name an item are static methods with codes 2001
 * to 2045, each code used once. Both go through the private Message helper, which fills the
 * placeholders and pairs the text with its code, and nothing is cached, so every read or call
 * returns a new AppMessage.
 */
namespace MideVio.Neo.SharedLibrary
{
	/// <summary>
	/// The optimizer's log and alert messages, each with its own code.
	/// </summary>
	public class StringResources
	{
		/// <summary>
		/// The string[] args binds to string.Format's params object[] as the whole argument list,
		/// through array covariance, so {0} takes args[0], {1} args[1] and so on. A text with a
		/// placeholder past the last argument, including any placeholder when no args are given,
		/// makes Format throw FormatException. A null argument is written as an empty string, and a
		/// literal brace in a text would have to be doubled.
		/// </summary>
		private static AppMessage Message(int code, string text, params string[] args)
		{
			return new AppMessage(code, string.Format(text, args));
		}

		/// <summary>
		/// Each property runs Message on every read with no arguments, so its text must hold no
		/// placeholder; two reads give two distinct objects with equal code and text.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_WorkorderCheckBegins { get { return Message(1001, "Planned work order check begins."); } }
		public static AppMessage Optimizer_DataValidator_NoNeedForProduction { get { return Message(1002, "No production is needed for the given demands."); } }
		public static AppMessage Optimizer_DataValidator_RouteCheckBegins { get { return Message(1003, "Route check begins."); } }
		public static AppMessage Optimizer_DataValidator_WorkstationCheckBegins { get { return Message(1004, "Workstation check begins."); } }
		public static AppMessage Optimizer_DataValidator_MaterialCheckBegins { get { return Message(1005, "Material check begins."); } }
		public static AppMessage Optimizer_DataValidator_OperationCheckBegins { get { return Message(1006, "Operation check begins."); } }
		public static AppMessage Optimizer_DataValidator_ProducabilityCheckBegins { get { return Message(1007, "Producibility check begins."); } }
		public static AppMessage Optimizer_DataValidator_DataConverterStarts { get { return Message(1008, "Data conversion starts."); } }
		public static AppMessage Optimizer_DataValidator_WarningFound { get { return Message(1009, "Data validation found warnings."); } }
		public static AppMessage Optimizer_DataValidator_ErrorFound { get { return Message(1010, "Data validation found errors."); } }
		/// <summary>
		/// Codes 1011, 1013 and 1014 report a whole category as empty; the methods below name a
		/// single item instead.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NoOperationDefinition { get { return Message(1011, "No operation is defined."); } }
		public static AppMessage Optimizer_DataValidator_CyclicOperationSequence { get { return Message(1012, "The operation sequence of the routes is cyclic."); } }
		public static AppMessage Optimizer_DataValidator_NoWorkstationDefinition { get { return Message(1013, "No workstation is defined."); } }
		public static AppMessage Optimizer_DataValidator_NoMaterialDefinition { get { return Message(1014, "No material is defined."); } }
		/// <summary>
		/// Codes 1015 to 1023 share the Optimizer_Modeler_ prefix, while 1001 to 1014 and every
		/// 2000-series method use Optimizer_DataValidator_.
		/// </summary>
		public static AppMessage Optimizer_Modeler_DataValidationStarting { get { return Message(1015, "Data validation starts."); } }
		public static AppMessage Optimizer_Modeler_ModelingStarts { get { return Message(1016, "Modeling starts."); } }
		public static AppMessage Optimizer_Modeler_WorkbenchModelingStarts { get { return Message(1017, "Workbench modeling starts."); } }
		public static AppMessage Optimizer_Modeler_MaterialModelingStarts { get { return Message(1018, "Material modeling starts."); } }
		public static AppMessage Optimizer_Modeler_ResourceModelingStarts { get { return Message(1019, "Resource modeling starts."); } }
		public static AppMessage Optimizer_Modeler_OptimizationStarts { get { return Message(1020, "Optimization starts."); } }
		public static AppMessage Optimizer_Modeler_OptimizationEnds { get { return Message(1021, "Optimization ends."); } }
		public static AppMessage Optimizer_Modeler_PeggingStarts { get { return Message(1022, "Pegging starts."); } }
		public static AppMessage Optimizer_Modeler_SolutionCompleted { get { return Message(1023, "Solution completed."); } }

		/// <summary>
		/// Arguments fill {0} to {2} in parameter order: ("PRESS", "STD", "IDLE") gives
		/// "Workstation PRESS has more than one setup transition from group STD to group IDLE."
		/// with code 2001.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_DoubleSetupTransitionEntry(string workstationId, string setupGroupIdBefore, string setupGroupIdAfter)
		{
			return Message(2001, "Workstation {0} has more than one setup transition from group {1} to group {2}.", workstationId, setupGroupIdBefore, setupGroupIdAfter);
		}

		/// <summary>
		/// Only the workstation id is shown; which rows or columns are at fault is not part of the
		/// text.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_InproperSetupMatrixFormat(string workstationId)
		{
			return Message(2002, "The setup matrix of workstation {0} is not a square matrix.", workstationId);
		}

		/// <summary>
		/// Both intervals arrive as strings already formatted by the caller: ("OP", "0", "10", "5",
		/// "20") gives "Operation OP has intersecting definitions: 0 - 10 and 5 - 20."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_IntersectingOpDefinitions(string operationId, string firstStart, string firstEnd, string secondStart, string secondEnd)
		{
			return Message(2003, "Operation {0} has intersecting definitions: {1} - {2} and {3} - {4}.", operationId, firstStart, firstEnd, secondStart, secondEnd);
		}

		/// <summary>
		/// The first argument is printed last: ("PRESS", "DAY", "NIGHT") gives "Shifts DAY and
		/// NIGHT of workstation PRESS intersect."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_IntersectingShifts(string workstationId, string shiftId, string otherShiftId)
		{
			return Message(2004, "Shifts {1} and {2} of workstation {0} intersect.", workstationId, shiftId, otherShiftId);
		}

		/// <summary>
		/// Machine {1} is printed before workstation {0}: ("PRESS", "PRESS-1") gives "Machine
		/// PRESS-1 of workstation PRESS has invalid capacity information." Codes 2027 and 2028 use
		/// the same order.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_InvalidMachineCapacityInfo(string workstationId, string machineId)
		{
			return Message(2005, "Machine {1} of workstation {0} has invalid capacity information.", workstationId, machineId);
		}

		/// <summary>
		/// Names only the route, not which pair of operations is at fault.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_InvalidRouteSequence(string routeId)
		{
			return Message(2006, "Route {0} has an invalid operation sequence.", routeId);
		}

		public static AppMessage Optimizer_DataValidator_InvalidTimeScale(string workstationId)
		{
			return Message(2007, "Workstation {0} has an invalid time scale.", workstationId);
		}

		/// <summary>
		/// Only the material id is shown; the two stock values are not part of the text.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MaxSotckLowerThanMin(string materialId)
		{
			return Message(2008, "The maximum stock of material {0} is lower than its minimum stock.", materialId);
		}

		/// <summary>
		/// Takes the material first and the customer second; code 2010 below keeps that order with
		/// a work order id in place of the material.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MissingCustomerDefinition(string materialId, string customerId)
		{
			return Message(2009, "A demand of material {0} names customer {1}, which is not defined.", materialId, customerId);
		}

		public static AppMessage Optimizer_DataValidator_MissingCustomerDefinitionFromWorkorder(string workOrderId, string customerId)
		{
			return Message(2010, "Work order {0} names customer {1}, which is not defined.", workOrderId, customerId);
		}

		public static AppMessage Optimizer_DataValidator_MissingInputMaterialDefinition(string operationId, string materialId)
		{
			return Message(2011, "Operation {0} uses input material {1}, which is not defined.", operationId, materialId);
		}

		/// <summary>
		/// Machine {2} is printed before workstation {1}: ("WO-1", "PRESS", "PRESS-2") gives "Work
		/// order WO-1 names machine PRESS-2, which is not on workstation PRESS."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MissingMachineOnWorkstation(string workOrderId, string workstationId, string machineId)
		{
			return Message(2012, "Work order {0} names machine {2}, which is not on workstation {1}.", workOrderId, workstationId, machineId);
		}

		public static AppMessage Optimizer_DataValidator_MissingMaterialDefinitionFromOperation(string operationId, string materialId)
		{
			return Message(2013, "Operation {0} produces material {1}, which is not defined.", operationId, materialId);
		}

		public static AppMessage Optimizer_DataValidator_MissingOffTimeCalendar(string supplierId, string calendarId)
		{
			return Message(2014, "Supplier {0} names off-time calendar {1}, which is not defined.", supplierId, calendarId);
		}

		public static AppMessage Optimizer_DataValidator_MissingOperationDefinitionFromRoutes(string routeId, string operationId)
		{
			return Message(2015, "Route {0} names operation {1}, which is not defined.", routeId, operationId);
		}

		public static AppMessage Optimizer_DataValidator_MissingOperationDefinitionFromWorkorders(string workOrderId, string operationId)
		{
			return Message(2016, "Work order {0} names operation {1}, which is not defined.", workOrderId, operationId);
		}

		public static AppMessage Optimizer_DataValidator_MissingResourceDefinition(string operationId, string resourceId)
		{
			return Message(2017, "Operation {0} uses resource {1}, which is not defined.", operationId, resourceId);
		}

		/// <summary>
		/// Printed order is {1}, {0}, {2}: machine, then workstation, then resource.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MissingResourceDefinitionByMachineCurrent(string workstationId, string machineId, string resourceId)
		{
			return Message(2018, "Machine {1} of workstation {0} currently uses resource {2}, which is not defined.", workstationId, machineId, resourceId);
		}

		/// <summary>
		/// Printed order {1}, {0}, {2}: ("PRESS", "PRESS-1", "STD") gives "Machine PRESS-1 of
		/// workstation PRESS is in setup group STD, which is not in the setup matrix."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MissingSetupGroupDefinitionByMachineCurrent(string workstationId, string machineId, string setupGroupId)
		{
			return Message(2019, "Machine {1} of workstation {0} is in setup group {2}, which is not in the setup matrix.", workstationId, machineId, setupGroupId);
		}

		/// <summary>
		/// Printed order {0}, {2}, {1}: ("PRESS-BRACKET", "PRESS", "STD") gives "Operation
		/// PRESS-BRACKET names setup group STD, which is not in the setup matrix of workstation
		/// PRESS."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MissingSetupGroupDefinitionByOperation(string operationId, string workstationId, string setupGroupId)
		{
			return Message(2020, "Operation {0} names setup group {2}, which is not in the setup matrix of workstation {1}.", operationId, workstationId, setupGroupId);
		}

		/// <summary>
		/// Counterpart of code 2001, with the same arguments and order, reporting a missing pair
		/// where 2001 reports a repeated one.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_MissingSetupTransitionEntry(string workstationId, string setupGroupIdBefore, string setupGroupIdAfter)
		{
			return Message(2021, "Workstation {0} has no setup transition from group {1} to group {2}.", workstationId, setupGroupIdBefore, setupGroupIdAfter);
		}

		public static AppMessage Optimizer_DataValidator_MissingShiftDefinition(string workstationId, string shiftId)
		{
			return Message(2022, "Workstation {0} names shift {1}, which is not defined.", workstationId, shiftId);
		}

		public static AppMessage Optimizer_DataValidator_MissingSupplierDefinition(string materialId, string supplierId)
		{
			return Message(2023, "Material {0} names supplier {1}, which is not defined.", materialId, supplierId);
		}

		public static AppMessage Optimizer_DataValidator_MissingWorkstationDefinitionFromOperation(string operationId, string workstationId)
		{
			return Message(2024, "Operation {0} names workstation {1}, which is not defined.", operationId, workstationId);
		}

		public static AppMessage Optimizer_DataValidator_NegativeCurrentStock(string materialId)
		{
			return Message(2025, "Material {0} has a negative current stock.", materialId);
		}

		/// <summary>
		/// Both ids print in parameter order; the duration itself is not part of the text.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NegativeOperationTime(string operationId, string workstationId)
		{
			return Message(2026, "Operation {0} on workstation {1} has a negative duration.", operationId, workstationId);
		}

		/// <summary>
		/// Takes the same arguments in the same order as code 2005; only the code and the wording
		/// differ.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NoCapacityInfo(string workstationId, string machineId)
		{
			return Message(2027, "Machine {1} of workstation {0} has no capacity information.", workstationId, machineId);
		}

		public static AppMessage Optimizer_DataValidator_NoCurrentSetupGroupForMachine(string workstationId, string machineId)
		{
			return Message(2028, "Machine {1} of workstation {0} has no current setup group.", workstationId, machineId);
		}

		/// <summary>
		/// Printed order {1}, {0}: ("SHEET", "STEELCO") gives "Supplier STEELCO of material SHEET
		/// has no load period."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NoLoadPeriodForSupplier(string materialId, string supplierId)
		{
			return Message(2029, "Supplier {1} of material {0} has no load period.", materialId, supplierId);
		}

		/// <summary>
		/// Takes the work order first and the operation second, but prints the operation first.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NoOperationDefinitionBetweenIntervals(string workOrderId, string operationId)
		{
			return Message(2030, "Operation {1} of work order {0} is not valid during the work order.", workOrderId, operationId);
		}

		/// <summary>
		/// Like codes 2035, 2037 and 2038, takes the material in question first and the demanded
		/// material second: ("SHEET", "BRACKET") gives "No operation produces material SHEET,
		/// needed for material BRACKET."
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NoOperationToProduceMaterial(string materialId, string demandedMaterialId)
		{
			return Message(2031, "No operation produces material {0}, needed for material {1}.", materialId, demandedMaterialId);
		}

		public static AppMessage Optimizer_DataValidator_NoRouteDetails(string routeId)
		{
			return Message(2032, "Route {0} has no details.", routeId);
		}

		public static AppMessage Optimizer_DataValidator_NoSetupMatrix(string workstationId)
		{
			return Message(2033, "Workstation {0} has no setup matrix.", workstationId);
		}

		public static AppMessage Optimizer_DataValidator_NoShiftDefinedForWorkstation(string workstationId)
		{
			return Message(2034, "Workstation {0} has no shift.", workstationId);
		}

		public static AppMessage Optimizer_DataValidator_NoShiftsOnWorkstationForProduction(string materialId, string demandedMaterialId)
		{
			return Message(2035, "No workstation that can produce material {0}, needed for material {1}, has a shift.", materialId, demandedMaterialId);
		}

		public static AppMessage Optimizer_DataValidator_NoTransitionFromSetupGroup(string workstationId, string setupGroupId)
		{
			return Message(2036, "Workstation {0} has no transition from setup group {1}.", workstationId, setupGroupId);
		}

		public static AppMessage Optimizer_DataValidator_NoValidOperationsOnValidRoutes(string materialId, string demandedMaterialId)
		{
			return Message(2037, "The valid routes for material {0}, needed for material {1}, have no valid operations.", materialId, demandedMaterialId);
		}

		public static AppMessage Optimizer_DataValidator_NoValidRouteOrOperation(string materialId, string demandedMaterialId)
		{
			return Message(2038, "Material {0}, needed for material {1}, has no valid route or operation.", materialId, demandedMaterialId);
		}

		public static AppMessage Optimizer_DataValidator_NoWorkbenchForWorkstation(string workstationId)
		{
			return Message(2039, "Workstation {0} has no machine.", workstationId);
		}

		/// <summary>
		/// Five arguments print in parameter order, the most of any message here; with ("PRESS",
		/// "PRESS-BRACKET", "R1", "BRACKET", "BRACKET") the text names BRACKET twice, as the
		/// material and as the demanded one.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_NonOperatingWorkstation(string workstationId, string operationId, string routeId, string materialId, string demandedMaterialId)
		{
			return Message(2040, "Workstation {0} of operation {1} on route {2} for material {3}, needed for material {4}, does not operate.", workstationId, operationId, routeId, materialId, demandedMaterialId);
		}

		/// <summary>
		/// Printed order {0}, {2}, {1}: the operation, then the material, then the workstation.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_OpDurationViolatesTimescale(string operationId, string workstationId, string materialId)
		{
			return Message(2041, "The duration of operation {0} for material {2} is shorter than the time scale of workstation {1}.", operationId, workstationId, materialId);
		}

		/// <summary>
		/// Both work orders and the machine print in parameter order.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_PlannedWorkorderConflict(string workOrderId, string otherWorkOrderId, string machineId)
		{
			return Message(2042, "Planned work orders {0} and {1} overlap on machine {2}.", workOrderId, otherWorkOrderId, machineId);
		}

		/// <summary>
		/// Codes 2043, 2044 and 2045 each take only a material id, which fills {0}.
		/// </summary>
		public static AppMessage Optimizer_DataValidator_PurchasableMaterialWithMake(string materialId)
		{
			return Message(2043, "Material {0} has suppliers but is made.", materialId);
		}

		public static AppMessage Optimizer_DataValidator_SupplierNotAssigned(string materialId)
		{
			return Message(2044, "Material {0} is bought but has no supplier.", materialId);
		}

		public static AppMessage Optimizer_DataValidator_ZeroOrderQtyForCBM(string materialId)
		{
			return Message(2045, "Material {0} is CBM but has no order quantity.", materialId);
		}
	}
}
