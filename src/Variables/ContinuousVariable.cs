#region Using directives

using System;

using ILOG.Concert;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Common;

#endregion

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// The base class that is used for working with Cplex. 
	/// A variable must belong to only one optimizer based on
	/// the programming practice BaseType is different for each
	/// type of optimizer.
	/// </summary>
	public class ContinuousVariable : IVariable
	{
		private INumVar baseType;
		private double assignedValue;
		private bool isAssigned = false;

		#region Constructors
		
		/// <summary>
		/// Default bounds are [0, +infinity).
		/// </summary>
		public ContinuousVariable()
		{
			baseType = OptimizerFactory.Cplex.NumVar(0, ILOG.CPLEX.CplexI.Infinity);
		}		
		public ContinuousVariable(double lb, double ub)
		{
			// lb equal to ub is accepted, which fixes the variable at that value.
			if(ub<lb)
			{
				throw new System.ArgumentException("Upper bound cannot be lower than the lower bound: lb: " + lb.ToString() + ", ub: " + ub.ToString(), "lb: " + lb.ToString() + ", ub: " + ub.ToString());
			}
			baseType = OptimizerFactory.Cplex.NumVar(lb, ub);
		}
		#endregion

		#region IVariable Members
		/// <summary>
		/// The variable type. 
		/// </summary>
		public VariableType VariableType
		{
			get
			{
				return VariableType.Continuous;
			}
		}
		
		
		/// <summary>
		/// The underlying type. For CPLEX this property returns INumVar
		/// </summary>
		public INumVar UnderlyingType
		{
			get
			{
				return baseType;
			}
		}

		/// <summary>
		/// Replaces the upper bound of the beseType with ub, and replaces the lower bound
		/// of the baseType with lb.
		/// </summary>
		/// <param name="lb">Lower bound</param>
		/// <param name="ub">Upper bound</param>
		public void SetLimits(double lb, double ub)
		{
			// Validated before either bound is touched, so a rejected call leaves both bounds
			// unchanged.
			if(ub<lb)
			{
				throw new System.ArgumentException("Upper bound cannot be lower than the lower bound: lb: " + lb.ToString() + ", ub: " + ub.ToString(), "lb: " + lb.ToString() + ", ub: " + ub.ToString());
			}
			// Changes the bounds of the existing Concert variable rather than creating a new one,
			// so every reference to UnderlyingType sees the new limits.
			baseType.LB = lb;
			baseType.UB = ub;
		}
		
		/// <summary>
		/// Returns the current value of the variable. 
		/// </summary>
		/// <returns></returns>
		public double GetValue()
		{
			// The first call reads the solution and caches it. Later calls return the cached
			// value, even after a new solve.
			if (!IsValueAssigned)
			{
				try
				{
					CopyAssignedValue();
				}
				catch(Exception)
				{
					throw new System.InvalidOperationException("Value of the variable is not assigned and solver does not have the value of this variable any more.");
				}
			}
			return assignedValue;
		}		
		public bool IsValueAssigned
		{
			get
			{
				return isAssigned;
			}
		}

		/// <summary>
		/// Must run after a solve while the solver still holds this variable's value.
		/// </summary>
		public void CopyAssignedValue()
		{
			assignedValue = OptimizerFactory.Cplex.GetValue(baseType);
			isAssigned = true;
		}
		#endregion
	}
}
