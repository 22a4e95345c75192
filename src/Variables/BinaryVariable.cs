#region Using directives

using System;

using ILOG.Concert;

using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Common;

#endregion

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// Binary (0/1) decision variable created on the shared Cplex instance. Once its solved value
	/// has been read, the value is cached here.
	/// </summary>
	public class BinaryVariable : IVariable
	{
		private IIntVar baseType;
		private double assignedValue;
		private bool isAssigned = false;
		
		#region Constructors
		public BinaryVariable()
		{
			baseType = OptimizerFactory.Cplex.BoolVar();
			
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
				return VariableType.Binary;
			}
		}
		
		
		/// <summary>
		/// The underlying type (e.g., INumVar according to the language you're using (C#, Java, C++). 
		/// </summary>
		public INumVar UnderlyingType
		{
			get
			{
				return baseType;
			}
		}

		/// <summary>
		/// Limits cannot be set on a binary variable; always throws NotSupportedException.
		/// </summary>
		/// <param name="lb">Lower bound</param>
		/// <param name="ub">Upper bound</param>
		public void SetLimits(double lb, double ub)
		{
			throw new System.NotSupportedException("You cannot set limits on a binary variable");
		}

		/// <summary>
		/// Returns the current value of the variable. 
		/// </summary>
		/// <returns></returns>
		public double GetValue()
		{
			// The first call reads the solution and caches it. Later calls return the cached
			// value, even if the model is solved again.
			if (!IsValueAssigned)
			{
				try
				{
					CopyAssignedValue();
				}
				catch(Exception)
				{
					// Any failure to read from the solver is reported as this one exception type.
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
		/// Must run while the solver still holds a solution containing this variable.
		/// </summary>
		public void CopyAssignedValue()
		{
			assignedValue = OptimizerFactory.Cplex.GetValue(baseType);
			isAssigned = true;
		}


		#endregion
	}
}
