// Stand-in for the ILOG CPLEX solver class (namespace ILOG.CPLEX), which can't be had here: only the
// members the optimizer calls. The model is handed to Google OR-Tools' linear solver (SCIP) on
// Solve. It knows no licence key: RegisterLicense refuses every key.
using System;
using System.Collections.Generic;
using Google.OrTools.LinearSolver;
using ILOG.Concert;

namespace ILOG.CPLEX
{
	public class CplexI
	{
		public static double Infinity = double.PositiveInfinity;
	}

	public class Cplex
	{
		/// <summary>
		/// Marks the licence as held. Only the test assembly sees it; no key is valid otherwise.
		/// </summary>
		internal static bool LicenseHeld;

		public static void RegisterLicense(string key, int signature)
		{
			if (!LicenseHeld) throw new InvalidOperationException("The CPLEX licence key is not valid.");
		}

		public class Status
		{
			public static readonly Status Unknown = new Status("Unknown");
			public static readonly Status Feasible = new Status("Feasible");
			public static readonly Status Optimal = new Status("Optimal");
			public static readonly Status Infeasible = new Status("Infeasible");
			public static readonly Status Unbounded = new Status("Unbounded");
			public static readonly Status InfeasibleOrUnbounded = new Status("InfeasibleOrUnbounded");
			public static readonly Status Error = new Status("Error");

			private readonly string name;

			private Status(string name)
			{
				this.name = name;
			}

			public override string ToString()
			{
				return name;
			}
		}

		public enum IntParam { NodeFileInd, Threads, MIPEmphasis, MIPDisplay }
		public enum DoubleParam { TiLim, WorkMem, EpInt, EpGap }
		public enum StringParam { WorkDir }

		private readonly List<Var> vars = new List<Var>();
		private readonly List<Constraint> constraints = new List<Constraint>();
		private LinearExpr objective;
		private readonly Dictionary<object, object> parameters = new Dictionary<object, object>();
		private Dictionary<Var, double> values;
		private Status status = Status.Unknown;
		private bool ended;

		/// <summary>
		/// Every parameter is stored, but Solve reads only TiLim (in seconds, applied only below
		/// 1e9) and EpGap; the other values set here change nothing, whereas CPLEX applies each
		/// parameter to its run.
		/// </summary>
		public void SetParam(IntParam p, int value) { parameters[p] = value; }
		public void SetParam(DoubleParam p, double value) { parameters[p] = value; }
		public void SetParam(StringParam p, string value) { parameters[p] = value; }

		public INumVar NumVar(double lb, double ub) { return NewVar(lb, ub, false, false); }
		public IIntVar IntVar(int lb, int ub) { return NewVar(lb, ub, true, false); }
		public IIntVar BoolVar() { return NewVar(0, 1, true, false); }

		public ISemiContVar SemiContVar(double sclb, double ub, NumVarType type)
		{
			return NewVar(sclb, ub, type == NumVarType.Int, true);
		}

		private Var NewVar(double lb, double ub, bool isInteger, bool isSemiCont)
		{
			Var v = new Var(this, lb, ub, isInteger, isSemiCont);
			vars.Add(v);
			return v;
		}

		public void Delete(ICopyable var)
		{
			((Var)var).Deleted = true;
		}

		public INumExpr Sum(INumExpr a, INumExpr b) { return Sum(new INumExpr[] { a, b }); }
		public INumExpr Sum(INumExpr a, INumExpr b, INumExpr c) { return Sum(new INumExpr[] { a, b, c }); }
		public INumExpr Sum(INumExpr a, INumExpr b, INumExpr c, INumExpr d) { return Sum(new INumExpr[] { a, b, c, d }); }

		public INumExpr Sum(INumExpr[] terms)
		{
			LinearExpr result = new LinearExpr();
			foreach (INumExpr e in terms) result.Add(e, 1);
			return result;
		}

		public INumExpr Sum(double constant, INumExpr e)
		{
			LinearExpr result = LinearExpr.From(e);
			result.Constant += constant;
			return result;
		}

