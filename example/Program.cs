/*
 * Builds a one-workstation, three-day planning input in memory, passes each collection to the
 * optimizer from OptimizerFactory, solves and prints the schedule. All Add calls come before
 * Solve, and GetSchedule is read only after Solve returns. The only state owned here is a fresh
 * temporary directory, created first and removed in the finally block whether or not Solve throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Exceptions;
using MideVio.Neo.SharedLibrary.Configuration;

namespace MideVio.Neo.Optimization.Example
{
	/// <summary>
	/// A caller's use of the library: a small plant (one workstation with a day shift, a finished
	/// good made from one purchased raw material, one customer demand) is handed in, solved and its
	/// schedule printed. Without a CPLEX licence the solve ends at the licence exception.
	/// </summary>
	public class Program
	{
		public static void Main()
		{
			DateTime start = DateTime.Today;
			// The GUID in "N" format is 32 hex digits without hyphens, so each run gets a
			// directory of its own.
			string temp = Path.Combine(Path.GetTempPath(), "neo-example-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(temp);
			// DetailedScheduleDuration is 3 * 86400 = 259200 seconds, the three days filled into
			// the calendar below.
			Model model = new Model
			{
				PlanStartDate = start, DetailedScheduleDuration = 3 * 86400, MaxRunTime = 30, IdleSetupGroupId = "IDLE",
				CplexParameters = new CplexParameters { TempFilePath = temp, MaxMemoryLimit = 512, NumberOfCPUs = 1, IntegralityTolerance = 1e-5 },
			};

			Hashtable shifts = new Hashtable();
			shifts["DAY"] = new Shift { ShiftId = "DAY", StartTime = "08:00", EndTime = "16:00" };
			Hashtable calendar = new Hashtable();
			// Keys are the day offsets 0, 1 and 2 as boxed ints; each day holds one DAY shift,
			// whose id matches the key used in shifts.
			for (int day = 0; day < 3; day++)
				calendar[day] = new WorkstationShift[] { new WorkstationShift { ShiftId = "DAY", EfficiencyRate = 1 } };
			Hashtable workstations = new Hashtable();
			// The machine's current setup group STD is the group the operation uses and the only
			// pair in the setup matrix.
			workstations["PRESS"] = new Workstation
			{
				WorkstationId = "PRESS", IsLimitedCapacity = true, IsIncludedInSchedule = true, TimeScale = 3600, ShiftCalendar = calendar,
				Machines = new Machine[] { new Machine { MachineId = "PRESS-1", CurrentSetupGroupId = "STD", Capacities = new Capacity[] { new Capacity { SwitchTime = 0, CapacityCount = 1 } } } },
				SetupGroupMatrixEntries = new SetupGroupMatrixEntry[] { new SetupGroupMatrixEntry { SetupGroupIdBefore = "STD", SetupGroupIdAfter = "STD" } },
			};

			Hashtable materials = new Hashtable();
			materials["SHEET"] = new Material
			{
				MaterialId = "SHEET", MakeOrBuy = MakeOrBuyType.Buy, Demands = new List<Demand>(),
				SupplyDetails = new SupplyDetail[] { new SupplyDetail { SupplierId = "STEELCO", LoadPeriod = new LoadPeriod { Type = PeriodType.Daily }, PackQty = 1, MaxOrderQty = -1, Quota = -1, PurchasingCost = 1 } },
			};
			// Six BRACKET are due at start plus three days minus one second, the last second of
			// the horizon; the CustomerId matches the ACME key added later.
			materials["BRACKET"] = new Material
			{
				MaterialId = "BRACKET", MakeOrBuy = MakeOrBuyType.Make,
				Demands = new List<Demand> { new Demand { MaterialId = "BRACKET", CustomerId = "ACME", OrderId = "SO-1", Quantity = 6, ShipDate = start.AddDays(3).AddSeconds(-1) } },
			};
			// Versions of one operation sit in a SortedList keyed by their start; here the key
			// -86400 equals the version's own ValidityStartTime.
			SortedList versions = new SortedList();
			versions.Add(-86400, new Operation
			{
				OperationId = "PRESS-BRACKET", ProductId = "BRACKET", WorkstationId = "PRESS", SetupGroupId = "STD",
				ValidityStartTime = -86400, ValidityEndTime = 100 * 86400, Duration = 3600, BaseQty = 1,
				OperationInputMaterials = new OperationInputMaterial[] { new OperationInputMaterial { MaterialId = "SHEET", Quantity = 1, ValidityStartTime = -86400, ValidityEndTime = 100 * 86400 } },
			});
			Hashtable operations = new Hashtable();
			operations["PRESS-BRACKET"] = versions;
			Hashtable customers = new Hashtable();
			customers["ACME"] = new Customer { CustomerId = "ACME", Priority = PriorityType.Medium };
			Hashtable suppliers = new Hashtable();
			suppliers["STEELCO"] = new Supplier { SupplierId = "STEELCO" };

			// Empty Hashtables are passed for routes, resources, off-time calendars and planned
			// orders instead of skipping those calls.
			IOptimizer optimizer = OptimizerFactory.GetOptimizerInstance();
			optimizer.AddWorkstations(workstations);
			optimizer.AddShifts(shifts);
			optimizer.AddMaterials(materials);
			optimizer.AddOperations(operations);
			optimizer.AddRoutes(new Hashtable());
			optimizer.AddCustomer(customers);
			optimizer.AddSuppliers(suppliers);
			optimizer.AddResources(new Hashtable());
			optimizer.AddOffTimeCalendars(new Hashtable());
			optimizer.AddPlannedProductionOrders(new Hashtable());
			try
			{
				OptimizationResultType result = optimizer.Solve(model);
				Console.WriteLine("Solve: " + result);
				foreach (Schedule s in optimizer.GetSchedule())
					Console.WriteLine("{0} {1} {2:g}-{3:g} quantity {4}", s.MachineId, s.OperationId, s.OperationStartTime, s.OperationEndTime, s.Quantity);
				optimizer.Close();
			}
			catch (OptimizationException e)
			{
				// The CPLEX licence is checked before any model is built; without one, this is where
				// the run ends.
				Console.WriteLine("Solve stopped, the CPLEX licence was refused: " + e.Type + ": " + e.Message);
			}
			finally
			{
				// Runs after success, after a caught refusal and when any other exception passes
				// through, deleting the directory with everything written into it.
				Directory.Delete(temp, true);
			}
		}
	}
}
