/*
 * A mode has a setup group, per-period P and F variables, and, for each other mode, transition
 * variables and a transition time.
 */
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Common;


namespace MideVio.Neo.Optimization.ModelComponents
{
	public interface IMode
	{
		double GetTransitionTime(IMode m);
		SetupGroup SetupGroup{get;}
		TimeBasedVariable P{get;}
		TimeBasedVariable F{get;}
		IModeTransitionVariables GetTransitionVariables(IMode m);
		
	}

	public interface IModeTransitionVariables
	{
		TimeBasedVariable P{get;}
		TimeBasedVariable F{get;}
		TimeBasedVariable Z{get;}		
	}
}
