using System.Linq;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Bridge;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	public class ScheduleTests : LicensedTest
	{
		[Fact]
		public void SolveSchedulesTheDemandOnTheWorkstation()
		{
			Plant plant = new Plant();
			IOptimizer optimizer = plant.Create();

			OptimizationResultType result = optimizer.Solve(plant.Model);
			Schedule[] schedule = optimizer.GetSchedule();
			optimizer.Close();

			Assert.True(result == OptimizationResultType.Optimal || result == OptimizationResultType.SubOptimal, result.ToString());
			Assert.NotEmpty(schedule);
			Assert.All(schedule, s => Assert.Equal("M1", s.MachineId));
			Assert.True(schedule.Where(s => s.MaterialId == "FG").Sum(s => s.Quantity) >= 5 - 1e-6);
		}
	}
}
