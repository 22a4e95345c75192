using Xunit;

// Solver state is static (OptimizerFactory, Optimizer.ObjectiveFunction): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MideVio.Neo.Optimization.Tests
{
	/// <summary>
	/// Base of the tests that run behind the licence check: marks the licence as held.
	/// </summary>
	public abstract class LicensedTest
	{
		protected LicensedTest()
		{
			ILOG.CPLEX.Cplex.LicenseHeld = true;
		}
	}
}