		public INumExpr Sum(INumExpr e, double constant) { return Sum(constant, e); }

		public INumExpr Prod(double factor, INumExpr e)
		{
			LinearExpr result = new LinearExpr();
			result.Add(e, factor);
			return result;
		}

		public INumExpr ScalProd(INumVar[] vars, double[] coefs)
		{
			LinearExpr result = new LinearExpr();
			for (int i = 0; i < vars.Length; i++) result.Add(vars[i], coefs[i]);
			return result;
		}

		public INumExpr ScalProd(double[] coefs, INumVar[] vars) { return ScalProd(vars, coefs); }

		/// <summary>Keeps lb &lt;= a - b &lt;= ub.</summary>
		private IConstraint Add(double lb, INumExpr a, INumExpr b, double ub)
		{
			LinearExpr e = LinearExpr.From(a);
			if (b != null) e.Add(b, -1);
			Constraint c = new Constraint(lb, e, ub);
			constraints.Add(c);
			return c;
		}

		private static LinearExpr Constant(double value)
		{
			LinearExpr e = new LinearExpr();
			e.Constant = value;
			return e;
		}

		public IConstraint AddEq(double a, INumExpr b) { return Add(0, Constant(a), b, 0); }
		public IConstraint AddEq(INumExpr a, INumExpr b) { return Add(0, a, b, 0); }
		public IConstraint AddLe(double a, INumExpr b) { return Add(double.NegativeInfinity, Constant(a), b, 0); }
		public IConstraint AddLe(INumExpr a, double b) { return Add(double.NegativeInfinity, a, Constant(b), 0); }
		public IConstraint AddLe(INumExpr a, INumExpr b) { return Add(double.NegativeInfinity, a, b, 0); }
		public IConstraint AddGe(double a, INumExpr b) { return Add(0, Constant(a), b, double.PositiveInfinity); }
		public IConstraint AddGe(INumExpr a, INumExpr b) { return Add(0, a, b, double.PositiveInfinity); }
		public IConstraint AddRange(double lb, INumExpr e, double ub) { return Add(lb, e, null, ub); }

		/// <summary>
		/// The sense is ignored and Solve always minimizes, whereas CPLEX builds the objective with
		/// the sense given. The returned Constraint has infinite bounds and is never added to the
		/// constraint list.
		/// </summary>
		public IObjective AddObjective(ObjectiveSense sense, INumExpr e)
		{
			objective = LinearExpr.From(e);
			return new Constraint(double.NegativeInfinity, objective, double.PositiveInfinity);
		}

