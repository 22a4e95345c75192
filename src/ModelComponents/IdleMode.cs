/*
 * IdleMode is the mode with no setup group; it keys one ModeTransitionVariables per target mode in
 * a Hashtable, and its binary P and F exist only after InitializeTransitions.
 */
using System.Collections;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Bridge;

namespace MideVio.Neo.Optimization.ModelComponents
{
	internal class IdleMode : IMode
	{
		private Hashtable variableMap;
		private TimeBasedVariable p;
		private TimeBasedVariable f;

		public IdleMode()
		{
			variableMap = new Hashtable();
		}
		public virtual double GetTransitionTime(IMode m)
		{
			// Staying in the same mode costs nothing; otherwise the target's SetupGroup.FromIdle
			// is used, so the target needs a non-null SetupGroup.
			if(Equals(m)) return 0;
			return m.SetupGroup.FromIdle;
		}

		public virtual SetupGroup SetupGroup
		{
			get{return null;}
		}

		public void SetTransition(IdleMode m, TimePeriods[] tp)
		{
			// Hashtable.Add throws if the same target mode is registered twice.
			variableMap.Add(m, new ModeTransitionVariables(tp));
		}

		public void InitializeTransitions(TimePeriods[] tp)
		{
			p = new TimeBasedVariable(tp, VariableType.Binary);
			f = new TimeBasedVariable(tp, VariableType.Binary);
		}

		public TimeBasedVariable P
		{
			get{return p;}
		}
		public TimeBasedVariable F
		{
			get{return f;}
		}
		public IModeTransitionVariables GetTransitionVariables(IMode m)
		{
			// Yields null when no transition to m was set.
			return (ModeTransitionVariables)variableMap[m];
		}
		
	}
}
