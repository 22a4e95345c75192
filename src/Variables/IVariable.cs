using MideVio.Neo.Optimization.Common;
using ILOG.Concert;

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// Wraps a Concert numeric variable or a constant. For constants UnderlyingType is null and
	/// SetLimits has no effect, so callers check for null before building expressions. GetValue is
	/// meaningful only after a solve, and CopyAssignedValue is what sets IsValueAssigned.
	/// </summary>
	public interface IVariable
	{
		/// <summary>
		/// Returns the type of the variable.
		/// </summary>
		VariableType VariableType{get;}

		/// <summary>
		/// returns the underlying ilog type on demand, if need arises you can have access
		/// over the underlying type.
		/// The IVariable wrapper sends null if type is a constant.
		/// </summary>
		INumVar UnderlyingType{get;}

		/// <summary>
		/// Returns true if value of the variable is known.
		/// </summary>
		bool IsValueAssigned{get;}
		
		/// <summary>
		/// Set variables upperbound and lowerbound if underlying type is not constant.
		/// </summary>
		/// <param name="lb">Lower bound</param>
		/// <param name="ub">Upper bound</param>
		void SetLimits(double lb, double ub);
		
		/// <summary>
		/// Retrieves UnderlyingType value if it is known.
		/// This is only available after Cplex runs and returns 
		/// </summary>
		double GetValue();
		
		/// <summary>
		/// Sets IsValueAssigned flag and stores the value internally.
		/// To use with another IVariable setValueassigned().
		/// </summary>
		void CopyAssignedValue();
	}
}
