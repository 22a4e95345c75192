/*
 * Wraps a Cplex semi-continuous variable, whose value is either 0 or within [lb, ub], and integer
 * unless the type is Continuous. CopyAssignedValue caches the solved value; it must follow a solve
 * and precede GetValue, which otherwise throws.
 */
using ILOG.Concert;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Bridge;

namespace MideVio.Neo.Optimization.Variables
{
	public class SemiContVariable:IVariable
	{
		private ISemiContVar baseType;
		private double assignedValue;
		private bool isValueAssigned=false;

		public SemiContVariable(VariableType t, double lb, double ub)
		{
			if(t==VariableType.Binary || t==VariableType.SemiContinuous) throw new System.ArgumentException("Semi-continuous variables cannot be of type VariableType.Binary or VariableType.SemiContinuous","ParameterType t");

			NumVarType nvt;

			// Bounds are checked before the variable is created in the shared Cplex instance, so a
			// bad pair creates nothing.
			if (ub<lb) throw new System.ArgumentException("Upper bound cannot be lower than the lower bound: lb: "+lb+", ub: "+ub, "lb: "+lb+", ub: "+ub);
			if (t==VariableType.Continuous) nvt=NumVarType.Float; else nvt=NumVarType.Int;

			baseType=OptimizerFactory.Cplex.SemiContVar(lb,ub,nvt);
		}

		public VariableType VariableType {get {return VariableType.SemiContinuous;}}

		public INumVar UnderlyingType {get {return baseType;}}

		public bool IsValueAssigned{get {return isValueAssigned;}}

		public void SetLimits(double lb, double ub)
		{
			if (ub<lb) throw new System.ArgumentException("Upper bound cannot be lower than the lower bound: lb: "+lb+", ub: "+ub,"lb: "+lb+", ub: "+ub);

			// SemiContLB is the lower bound that applies only when the variable is nonzero; zero
			// always stays allowed.
			baseType.SemiContLB=lb;
			baseType.UB=ub;
		}

		public double GetValue()
		{
			if (!IsValueAssigned) throw new System.InvalidOperationException("Value of the variable is not assigned. Call the CopyAssignedValue() method first");
			return assignedValue;
		}

		public void CopyAssignedValue()
		{
			assignedValue=OptimizerFactory.Cplex.GetValue(baseType);
			isValueAssigned=true;
		}
	}
}
