using System;
using System.Linq;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	public class ScheduleTests : LicensedTest
	{
		private static Schedule[] Solve(Plant plant, out PlanPerformance[] performance)
		{
			IOptimizer optimizer = plant.Create();
			OptimizationResultType result = optimizer.Solve(plant.Model);
			Schedule[] schedule = optimizer.GetSchedule();
			performance = optimizer.GetSchedulePerformance();
			optimizer.Close();
			Assert.True(result == OptimizationResultType.Optimal || result == OptimizationResultType.SubOptimal, result.ToString());
			return schedule;
		}

		private static double Made(Schedule[] schedule, string material)
		{
			return schedule.Where(s => s.MaterialId == material).Sum(s => s.Quantity);
		}

		/// <summary>FG (group G1) and FG2 (group G2) on W1, with a two-hour changeover either way.</summary>
		private static Plant TwoProducts()
		{
			Plant plant = new Plant();
			plant.AddMaterial("FG2", MakeOrBuyType.Make);
			plant.AddOperation("OP2", "FG2", "G2", 3600, "RM");
			plant.AddDemand("FG2", "C1", "O2", 4, Plant.Start.AddSeconds(3 * Plant.Day - 1));
			((Workstation)plant.Workstations["W1"]).SetupGroupMatrixEntries = new SetupGroupMatrixEntry[]
			{
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "G1", SetupGroupIdAfter = "G1" },
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "G1", SetupGroupIdAfter = "G2", TransitionDuration = 7200 },
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "G2", SetupGroupIdAfter = "G1", TransitionDuration = 7200 },
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "G2", SetupGroupIdAfter = "G2" },
			};
			return plant;
		}

		[Fact]
		public void ScheduleCoversBothProductsInsideTheShift()
		{
			Schedule[] schedule = Solve(TwoProducts(), out _);

			Assert.True(Made(schedule, "FG") >= 5 - 1e-6);
			Assert.True(Made(schedule, "FG2") >= 4 - 1e-6);
			foreach (Schedule s in schedule)
			{
				Assert.Equal("M1", s.MachineId);
				Assert.Equal(s.MaterialId == "FG" ? "OP1" : "OP2", s.OperationId);
				Assert.True(s.OperationStartTime.TimeOfDay >= TimeSpan.FromHours(8) && s.OperationEndTime.TimeOfDay <= TimeSpan.FromHours(16), s.OperationStartTime + " - " + s.OperationEndTime);
				Assert.True(s.SetupStartTime <= s.SetupEndTime && s.SetupEndTime <= s.OperationStartTime);
				Assert.Equal(s.Quantity * 3600, (s.OperationEndTime - s.OperationStartTime).TotalSeconds, 3);
				ScheduleInputMaterial input = Assert.Single(s.InputMaterials);
				Assert.Equal("RM", input.MaterialId);
				Assert.Equal(s.Quantity, input.Quantity, 6);
			}
		}

		[Fact]
		public void PerformanceCountsTheChangeoverAndUtilisation()
		{
			Schedule[] schedule = Solve(TwoProducts(), out PlanPerformance[] performance);

			PlanPerformance m1 = Assert.Single(performance);
			Assert.Equal("M1", m1.MachineId);
			// Both groups run, so the machine changes between them at least once, two hours each.
			Assert.True(m1.SetupChangeCount >= 1);
			Assert.True(m1.TotalSetupTime >= 7200);
			// Utilisation is the operating time over the three eight-hour shifts.
			double operating = schedule.Sum(s => (s.OperationEndTime - s.OperationStartTime).TotalSeconds);
			Assert.Equal(operating / (3 * 8 * 3600), m1.UtilizationRate, 6);
			Assert.InRange(m1.UtilizationRate, 0.01, 0.99);
		}

		[Fact]
		public void NothingRunsDuringABreak()
		{
			// One day: the five hours do not fit before a break inside one hour, 12:00-12:30.
			Plant plant = new Plant(1);
			((Shift)plant.Shifts["S1"]).Breaks = new Break[] { new Break { StartTime = "12:00", EndTime = "12:30" } };
			DateTime breakStart = Plant.Start.AddHours(12), breakEnd = Plant.Start.AddHours(12.5);

			Schedule[] schedule = Solve(plant, out PlanPerformance[] performance);

			Assert.True(Made(schedule, "FG") >= 5 - 1e-6);
			Assert.DoesNotContain(schedule, s => s.OperationStartTime < breakEnd && s.OperationEndTime > breakStart);
			Assert.Contains(schedule, s => s.OperationStartTime >= breakEnd);
			// The break is not available time: 5 hours over a shift of 7.5 hours.
			Assert.Equal(5.0 / 7.5, performance[0].UtilizationRate, 6);

			// The plan starts at 10:00, after a 09:00-09:30 break: 21 hours of work fill the
			// shifts of the second and third days around their breaks.
			Plant late = new Plant();
			late.Model.PlanStartDate = Plant.Start.AddHours(10);
			((Shift)late.Shifts["S1"]).Breaks = new Break[] { new Break { StartTime = "09:00", EndTime = "09:30" } };
			((ModelData.Material)late.Materials["FG"]).Demands[0].Quantity = 21;
			schedule = Solve(late, out _);
			Assert.True(Made(schedule, "FG") >= 21 - 1e-6);
			for (int day = 1; day < 3; day++)
				Assert.DoesNotContain(schedule, s => s.OperationStartTime < Plant.Start.AddDays(day).AddHours(9.5) && s.OperationEndTime > Plant.Start.AddDays(day).AddHours(9));
		}

		[Fact]
		public void NothingRunsOnAnOffDay()
		{
			Plant plant = new Plant();
			((Workstation)plant.Workstations["W1"]).ShiftCalendar[2] = new WorkstationShift[0];

			Schedule[] schedule = Solve(plant, out _);

			Assert.True(Made(schedule, "FG") >= 5 - 1e-6);
			Assert.All(schedule, s => Assert.True(s.OperationEndTime <= Plant.Start.AddDays(2)));
		}

		[Fact]
		public void NothingRunsOnADayWithoutEfficiency()
		{
			// One product, and two with a long changeover, which the solver models per pair of
			// setup groups. The second day's shift has no efficiency.
			foreach (Plant plant in new[] { new Plant(), TwoProducts() })
			{
				((Workstation)plant.Workstations["W1"]).ShiftCalendar[1] = new WorkstationShift[] { new WorkstationShift { ShiftId = "S1", EfficiencyRate = 0 } };

				Schedule[] schedule = Solve(plant, out _);

				Assert.True(Made(schedule, "FG") >= 5 - 1e-6);
				Assert.DoesNotContain(schedule, s => s.OperationStartTime.Date == Plant.Start.AddDays(1));
			}
		}

		[Fact]
		public void NothingRunsWhileTheMachineIsDown()
		{
			Plant plant = new Plant();
			((Workstation)plant.Workstations["W1"]).Machines[0].Capacities = new Capacity[]
			{
				new Capacity { SwitchTime = 0, CapacityCount = 1 },
				new Capacity { SwitchTime = Plant.Day, CapacityCount = 0 },
			};

			Schedule[] schedule = Solve(plant, out PlanPerformance[] performance);

			Assert.True(Made(schedule, "FG") >= 5 - 1e-6);
			Assert.All(schedule, s => Assert.True(s.OperationEndTime <= Plant.Start.AddDays(1)));
			Assert.Equal(5.0 / 8, performance[0].UtilizationRate, 6);
		}

		[Fact]
		public void NothingRunsAfterTheOperationExpires()
		{
			Plant plant = new Plant();
			DateTime expiry = Plant.Start.AddHours(36);
			plant.Op("OP1").ValidityEndTime = 36 * 3600;

			Schedule[] schedule = Solve(plant, out _);

			Assert.True(Made(schedule, "FG") >= 5 - 1e-6);
			Assert.All(schedule, s => Assert.True(s.OperationEndTime <= expiry, s.OperationEndTime.ToString()));
		}
	}
}
