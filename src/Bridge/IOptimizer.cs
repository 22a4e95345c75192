/*
 * Contract for an optimizer that is loaded with master data as Hashtables (links as a LocationLink
 * array), solved against a Model, then queried for schedules, material requirements, stock
 * forecasts, performance, shipments and alerts. Solve and CheckStatus both report an
 * OptimizationResultType, and Close ends the session.
 */
using MideVio.Neo.ModelData;
using System.Collections;

namespace MideVio.Neo.Optimization.Bridge
{
	public interface IOptimizer
	{
		
		void AddWorkstations(Hashtable workstations);
		void AddResources(Hashtable resources);
		void AddRoutes(Hashtable routes);
		void AddOperations(Hashtable operations);
		void AddMaterials(Hashtable materials);
		void AddCustomer(Hashtable customers);
		void AddSuppliers(Hashtable suppliers);
		void AddInterLocationalLink(LocationLink[] links);
		void AddPlannedProductionOrders(Hashtable order);
		void AddShifts(Hashtable shifts);
		void AddOffTimeCalendars(Hashtable calendars);
	
		void Close();
		OptimizationResultType Solve(Model model);
		OptimizationResultType CheckStatus();
		Schedule[] GetSchedule();
		MaterialRequirement[] GetMaterialRequirement();
		StockForecast[] GetStockForecast();
		PlanPerformance[] GetSchedulePerformance();
		DemandShipment[] GetShipments();
		PlanAlert[] GetPlanAlerts();
		DataIntegrityAlert[] GetDataIntegrityAlerts();
	}
}
