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
		private static Plant TwoProducts(int days = 3)
		{
			Plant plant = new Plant(days);
			plant.AddMaterial("FG2", MakeOrBuyType.Make);
			plant.AddOperation("OP2", "FG2", "G2", 3600, "RM");
			plant.AddDemand("FG2", "C1", "O2", 4, Plant.Start.AddSeconds(days * Plant.Day - 1));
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
			// Changes through idle cost nothing in the model, so the solver may add free switches
			// wherever a machine has time to spare. Here leaving or entering idle takes two hours
			// too, and one day leaves none to spare: its first hour holds the machine's starting
			// state, and the two-hour start from idle, two FG, the two-hour changeover and one
			// FG2 fill the other seven hours of the shift.
			Plant plant = TwoProducts(1);
			((ModelData.Material)plant.Materials["FG"]).Demands[0].Quantity = 2;
			((ModelData.Material)plant.Materials["FG2"]).Demands[0].Quantity = 1;
			Workstation w1 = (Workstation)plant.Workstations["W1"];
			w1.SetupGroupMatrixEntries = w1.SetupGroupMatrixEntries.Concat(new[] { "G1", "G2" }.SelectMany(g => new[]
			{
				new SetupGroupMatrixEntry { SetupGroupIdBefore = g, SetupGroupIdAfter = "IDLE", TransitionDuration = 7200 },
				new SetupGroupMatrixEntry { SetupGroupIdBefore = "IDLE", SetupGroupIdAfter = g, TransitionDuration = 7200 },
			})).ToArray();

			Schedule[] schedule = Solve(plant, out PlanPerformance[] performance);

			Assert.True(Made(schedule, "FG") >= 2 - 1e-6);
			Assert.True(Made(schedule, "FG2") >= 1 - 1e-6);
			PlanPerformance m1 = Assert.Single(performance);
			Assert.Equal("M1", m1.MachineId);
			// The start from idle and the changeover, two hours each.
			Assert.Equal(2, m1.SetupChangeCount);
			Assert.Equal(2 * 7200, m1.TotalSetupTime);
			// Utilisation is the three operating hours over the eight-hour shift.
			Assert.Equal(3.0 / 8, m1.UtilizationRate, 6);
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
				// That shift keeps its capacity, so a changeover may use it; the operation after a
				// changeover is dated from the changeover's end, which can be the shift's end.
				DateTime shiftStart = Plant.Start.AddDays(1).AddHours(8), shiftEnd = Plant.Start.AddDays(1).AddHours(16);
				Assert.DoesNotContain(schedule, s => s.OperationStartTime < shiftEnd && s.OperationEndTime > shiftStart);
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
