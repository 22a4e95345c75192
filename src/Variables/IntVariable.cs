/*
 * Wraps a CPLEX integer variable created on the shared OptimizerFactory model and caches its
 * solved value. GetValue reads from the solver on first use and returns the cached value after
 * that, while CopyAssignedValue refreshes the cache.
 */
using System;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Bridge;
using ILOG.Concert;

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// Summary description for IntVariable.
	/// </summary>
	public class IntVariable: IVariable
	{
		IIntVar baseType;
		double assignedValue;
		bool isAssigned=false;

		/// <summary>
		/// creates a new variable in default bounds
		/// </summary>
		public IntVariable()
		{
			// Default bounds are 0 to Int32.MaxValue.
			baseType=OptimizerFactory.Cplex.IntVar(0,Int32.MaxValue);
		}

		public IntVariable(int lb,int ub)
		{
			if(ub<lb)
				throw new ArgumentException("Upper bound cannot be lower than the lower bound: lb: "+lb+", ub: "+ub,"lb: "+lb+", ub: "+ub);
			baseType=OptimizerFactory.Cplex.IntVar(lb,ub);
		}

		public VariableType VariableType
		{
			get{return VariableType.Integer;}
		}

		public ILOG.Concert.INumVar UnderlyingType
		{
			get{return baseType;}
		}

		public bool IsValueAssigned
		{
			get{return isAssigned;}
		}

		/// <summary>
		/// Rejects ub &lt; lb before touching the bounds, so a failed call leaves them unchanged.
		/// </summary>
		public void SetLimits(double lb,double ub)
		{
			if(ub<lb)
				throw new ArgumentException("Upper bound cannot be lower than the lower bound: lb: "+lb+", ub: "+ub,"lb: "+lb+", ub: "+ub);

			baseType.LB=lb;
			baseType.UB=ub;
		}

		public double GetValue()
		{
			// Any failure while reading from the solver is turned into an
			// InvalidOperationException.
			if(! IsValueAssigned)
				try
				{
					CopyAssignedValue();
				}
				catch(Exception)
				{
					throw new InvalidOperationException("Value of the variable is not assigned and solver does not have the value of this variable any more.");
				}
			return assignedValue;
		}

		public void CopyAssignedValue()
		{
			assignedValue =OptimizerFactory.Cplex.GetValue(baseType);
			isAssigned=true;
		}
	}
}
