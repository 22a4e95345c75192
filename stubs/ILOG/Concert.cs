// Stand-in for the ILOG CPLEX Concert modelling interfaces (namespace ILOG.Concert), which can't be
// had here. Only the members the optimizer calls; the model behind them is solved by Google
// OR-Tools in Cplex.cs.
namespace ILOG.Concert
{
	public interface INumExpr
	{
	}

	public interface ICopyable
	{
	}

	public interface INumVar : INumExpr, ICopyable
	{
		double LB { get; set; }
		double UB { get; set; }
	}

	public interface IIntVar : INumVar
	{
	}

	public interface ISemiContVar : INumVar
	{
		double SemiContLB { get; set; }
	}

	public interface IConstraint
	{
	}

	public interface IObjective
	{
	}

	public enum ObjectiveSense
	{
		Minimize
	}

	public enum NumVarType
	{
		Float,
		Int
	}
}
