using System;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Variables;
using Xunit;

namespace MideVio.Neo.Optimization.Tests
{
	/// <summary>
	/// The time and variable rules that every model is built on.
	/// </summary>
	public class VariablesTests : LicensedTest
	{
		[Fact]
		public void ValueWithoutASolutionFailsOnEveryRead()
		{
			try
			{
				IVariable[] variables = { new ContinuousVariable(), new BinaryVariable(), new IntVariable(), new SemiContVariable(VariableType.Continuous, 1, 5) };
				foreach (IVariable v in variables)
				{
					if (v is SemiContVariable)
						Assert.ThrowsAny<InvalidOperationException>(() => v.CopyAssignedValue());
					else
						Assert.Throws<InvalidOperationException>(() => v.GetValue());
					Assert.Throws<InvalidOperationException>(() => v.GetValue());
				}
			}
			finally
			{
				OptimizerFactory.GetOptimizerInstance().Close();
			}
		}

		[Fact]
		public void PeriodsAndPatternsKeepTheirBounds()
		{
			// A period lying inside an earlier covering one does not uncover time again.
			Period[] difference = new Period(0, 100).Difference(new[] { new Period(0, 50), new Period(10, 20) });
			Period rest = Assert.Single(difference);
			Assert.Equal(50, rest.StartTime);
			Assert.Equal(100, rest.EndTime);

			// Periods with the same start.
			Period intersection = Assert.Single(new Period(5, 30).Intersection(new[] { new Period(0, 10), new Period(0, 20) }));
			Assert.Equal(5, intersection.StartTime);
			Assert.Equal(20, intersection.EndTime);

			// A gap ending inside a long step, followed by short steps: the rest still ends at 210.
			TimePattern cut = new TimePattern(new[] { 0, 10, 70, 130, 190, 200, 210 }).InsertGap(5, 65);
			Assert.Equal(210, cut.LastTimePoint);
			Assert.Equal(0, cut.FirstTimePoint);
		}

		[Fact]
		public void TimeBasedVariableKeepsItsTypeAndBounds()
		{
			try
			{
				TimePeriods[] hours = { new TimePeriods(new TimePattern(new[] { 0, 3600, 7200 }), 0) };

				TimeBasedVariable semiContinuous = new TimeBasedVariable(hours, VariableType.Integer, true, 1, 5);
				Assert.Equal(VariableType.Integer, semiContinuous.VariableType);
				Assert.Equal(VariableType.Integer, semiContinuous.CreateNewVariableBetween(0, 7200).VariableType);

				// A period starting at the end of the last one holds no variable.
				Assert.Null(semiContinuous.GetVariablesStartingBetween(new Period(7200, 10800), 1));
			}
			finally
			{
				OptimizerFactory.GetOptimizerInstance().Close();
			}
		}
	}
}
