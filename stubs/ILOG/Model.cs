// Stand-in for the CPLEX Concert model objects: variables, linear expressions with a constant
// term, constraints and the objective, as Cplex.cs keeps them for Google OR-Tools.
using System.Collections.Generic;
using ILOG.Concert;

namespace ILOG.CPLEX
{
	/// <summary>A linear expression: sum of coefficient * variable plus a constant.</summary>
	internal class LinearExpr : INumExpr
	{
		internal readonly Dictionary<Var, double> Terms = new Dictionary<Var, double>();
		internal double Constant;

		internal static LinearExpr From(INumExpr e)
		{
			LinearExpr result = new LinearExpr();
			result.Add(e, 1);
			return result;
		}

		internal void Add(INumExpr e, double factor)
		{
			if (e is Var v)
				AddTerm(v, factor);
			else
			{
				LinearExpr le = (LinearExpr)e;
				foreach (KeyValuePair<Var, double> t in le.Terms) AddTerm(t.Key, t.Value * factor);
				Constant += le.Constant * factor;
			}
		}

		private void AddTerm(Var v, double coef)
		{
			double old;
			Terms.TryGetValue(v, out old);
			Terms[v] = old + coef;
		}
	}

	/// <summary>A variable of one solver: continuous, integer, binary or semi-continuous.</summary>
	internal class Var : IIntVar, ISemiContVar
	{
		internal readonly Cplex Owner;
		internal readonly bool IsInteger;
		internal readonly bool IsSemiCont;
		internal bool Deleted;

		internal Var(Cplex owner, double lb, double ub, bool isInteger, bool isSemiCont)
		{
			Owner = owner;
			LB = lb;
			UB = ub;
			IsInteger = isInteger;
			IsSemiCont = isSemiCont;
		}

		public double LB { get; set; }
		public double UB { get; set; }
		public double SemiContLB { get { return LB; } set { LB = value; } }
	}

	/// <summary>lb &lt;= expression &lt;= ub.</summary>
	internal class Constraint : IConstraint, IObjective
	{
		internal readonly double Lb;
		internal readonly LinearExpr Expr;
		internal readonly double Ub;

		internal Constraint(double lb, LinearExpr expr, double ub)
		{
			Lb = lb;
			Expr = expr;
			Ub = ub;
		}
	}
}
