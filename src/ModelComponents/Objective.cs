/*
 * Collects weighted variables from model components and, on Construct, adds their weighted sum as
 * the minimized CPLEX objective. Terms are keyed by the variable, so adding the same variable
 * twice sums its coefficients: 2 then 3 give 5.
 */
using System;
using MideVio.Neo.Optimization.Variables;
using ILOG.Concert;
using ILOG.CPLEX;
using System.Collections;
using MideVio.Neo.Optimization.Bridge;

namespace MideVio.Neo.Optimization.ModelComponents
{
	public class Objective:MideVio.Neo.Optimization.ModelComponents.IModelable
	{
		private string id;

		private Hashtable termCollection;

		public string ID
		{
			get{return id;}
		}

		public Objective()
		{
			id="ObjectiveFunction";
			termCollection=new Hashtable();
		}

		public void AddTerm(IVariable variable,double coefficient) {
			
			if(termCollection.ContainsKey(variable))
			{
				Term t=(Term)termCollection[variable];
				t.Coefficient+=coefficient;
			}
			else
			{
				Term t=new Term(variable,coefficient);
				termCollection.Add(variable,t);
			}
		}

		/// <summary>
		/// Pairs entries by index, so coefficients must be at least as long as variables.
		/// </summary>
		public void AddArrayTerms(IVariable[] variables,double[] coefficients) {
			for(int i=0;i<variables.Length;i++)
				AddTerm(variables[i],coefficients[i]);
		}

		public void Construct()
		{
			INumVar[] vars=new INumVar[termCollection.Count];
			double[] coefficients=new double[termCollection.Count];
			
			Term[] terms=new Term[termCollection.Count];
			termCollection.Values.CopyTo(terms,0);

			for(int i=0;i<terms.Length;i++)
			{
				vars[i]=terms[i].Variable.UnderlyingType;
				coefficients[i]=terms[i].Coefficient;
			}

			Cplex planningModel=OptimizerFactory.Cplex;

			planningModel.AddObjective(ObjectiveSense.Minimize,planningModel.ScalProd(vars,coefficients));
			// The table is dropped after use, so Construct must be the last call: any later
			// AddTerm or Construct call meets a null table.
			termCollection=null;
		}
		public void CopyAssignedValuesToVariables()
		{}
	
		private class Term
		{
			IVariable var;
			double coef;

			public Term(IVariable variable,double coefficient)
			{
				var=variable;
				coef=coefficient;
			}

			public IVariable Variable
			{
				get{return var;}
			}

			public double Coefficient
			{
				get{return coef;}
				set{coef=value;}
			}
		}
	}
}
