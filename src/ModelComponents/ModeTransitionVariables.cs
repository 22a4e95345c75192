/*
 * Holds the three binary time-based variables P, F and Z for one mode-to-mode transition, each
 * created over the same time periods in the constructor and exposed read-only.
 */
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Common;

namespace MideVio.Neo.Optimization.ModelComponents
{
	internal class ModeTransitionVariables : IModeTransitionVariables
	{
		TimeBasedVariable p;
		TimeBasedVariable f;
		TimeBasedVariable z;
		
		public TimeBasedVariable P
		{
			get{return p;}
		}
		public TimeBasedVariable F
		{
			get{return f;}
		}
		public TimeBasedVariable Z
		{
			get{return z;}
		}
		public ModeTransitionVariables(TimePeriods[] tp)
		{
			p = new TimeBasedVariable(tp, VariableType.Binary);
			f = new TimeBasedVariable(tp, VariableType.Binary);
			z = new TimeBasedVariable(tp, VariableType.Binary);
		}
	}
}
