/*
 * Checks pegging in a customer-based schedule, where planned quantities are tied to the customer
 * orders they serve. TwoCustomers replaces the default FG demand with two orders that differ in
 * priority and date. Solve here asserts an Optimal or SubOptimal result and returns the optimizer
 * still open, so each test reads the outputs it needs and then calls Close. Schedule tests first
 * check that each schedule's sections add up to its quantity, then follow the order ids through
 * sections, shipments, route steps and requirements.
 */
using System;
using System.Linq;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	public class PeggingTests : LicensedTest
	{
		/// <summary>
		/// The last second of the second plan day, 2 × Plant.Day − 1 seconds after Start; EndOfDay2
		/// falls one day later.
		/// </summary>
		private static readonly DateTime EndOfDay1 = Plant.Start.AddSeconds(2 * Plant.Day - 1);
		private static readonly DateTime EndOfDay2 = Plant.Start.AddSeconds(3 * Plant.Day - 1);

		/// <summary>C1 (high priority) orders 3 FG for the end of day 1, C2 (low) 4 FG for the end of day 2.</summary>
		private static Plant TwoCustomers()
		{
			Plant plant = new Plant();
			plant.Model.IsCustomerBasedSchedule = true;
			plant.Model.CompanyCode = "COMP";
			((Customer)plant.Customers["C1"]).Priority = PriorityType.High;
			plant.Customers["C2"] = new Customer { CustomerId = "C2", Priority = PriorityType.Low };
			((ModelData.Material)plant.Materials["FG"]).Demands.Clear();
			plant.AddDemand("FG", "C1", "O1", 3, EndOfDay1);
			plant.AddDemand("FG", "C2", "O2", 4, EndOfDay2);
			return plant;
		}

		private static IOptimizer Solve(Plant plant)
		{
			IOptimizer optimizer = plant.Create();
			OptimizationResultType result = optimizer.Solve(plant.Model);
			Assert.True(result == OptimizationResultType.Optimal || result == OptimizationResultType.SubOptimal, result.ToString());
			return optimizer;
		}

		private static void AssertSectionsAddUp(Schedule[] schedule)
		{
			// The sections of each schedule must sum to its quantity, to six decimals.
			foreach (Schedule s in schedule)
				Assert.Equal(s.Quantity, s.Sections.Sum(x => x.Quantity), 6);
		}

		[Fact]
		public void ScheduleShipmentsAndPlannedOrderArePeggedToCustomerOrders()
		{
			Plant plant = TwoCustomers();
			plant.Model.FixProductionOrder = true;
			plant.Op("OP1").InProcessProduct = "FG";
			// A fixed order of 2 FG for C1 and O1, run from 09:00 to 11:00 on the first day.
			plant.PlannedOrders["PPO1"] = new PlannedProductionOrder
			{
				ProdOrderID = "PPO1", WorkOrderId = "WO1", OperationId = "OP1", MachineId = "M1", CustomerId = "C1", CustomerOrderId = "O1",
				OperationStartTime = 9 * 3600, OperationEndTime = 11 * 3600, Quantity = 2,
			};
			IOptimizer optimizer = Solve(plant);
			Schedule[] schedule = optimizer.GetSchedule();
			DemandShipment[] shipments = optimizer.GetShipments();
			optimizer.Close();

			AssertSectionsAddUp(schedule);
			ScheduleSection[] sections = schedule.SelectMany(s => s.Sections).ToArray();
			// O1's 3 include the planned 2, so 1 more comes from other schedules; O2 gets all 4.
			Assert.Equal(3, sections.Where(x => x.CustomerOrderId == "O1").Sum(x => x.Quantity), 6);
			Assert.Equal(4, sections.Where(x => x.CustomerOrderId == "O2").Sum(x => x.Quantity), 6);
			Schedule planned = Assert.Single(schedule, s => s.WorkOrderId == "WO1");
			Assert.Equal(2, planned.Quantity, 6);
			Assert.Equal(Plant.Start.AddHours(9), planned.OperationStartTime);
			// The fixed order keeps its own customer order as its only section.
			Assert.Equal("O1", Assert.Single(planned.Sections).CustomerOrderId);
			Assert.Equal(2, shipments.Length);
			Assert.Equal(EndOfDay1, shipments.Single(x => x.CustomerOrderId == "O1" && x.CustomerId == "C1" && x.Quantity == 3).ShipmentDate);
			Assert.Equal(EndOfDay2, shipments.Single(x => x.CustomerOrderId == "O2" && x.CustomerId == "C2" && x.Quantity == 4).ShipmentDate);
		}

		[Fact]
		public void RouteThroughASemiFinishedGoodIsPeggedAlongTheRoute()
		{
			Plant plant = TwoCustomers();
			plant.AddOperation("OP0", "FG", "G1", 3600, "RM");
			// OP1 loses its inputs and the route makes OP0 its predecessor; each step must then
			// make 3 + 4 = 7.
			plant.Op("OP1").OperationInputMaterials = null;
			plant.Routes["R1"] = new Route
			{
				RouteId = "R1", ValidityStartTime = -Plant.Day, ValidityEndTime = 100 * Plant.Day,
				RouteDetails = new RouteDetail[] { new RouteDetail { OperationIdBefore = "OP0", OperationIdAfter = "OP1" } },
			};
			IOptimizer optimizer = Solve(plant);
			Schedule[] schedule = optimizer.GetSchedule();
			optimizer.Close();

			AssertSectionsAddUp(schedule);
			Assert.Equal(7, schedule.Where(s => s.OperationId == "OP0").Sum(s => s.Quantity), 6);
			Assert.Equal(7, schedule.Where(s => s.OperationId == "OP1").Sum(s => s.Quantity), 6);
			foreach (string order in new[] { "O1", "O2" })
			{
				// Both steps of the route carry the order, under one route instance each.
				ScheduleSection[] first = schedule.Where(s => s.OperationId == "OP0").SelectMany(s => s.Sections).Where(x => x.CustomerOrderId == order).ToArray();
				ScheduleSection[] second = schedule.Where(s => s.OperationId == "OP1").SelectMany(s => s.Sections).Where(x => x.CustomerOrderId == order).ToArray();
				Assert.Equal(first.Sum(x => x.Quantity), second.Sum(x => x.Quantity), 6);
				// Equal quantities and the same set of WorkOrderRoute values for each order tie
				// every OP0 piece to its OP1 piece.
				Assert.Equal(first.Select(x => x.WorkOrderRoute).OrderBy(x => x), second.Select(x => x.WorkOrderRoute).OrderBy(x => x));
			}
		}

		[Fact]
		public void SafetyStockIsPeggedToTheMakeToStockOrder()
		{
			Plant plant = TwoCustomers();
			ModelData.Material fg = (ModelData.Material)plant.Materials["FG"];
			// Safety stock of 2, and O2, the second demand, moved to EndOfDay1, the same date as
			// O1.
			fg.SafetyStockQty = 2;
			fg.Demands[1].ShipDate = EndOfDay1;
			IOptimizer optimizer = Solve(plant);
			Schedule[] schedule = optimizer.GetSchedule();
			MaterialRequirement[] requirements = optimizer.GetMaterialRequirement();
			optimizer.Close();

			AssertSectionsAddUp(schedule);
			// The 2 units of safety stock are pegged to the order id STOCK in both the schedule
			// and the requirements.
			Assert.Equal(2, schedule.SelectMany(s => s.Sections).Where(x => x.CustomerOrderId == "STOCK").Sum(x => x.Quantity), 6);
			Assert.Equal(2, requirements.Where(r => r.CustomerOrderID == "STOCK").Sum(r => r.Quantity), 6);
		}

		[Fact]
		public void ExpectedPurchaseServesItsCustomerOrder()
		{
			Plant plant = TwoCustomers();
			((ModelData.Material)plant.Materials["RM"]).ExpectedPurchases = new ExpectedPurchase[]
			{
				new ExpectedPurchase { CustomerId = "C1", CustomerOrderId = "O1", SupplierId = "SUP", PurchaseOrderId = "PO1", ExpectedDate = Plant.Start.AddDays(1), ExpectedQuantity = 3 },
			};
			IOptimizer optimizer = Solve(plant);
			MaterialRequirement[] requirements = optimizer.GetMaterialRequirement();
			optimizer.Close();

			MaterialRequirement purchase = Assert.Single(requirements, r => r.PurchaseOrderId == "PO1");
			Assert.Equal("C1", purchase.CustomerId);
			Assert.Equal("O1", purchase.CustomerOrderID);
			Assert.Equal(3, purchase.Quantity, 6);
			// O1 needs nothing more; O2's four are bought.
			Assert.Equal(4, requirements.Where(r => r.PurchaseOrderId == null).Sum(r => r.Quantity), 6);
			Assert.All(requirements.Where(r => r.PurchaseOrderId == null), r => Assert.Equal("O2", r.CustomerOrderID));
		}
	}
}
