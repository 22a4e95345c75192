/*
 * With the CPLEX licence flag cleared, solving the default plant must fail with an
 * OptimizationException of type InvalidLicenseOrCorruptSolver rather than return a result.
 */
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Exceptions;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	public class LicenceTests
	{
		[Fact]
		public void SolveWithoutLicenceThrowsInvalidLicence()
		{
			ILOG.CPLEX.Cplex.LicenseHeld = false;
			Plant plant = new Plant();

			OptimizationException e = Assert.Throws<OptimizationException>(() => plant.Create().Solve(plant.Model));

			Assert.Equal(OptimizationErrorType.InvalidLicenseOrCorruptSolver, e.Type);
		}
	}
}
