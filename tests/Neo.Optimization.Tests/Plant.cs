/*
 * Builds a small scheduling plant for the optimizer tests, storing every entity in Hashtables
 * keyed by its id plus a list of location links. The constructor fills in one workstation, one
 * shift, two materials, one operation, one customer, one supplier and one demand, with times in
 * seconds from Start. Tests then change those tables, or Model, before calling Create. Create
 * passes every table to a new optimizer, so changes made after that call are not part of the
 * handed-in data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.SharedLibrary.Configuration;

namespace MideVio.Neo.Optimization.Tests
{
	/// <summary>
	/// A small plant built through the public ModelData types: workstation W1 with machine M1 and
	/// an 08:00-16:00 shift on every day, finished good FG made by operation OP1 (one FG per hour
	/// from one RM) in setup group G1, raw material RM bought from supplier SUP, and customer C1
	/// ordering 5 FG (order O1) at the end of the horizon. Tests vary it before Create.
	/// </summary>
	public class Plant
	{
		/// <summary>
		/// Every relative time in the model counts seconds from this instant, which
		/// Model.PlanStartDate is set to.
		/// </summary>
		public static readonly DateTime Start = new DateTime(2026, 1, 5);
		/// <summary>
		/// Seconds per day, the unit for horizon length, validity windows and supply time scales.
		/// </summary>
		public const int Day = 86400;

		public Model Model;
		public Hashtable Workstations = new Hashtable();
		public Hashtable Shifts = new Hashtable();
		public Hashtable Materials = new Hashtable();
		public Hashtable Operations = new Hashtable();
		public Hashtable Routes = new Hashtable();
		public Hashtable Customers = new Hashtable();
		public Hashtable Suppliers = new Hashtable();
		public Hashtable Calendars = new Hashtable();
		public Hashtable Resources = new Hashtable();
		public Hashtable PlannedOrders = new Hashtable();
		public List<LocationLink> Links = new List<LocationLink>();

		public Plant(int days = 3)
		{
			// A GUID-named folder gives each plant its own CPLEX TempFilePath, and it is created
			// so the path exists before the optimizer receives it.
			string temp = Path.Combine(Path.GetTempPath(), "neo-opt-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(temp);
			Model = new Model
			{
				PlanStartDate = Start,
				DetailedScheduleDuration = days * Day,
				MaxRunTime = 20,
				IdleSetupGroupId = "IDLE",
				OrderIdForMakeToStock = "STOCK",
				CplexParameters = new CplexParameters { TempFilePath = temp, MaxMemoryLimit = 512, NumberOfCPUs = 1, IntegralityTolerance = 1e-5 },
			};
			AddShift("S1", "08:00", "16:00");
			// Keys are day indexes 0 to days-1, each holding S1 at full efficiency; tests replace
			// one entry to make an off day or a zero-efficiency day.
			Hashtable calendar = new Hashtable();
			for (int d = 0; d < days; d++)
				calendar[d] = new WorkstationShift[] { new WorkstationShift { ShiftId = "S1", EfficiencyRate = 1 } };
			Workstations["W1"] = new Workstation
			{
				WorkstationId = "W1",
				IsLimitedCapacity = true,
				IsIncludedInSchedule = true,
				TimeScale = 3600,
				ShiftCalendar = calendar,
				Machines = new Machine[] { new Machine { MachineId = "M1", CurrentSetupGroupId = "G1", Capacities = new Capacity[] { new Capacity { SwitchTime = 0, CapacityCount = 1 } } } },
				SetupGroupMatrixEntries = new SetupGroupMatrixEntry[] { new SetupGroupMatrixEntry { SetupGroupIdBefore = "G1", SetupGroupIdAfter = "G1" } },
			};
			Customers["C1"] = new Customer { CustomerId = "C1", Priority = PriorityType.Medium };
			Suppliers["SUP"] = new Supplier { SupplierId = "SUP" };
			// AddMaterial returns the stored object, so its supply details can be set in the same
			// statement.
			AddMaterial("RM", MakeOrBuyType.Buy).SupplyDetails = new SupplyDetail[] { Supply("SUP") };
			AddMaterial("FG", MakeOrBuyType.Make);
			AddOperation("OP1", "FG", "G1", 3600, "RM");
			// The ship date is the horizon's last second: with 3 days, 259200 - 1 = 259199 seconds
			// after Start.
			AddDemand("FG", "C1", "O1", 5, Start.AddSeconds(days * Day - 1));
		}

		public Shift AddShift(string id, string start, string end)
		{
			Shift shift = new Shift { ShiftId = id, StartTime = start, EndTime = end };
			Shifts[id] = shift;
			return shift;
		}

		public ModelData.Material AddMaterial(string id, MakeOrBuyType makeOrBuy)
		{
			ModelData.Material material = new ModelData.Material { MaterialId = id, MakeOrBuy = makeOrBuy, Demands = new List<Demand>() };
			Materials[id] = material;
			return material;
		}

		public static SupplyDetail Supply(string supplierId)
		{
			return new SupplyDetail { SupplierId = supplierId, LoadPeriod = new LoadPeriod { Type = PeriodType.Daily }, TimeScale = Day, PackQty = 1, MaxOrderQty = -1, Quota = -1, PurchasingCost = 1 };
		}

		/// <summary>An operation making one unit of product per duration seconds from one unit of each input.</summary>
		public ModelData.Operation AddOperation(string id, string product, string setupGroup, double duration, params string[] inputs)
		{
			OperationInputMaterial[] inputMaterials = new OperationInputMaterial[inputs.Length];
			for (int i = 0; i < inputs.Length; i++)
				inputMaterials[i] = new OperationInputMaterial { MaterialId = inputs[i], Quantity = 1, ValidityStartTime = -Day, ValidityEndTime = 100 * Day };
			ModelData.Operation operation = new ModelData.Operation
			{
				OperationId = id, ProductId = product, WorkstationId = "W1", SetupGroupId = setupGroup,
				ValidityStartTime = -Day, ValidityEndTime = 100 * Day, Duration = duration, BaseQty = 1, OperationInputMaterials = inputMaterials,
			};
			// Versions are sorted by ValidityStartTime, and adding the same id again replaces the
			// whole list with this single version.
			SortedList versions = new SortedList();
			versions.Add(operation.ValidityStartTime, operation);
			Operations[id] = versions;
			return operation;
		}

		/// <summary>The first version of an operation handed in.</summary>
		public ModelData.Operation Op(string id)
		{
			// Index 0 is the version with the smallest ValidityStartTime, returned as the stored
			// object so tests can edit it before Create.
			return (ModelData.Operation)((SortedList)Operations[id]).GetByIndex(0);
		}

		public Demand AddDemand(string material, string customer, string order, double quantity, DateTime shipDate)
		{
			Demand demand = new Demand { MaterialId = material, CustomerId = customer, OrderId = order, Quantity = quantity, ShipDate = shipDate };
			((ModelData.Material)Materials[material]).Demands.Add(demand);
			return demand;
		}

		/// <summary>Hands every table to a new optimizer, as a caller does.</summary>
		public IOptimizer Create()
		{
			// Each call gets its own instance from the factory, so a plant can be solved more than
			// once.
			IOptimizer optimizer = OptimizerFactory.GetOptimizerInstance();
			optimizer.AddWorkstations(Workstations);
			optimizer.AddResources(Resources);
			optimizer.AddRoutes(Routes);
			optimizer.AddOperations(Operations);
			optimizer.AddMaterials(Materials);
			optimizer.AddCustomer(Customers);
			optimizer.AddSuppliers(Suppliers);
			optimizer.AddShifts(Shifts);
			optimizer.AddOffTimeCalendars(Calendars);
			optimizer.AddPlannedProductionOrders(PlannedOrders);
			optimizer.AddInterLocationalLink(Links.ToArray());
			return optimizer;
		}
	}
}
