/*
 * Each test changes one piece of the default Plant, solves it and checks the data-integrity alerts
 * the optimizer reports. Defects that leave the model unusable (an undefined workstation or input
 * material, a machine missing from its workstation, a missing setup group, a cyclic route) make
 * the result NonConvergent with a High alert. A missing setup transition raises only a Medium
 * alert, and the solve still ends Optimal. Alerts are compared with the StringResources messages
 * built from the same ids, so a change in wording or argument order there shows up here.
 */
using System.Linq;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.SharedLibrary;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	public class DataIntegrityTests : LicensedTest
	{
		/// <summary>
		/// Reads the alerts after Solve and before Close and hands them out beside the result, so
		/// each test can check both.
		/// </summary>
		private static OptimizationResultType Solve(Plant plant, out DataIntegrityAlert[] alerts)
		{
			IOptimizer optimizer = plant.Create();
			OptimizationResultType result = optimizer.Solve(plant.Model);
			alerts = optimizer.GetDataIntegrityAlerts();
			optimizer.Close();
			return result;
		}

		[Fact]
		public void OperationOnUndefinedWorkstationStopsTheSolve()
		{
			Plant plant = new Plant();
			plant.Op("OP1").WorkstationId = "W9";

			OptimizationResultType result = Solve(plant, out DataIntegrityAlert[] alerts);

			Assert.Equal(OptimizationResultType.NonConvergent, result);
			AppMessage expected = StringResources.Optimizer_DataValidator_MissingWorkstationDefinitionFromOperation("OP1", "W9");
			// Matching by MessageCode lets other alerts about the same defect pass; the message
			// must still equal the resource text formatted with OP1 and W9.
			DataIntegrityAlert alert = Assert.Single(alerts, a => a.MessageCode == expected.MessageCode);
			Assert.Equal(DataIntegrityAlertSourceType.Operation, alert.SourceType);
			Assert.Equal("OP1", alert.SourceId);
			Assert.Equal(AlertSeverityType.High, alert.Severity);
			Assert.Equal(expected.Message, alert.Message);
			Assert.Contains("OP1", alert.Message);
			Assert.Contains("W9", alert.Message);
		}

		[Fact]
		public void MissingSetupTransitionIsOnlyAWarning()
		{
			Plant plant = new Plant();
			Workstation w = (Workstation)plant.Workstations["W1"];
			// G1 -> G2 is given, G2 -> G1 is not.
			w.SetupGroupMatrixEntries = new SetupGroupMatrixEntry[]
			{
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "G1", SetupGroupIdAfter = "G2", TransitionDuration = 3600 },
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "G2", SetupGroupIdAfter = "G2" },
			};

			OptimizationResultType result = Solve(plant, out DataIntegrityAlert[] alerts);

			Assert.Equal(OptimizationResultType.Optimal, result);
			// Single with no filter: the rest of the default plant raises no alert, and the lone
			// alert names the missing G2 to G1 step, with arguments in the order workstation,
			// before, after.
			DataIntegrityAlert alert = Assert.Single(alerts);
			Assert.Equal(StringResources.Optimizer_DataValidator_MissingSetupTransitionEntry("W1", "G2", "G1").Message, alert.Message);
			Assert.Equal(DataIntegrityAlertSourceType.Workstation, alert.SourceType);
			Assert.Equal(AlertSeverityType.Medium, alert.Severity);
		}

		[Fact]
		public void UndefinedInputMaterialStopsTheSolve()
		{
			Plant plant = new Plant();
			// XX is no defined material, so OP1's first input points at nothing.
			plant.Op("OP1").OperationInputMaterials[0].MaterialId = "XX";
			// A fixed order of the operation is applied to stock before the operations are checked.
			plant.Model.FixProductionOrder = true;
			// Runs from 09:00 to 11:00 on the first day, with times given in seconds from plan
			// start, for 2 units on M1.
			plant.PlannedOrders["PPO1"] = new PlannedProductionOrder { ProdOrderID = "PPO1", WorkOrderId = "WO1", OperationId = "OP1", MachineId = "M1", OperationStartTime = 9 * 3600, OperationEndTime = 11 * 3600, Quantity = 2 };

			OptimizationResultType result = Solve(plant, out DataIntegrityAlert[] alerts);

			Assert.Equal(OptimizationResultType.NonConvergent, result);
			DataIntegrityAlert alert = Assert.Single(alerts);
			Assert.Equal(StringResources.Optimizer_DataValidator_MissingInputMaterialDefinition("OP1", "XX").Message, alert.Message);
			Assert.Equal(DataIntegrityAlertSourceType.Operation, alert.SourceType);
			Assert.Equal(AlertSeverityType.High, alert.Severity);
		}

		[Fact]
		public void WorkstationWithoutMachinesOrSetupMatrixStopsTheSolve()
		{
			// A fixed order that ended before plan start names a machine of a workstation that has none.
			Plant noMachines = new Plant();
			noMachines.Model.FixProductionOrder = true;
			((Workstation)noMachines.Workstations["W1"]).Machines = null;
			// Starts 3 hours and ends 1 hour before plan start; Contains lets this alert come with
			// others.
			noMachines.PlannedOrders["PPO1"] = new PlannedProductionOrder { ProdOrderID = "PPO1", WorkOrderId = "WO1", OperationId = "OP1", MachineId = "M1", OperationStartTime = -3 * 3600, OperationEndTime = -3600, Quantity = 2 };
			Assert.Equal(OptimizationResultType.NonConvergent, Solve(noMachines, out DataIntegrityAlert[] alerts));
			Assert.Contains(alerts, a => a.Message == StringResources.Optimizer_DataValidator_MissingMachineOnWorkstation("WO1", "W1", "M1").Message);

			// An integer product whose operation is longer than the time scale, on a workstation
			// without a setup matrix.
			Plant noMatrix = new Plant();
			((Workstation)noMatrix.Workstations["W1"]).SetupGroupMatrixEntries = null;
			((ModelData.Material)noMatrix.Materials["FG"]).IsIntegerQuantity = true;
			// Two hours, with FG counted in whole units and W1 left without a setup matrix; the
			// expected alert names OP1, W1 and setup group G1.
			noMatrix.Op("OP1").Duration = 7200;
			Assert.Equal(OptimizationResultType.NonConvergent, Solve(noMatrix, out alerts));
			Assert.Contains(alerts, a => a.Message == StringResources.Optimizer_DataValidator_MissingSetupGroupDefinitionByOperation("OP1", "W1", "G1").Message);
		}

		[Fact]
		public void CyclicRouteStopsTheSolve()
		{
			Plant plant = new Plant();
			// OP0 is added beside the default OP1, and the route below sends OP0 to OP1 and back
			// again, a cycle of two steps. Its validity runs from a day before plan start to 100
			// days after, so it applies across the whole plan.
			plant.AddOperation("OP0", "FG", "G1", 3600, "RM");
			plant.Routes["R1"] = new Route
			{
				RouteId = "R1", ValidityStartTime = -Plant.Day, ValidityEndTime = 100 * Plant.Day,
				RouteDetails = new RouteDetail[]
				{
					new RouteDetail { OperationIdBefore = "OP0", OperationIdAfter = "OP1" },
					new RouteDetail { OperationIdBefore = "OP1", OperationIdAfter = "OP0" },
				},
			};

			OptimizationResultType result = Solve(plant, out DataIntegrityAlert[] alerts);

			Assert.Equal(OptimizationResultType.NonConvergent, result);
			DataIntegrityAlert alert = Assert.Single(alerts);
			// CyclicOperationSequence is used without ids, so only its code is compared.
			Assert.Equal(StringResources.Optimizer_DataValidator_CyclicOperationSequence.MessageCode, alert.MessageCode);
			Assert.Equal(DataIntegrityAlertSourceType.Route, alert.SourceType);
			Assert.Equal(AlertSeverityType.High, alert.Severity);
		}
	}
}
