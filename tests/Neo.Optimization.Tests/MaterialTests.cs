/*
 * Checks the material side of a plan: purchase requirements, stock forecasts, shipments and plan
 * alerts. Each test tweaks the default Plant, mostly its raw material RM, and solves it through
 * the local Solve, which gathers every output before closing the optimizer and requires an Optimal
 * or SubOptimal result. Purchasing adds packs, a minimum order, transport time and a supplier off
 * day. TwoSuppliers offers RM from SUP and SUP2 under a chosen preference, and the tests then set
 * the priority, cost or quota that should decide between them.
 */
using System;
using System.Linq;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	public class MaterialTests : LicensedTest
	{
		private class Results
		{
			public Schedule[] Schedule;
			public MaterialRequirement[] Requirements;
			public StockForecast[] Forecast;
			public DemandShipment[] Shipments;
			public PlanAlert[] Alerts;
		}

		/// <summary>
		/// Outputs are read before Close and the result is asserted only after it, so a failing
		/// solve still closes the optimizer; the result's name becomes the failure text.
		/// </summary>
		private static Results Solve(Plant plant)
		{
			IOptimizer optimizer = plant.Create();
			OptimizationResultType result = optimizer.Solve(plant.Model);
			Results r = new Results
			{
				Schedule = optimizer.GetSchedule(),
				Requirements = optimizer.GetMaterialRequirement(),
				Forecast = optimizer.GetStockForecast(),
				Shipments = optimizer.GetShipments(),
				Alerts = optimizer.GetPlanAlerts(),
			};
			optimizer.Close();
			Assert.True(result == OptimizationResultType.Optimal || result == OptimizationResultType.SubOptimal, result.ToString());
			return r;
		}

		private static ModelData.Material Rm(Plant plant)
		{
			return (ModelData.Material)plant.Materials["RM"];
		}

		/// <summary>
		/// RM: 2 in stock, bought from SUP in packs of 4 (at least 4), 12 hours in transport, SUP
		/// closed on the second day.
		/// </summary>
		private static Plant Purchasing()
		{
			Plant plant = new Plant();
			Rm(plant).CurrentStockQty = 2;
			Rm(plant).SupplyDetails[0].PackQty = 4;
			Rm(plant).SupplyDetails[0].MinOrderQty = 4;
			plant.Links.Add(new LocationLink { LinkType = LocationLinkType.SupplierToMain, SourceLocationId = "SUP", TransportationTime = 12 * 3600 });
			((Supplier)plant.Suppliers["SUP"]).CalendarId = "CAL";
			// The off day is the day after Start, the second day of the plan.
			plant.Calendars["CAL"] = new OffTimeCalendar { Dates = new DateTime[] { Plant.Start.AddDays(1) } };
			return plant;
		}

		private static Plant TwoSuppliers(SupplierPreferenceType preference)
		{
			Plant plant = new Plant();
			plant.Suppliers["SUP2"] = new Supplier { SupplierId = "SUP2" };
			Rm(plant).PurchasingPreference = preference;
			Rm(plant).SupplyDetails = new SupplyDetail[] { Plant.Supply("SUP"), Plant.Supply("SUP2") };
			return plant;
		}

		[Fact]
		public void RequirementsBuyWhatStockLacksInPacksAheadOfTheLeadTime()
		{
			Plant plant = Purchasing();
			// A bought material may come without a demand list.
			Rm(plant).Demands = null;
			Results r = Solve(plant);

			MaterialRequirement[] rm = r.Requirements.Where(m => m.MaterialId == "RM").ToArray();
			Assert.NotEmpty(rm);
			double consumed = r.Schedule.SelectMany(s => s.InputMaterials).Where(i => i.MaterialId == "RM").Sum(i => i.Quantity);
			// Requirements plus the 2 in stock must cover what the schedule consumes. With 5
			// consumed, at least 3 must be bought, and packs of 4 turn that into 4.
			Assert.True(rm.Sum(m => m.Quantity) >= consumed - 2 - 1e-6);
			foreach (MaterialRequirement m in rm)
			{
				Assert.Equal("SUP", m.SupplierId);
				// The quantity must be at least 4 and a whole multiple of 4: 8 gives 8 / 4 = 2 and
				// passes, while 6 gives 1.5 and fails.
				Assert.True(m.Quantity >= 4 - 1e-6 && Math.Abs(m.Quantity / 4 - Math.Round(m.Quantity / 4)) < 1e-6, m.Quantity.ToString());
				// The order date lies the 12-hour transport time before the required date, and the
				// supplier ships on the order date.
				Assert.Equal(TimeSpan.FromHours(12), m.RequiredDate - m.RequiredOrderDate);
				Assert.Equal(m.RequiredOrderDate, m.RequiredSupplierShipmentDate);
				// Nothing is ordered on the supplier's off day.
				Assert.NotEqual(Plant.Start.AddDays(1).Date, m.RequiredOrderDate.Date);
			}
		}

		[Fact]
		public void ForecastRisesToTheDemandAndFallsAtShipping()
		{
			Results r = Solve(Purchasing());

			StockForecast[] fg = r.Forecast.Where(f => f.MaterialId == "FG").OrderBy(f => f.ForecastedDate).ToArray();
			// The last second of the third day, the FG demand's ship date.
			DateTime ship = Plant.Start.AddSeconds(3 * Plant.Day - 1);
			Assert.Equal(0, fg.First().ForecastedQuantity, 6);
			Assert.Equal(5, fg.Single(f => f.ForecastedDate == ship).ForecastedQuantity, 6);
			Assert.Equal(0, fg.Last().ForecastedQuantity, 6);
			Assert.True(fg.Last().ForecastedDate > ship);
			// Up to that second FG stock only grows, within 1e-6, as production builds toward the
			// 5 shipped.
			for (int i = 1; i < fg.Length && fg[i].ForecastedDate <= ship; i++)
				Assert.True(fg[i].ForecastedQuantity >= fg[i - 1].ForecastedQuantity - 1e-6);
			// RM's earliest forecast equals its starting stock of 2.
			Assert.Equal(2, r.Forecast.Where(f => f.MaterialId == "RM").OrderBy(f => f.ForecastedDate).First().ForecastedQuantity, 6);
		}

		[Fact]
		public void ShipmentsGoToTheDemandingOrder()
		{
			Results r = Solve(Purchasing());

			// One shipment for the one FG demand: 5 units of order O1 for C1, on its ship date.
			DemandShipment shipment = Assert.Single(r.Shipments);
			Assert.Equal("C1", shipment.CustomerId);
			Assert.Equal("O1", shipment.CustomerOrderId);
			Assert.Equal("FG", shipment.MaterialId);
			Assert.Equal(5, shipment.Quantity, 6);
			Assert.Equal(Plant.Start.AddSeconds(3 * Plant.Day - 1), shipment.ShipmentDate);
		}

		[Fact]
		public void AlertsTellOfUnmetDemandAndLowSafetyStock()
		{
			// Three eight-hour shifts make at most 24.
			Plant late = new Plant();
			((ModelData.Material)late.Materials["FG"]).Demands[0].Quantity = 30;
			PlanAlert unmet = Assert.Single(Solve(late).Alerts, a => a.AlertSource == AlertSourceType.Customer);
			Assert.Equal("Customer demand not fully met", unmet.Description);
			Assert.Equal(ViolatedConstraintType.DemandableQuantityNotConsumed, unmet.ViolatedConstraint);
			Assert.Equal("C1", unmet.SourceId);
			Assert.Equal("FG", unmet.MaterialId);
			// 30 demanded against at most 24 made leaves 6 unmet.
			Assert.Equal(6, unmet.Quantity, 6);

			Plant low = new Plant();
			((ModelData.Material)low.Materials["FG"]).SafetyStockQty = 30;
			PlanAlert[] safety = Solve(low).Alerts.Where(a => a.ViolatedConstraint == ViolatedConstraintType.SafetyStockViolation).ToArray();
			Assert.NotEmpty(safety);
			Assert.All(safety, a => Assert.Equal(AlertSourceType.InventoryLevel, a.AlertSource));
			// At the earliest violation the stock is short by the full 30, so FG stock is zero
			// then.
			Assert.Equal(30, safety.OrderBy(a => a.ViolationTime).First().Quantity, 6);
		}

		[Fact]
		public void OrderQuantityPolicyBuysWholeLots()
		{
			Plant plant = new Plant();
			// A fixed lot of 10 turns the need into a single buy of exactly 10.
			Rm(plant).OrderQty = 10;

			MaterialRequirement m = Assert.Single(Solve(plant).Requirements);
			Assert.Equal(10, m.Quantity, 6);
		}

		[Fact]
		public void StockAboveTheMaximumIsReported()
		{
			Plant plant = new Plant();
			Rm(plant).MaxStockQty = 3;
			Rm(plant).CurrentStockQty = 5;

			// 5 in stock against a maximum of 3: nothing is bought, and the alert reports the 2
			// above the maximum.
			Results r = Solve(plant);

			Assert.Empty(r.Requirements);
			PlanAlert high = r.Alerts.First(a => a.ViolatedConstraint == ViolatedConstraintType.InventoryHigherThanMaxStockLevel);
			Assert.Equal("RM", high.MaterialId);
			Assert.Equal(2, high.Quantity, 6);
		}

		[Fact]
		public void PriorityPicksTheHigherSupplier()
		{
			Plant plant = TwoSuppliers(SupplierPreferenceType.Priority);
			// Both costs are zeroed so that only priority can choose; SUP2 has the High priority.
			Rm(plant).SupplyDetails[0].PurchasingCost = 0;
			Rm(plant).SupplyDetails[1].PurchasingCost = 0;
			Rm(plant).SupplyDetails[0].Priority = PriorityType.Low;
			Rm(plant).SupplyDetails[1].Priority = PriorityType.High;

			Assert.All(Solve(plant).Requirements, m => Assert.Equal("SUP2", m.SupplierId));
		}

		[Fact]
		public void PurchaseCostPicksTheCheaperSupplier()
		{
			Plant plant = TwoSuppliers(SupplierPreferenceType.PurchaseCost);
			Rm(plant).SupplyDetails[0].PurchasingCost = 5;
			Rm(plant).SupplyDetails[1].PurchasingCost = 1;

			Assert.All(Solve(plant).Requirements, m => Assert.Equal("SUP2", m.SupplierId));
		}

		[Fact]
		public void QuotaSplitsTheSupply()
		{
			Plant plant = TwoSuppliers(SupplierPreferenceType.Quota);
			Rm(plant).SupplyDetails[0].Quota = 0.8;
			Rm(plant).SupplyDetails[1].Quota = 0.2;

			// The 5 units needed split by quota: 0.8 × 5 = 4 from SUP and 0.2 × 5 = 1 from SUP2.
			MaterialRequirement[] r = Solve(plant).Requirements;

			Assert.Equal(4, r.Where(m => m.SupplierId == "SUP").Sum(m => m.Quantity), 6);
			Assert.Equal(1, r.Where(m => m.SupplierId == "SUP2").Sum(m => m.Quantity), 6);
		}

		[Fact]
		public void ExpectedPurchaseReplacesABuy()
		{
			Plant plant = new Plant();
			Rm(plant).ExpectedPurchases = new ExpectedPurchase[]
			{
				new ExpectedPurchase { CustomerOrderId = "O1", SupplierId = "SUP", PurchaseOrderId = "PO1", ExpectedDate = Plant.Start.AddDays(1), ExpectedQuantity = 5 },
			};

			// The purchase order of 5 arriving on the second day covers the need, so it is the
			// only requirement and carries PO1, its quantity and its date.
			MaterialRequirement m = Assert.Single(Solve(plant).Requirements);
			// The expected purchase gives a customer order id but no customer id, and the
			// requirement carries no customer either.
			Assert.Null(m.CustomerId);

			Assert.Equal("PO1", m.PurchaseOrderId);
			Assert.Equal(5, m.Quantity, 6);
			Assert.Equal(Plant.Start.AddDays(1), m.RequiredDate);
		}

		[Fact]
		public void PlannedOrderTakesItsInputsFromStockAtItsStart()
		{
			// A fixed order for 2 FG, for no customer order, runs from 15:00 on the first day to
			// 09:00 on the second.
			Plant plant = new Plant();
			plant.Model.FixProductionOrder = true;
			plant.Op("OP1").InProcessProduct = "FG";
			Rm(plant).CurrentStockQty = 10;
			plant.PlannedOrders["PPO1"] = new PlannedProductionOrder
			{
				ProdOrderID = "PPO1", WorkOrderId = "WO1", OperationId = "OP1", MachineId = "M1",
				OperationStartTime = 15 * 3600, OperationEndTime = 33 * 3600, Quantity = 2,
			};

			// Stock of 10 less the order's 2 RM gives 8 at the start of the second day, even
			// though the order runs until 09:00 that day.
			Results r = Solve(plant);

			// Its 2 RM are gone from stock before the second day begins.
			Assert.Equal(8, r.Forecast.Single(f => f.MaterialId == "RM" && f.ForecastedDate == Plant.Start.AddDays(1)).ForecastedQuantity, 6);
		}

		[Fact]
		public void IntegerMaterialIsPlannedInWholeUnits()
		{
			Plant plant = new Plant();
			Rm(plant).IsIntegerQuantity = true;
			// At 0.5 RM per unit of OP1, an odd quantity would call for half a unit of RM; every
			// RM forecast must still come out whole.
			plant.Op("OP1").OperationInputMaterials[0].Quantity = 0.5;

			Results r = Solve(plant);

			Assert.All(r.Forecast.Where(f => f.MaterialId == "RM"), f => Assert.Equal(Math.Round(f.ForecastedQuantity), f.ForecastedQuantity, 6));
		}
	}
}