		/// <summary>
		/// Builds an OR-Tools SCIP model from what was added and solves it. True when a solution
		/// exists.
		/// </summary>
		public bool Solve()
		{
			CheckNotEnded();
			values = null;
			Solver solver = Solver.CreateSolver("SCIP");
			if (solver == null)
			{
				status = Status.Error;
				return false;
			}
			Dictionary<Var, Variable> map = new Dictionary<Var, Variable>();
			foreach (Var v in vars)
			{
				if (v.Deleted) continue;
				double lb = Bound(v.LB), ub = Bound(v.UB);
				if (!v.IsSemiCont)
				{
					map[v] = v.IsInteger ? solver.MakeIntVar(lb, ub, "") : solver.MakeNumVar(lb, ub, "");
					continue;
				}
				// 0 or within [lb, ub]: lb * y <= x <= ub * y with a binary y.
				Variable x = v.IsInteger ? solver.MakeIntVar(0, ub, "") : solver.MakeNumVar(0, ub, "");
				Variable y = solver.MakeBoolVar("");
				Google.OrTools.LinearSolver.Constraint low = solver.MakeConstraint(0, double.PositiveInfinity, "");
				low.SetCoefficient(x, 1);
				low.SetCoefficient(y, -lb);
				if (!double.IsPositiveInfinity(ub))
				{
					Google.OrTools.LinearSolver.Constraint high = solver.MakeConstraint(double.NegativeInfinity, 0, "");
					high.SetCoefficient(x, 1);
					high.SetCoefficient(y, -ub);
				}
				map[v] = x;
			}
			bool infeasible = false;
			foreach (Constraint c in constraints)
			{
				double lb = c.Lb - c.Expr.Constant, ub = c.Ub - c.Expr.Constant;
				Google.OrTools.LinearSolver.Constraint oc = solver.MakeConstraint(Bound(lb), Bound(ub), "");
				bool hasTerm = false;
				foreach (KeyValuePair<Var, double> t in c.Expr.Terms)
				{
					if (t.Key.Deleted || t.Value == 0) continue;
					oc.SetCoefficient(map[t.Key], t.Value);
					hasTerm = true;
				}
				// A constraint with no variables left holds or not on its own.
				if (!hasTerm && (lb > 1e-6 || ub < -1e-6)) infeasible = true;
			}
			Google.OrTools.LinearSolver.Objective objectiveOut = solver.Objective();
			if (objective != null)
			{
				foreach (KeyValuePair<Var, double> t in objective.Terms)
					if (!t.Key.Deleted) objectiveOut.SetCoefficient(map[t.Key], t.Value);
				objectiveOut.SetOffset(objective.Constant);
			}
			objectiveOut.SetMinimization();
			if (infeasible)
			{
				status = Status.Infeasible;
				solver.Dispose();
				return false;
			}

			object limit;
			if (parameters.TryGetValue(DoubleParam.TiLim, out limit) && (double)limit < 1e9)
				solver.SetTimeLimit((long)((double)limit * 1000));
			MPSolverParameters solverParameters = new MPSolverParameters();
			object gap;
			if (parameters.TryGetValue(DoubleParam.EpGap, out gap))
				solverParameters.SetDoubleParam(MPSolverParameters.DoubleParam.RELATIVE_MIP_GAP, (double)gap);

			Solver.ResultStatus result = solver.Solve(solverParameters);
			switch (result)
			{
				case Solver.ResultStatus.OPTIMAL: status = Status.Optimal; break;
				case Solver.ResultStatus.FEASIBLE: status = Status.Feasible; break;
				case Solver.ResultStatus.INFEASIBLE: status = Status.Infeasible; break;
				case Solver.ResultStatus.UNBOUNDED: status = Status.Unbounded; break;
				case Solver.ResultStatus.NOT_SOLVED: status = Status.Unknown; break;
				default: status = Status.Error; break;
			}
			if (status == Status.Optimal || status == Status.Feasible)
			{
				// CPLEX returns an integer variable's value as found, which may sit off the
				// integer within the integrality tolerance; here such values come back rounded.
				values = new Dictionary<Var, double>();
				// Integer variables are reported at their integral value, as the solution means them.
				foreach (KeyValuePair<Var, Variable> m in map)
					values[m.Key] = m.Key.IsInteger ? Math.Round(m.Value.SolutionValue()) : m.Value.SolutionValue();
			}
			solver.Dispose();
			return values != null;
		}

		private static double Bound(double value)
		{
			if (value >= 1e20) return double.PositiveInfinity;
			if (value <= -1e20) return double.NegativeInfinity;
			return value;
		}

		public Status GetStatus()
		{
			return status;
		}

		public double GetValue(INumVar var)
		{
			CheckNotEnded();
			Var v = var as Var;
			if (v == null || v.Owner != this) throw new InvalidOperationException("The variable is not in this solver's model.");
			if (values == null) throw new InvalidOperationException("The solver has no solution.");
			double value;
			if (!values.TryGetValue(v, out value)) throw new InvalidOperationException("The variable is not in the solved model.");
			return value;
		}

		public void End()
		{
			ended = true;
			values = null;
			vars.Clear();
			constraints.Clear();
			objective = null;
		}

		private void CheckNotEnded()
		{
			if (ended) throw new InvalidOperationException("The solver was ended.");
		}
	}
}
