using System;
using System.Collections;
using ILOG.CPLEX;
using MideVio.Neo.Optimization;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Bridge.Converter;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// This class represents a material.
	/// </summary>
	public abstract class PurchasableMaterial : Material
	{
		private ArrayList suppliers;
		private SupplierPreferenceType preference;
		

		/// <summary>
		/// Supplier preference defined by the user. 
		/// </summary>
		public SupplierPreferenceType SupplierPreference
		{
			get { return preference; }
		}
		public PurchasableMaterial(string id, SupplierPreferenceType type) : base(id)
		{
			suppliers = new ArrayList();
			preference = type;
		}

		public PurchasableMaterial(string id, SupplierPreferenceType type, DiscreteParameter expected) : base(id, expected)
		{
			suppliers = new ArrayList();
			preference = type;
		}

		public void AddSupplier(MaterialSupplier supplier)
		{
			this.suppliers.Add(supplier);
			// Registers the supplier's variable as a replenishment variable of this material.
			this.AddReplenishmentVariable(supplier.Variable);
		}

		/// <summary>
		/// Adds all the available suppliers for this material.
		/// This is the place for the SupplierFactory to inject the suppliers for this material
		/// </summary>
		/// <param name="suppliers"></param>
		public void AddSupplier(MaterialSupplier[] suppliers)
		{
			for (int i=0; i<suppliers.Length; i++)
				this.AddSupplier(suppliers[i]);
		}
		/// <summary>
		/// Returns an array of suppliers
		/// </summary>
		/// <returns></returns>
		public MaterialSupplier[] GetSuppliers()
		{
			MaterialSupplier[] ret = new MaterialSupplier[suppliers.Count];
			suppliers.CopyTo(ret);
			return ret;
		}

		/// <summary>
		/// Generates constraints for the supplier. Supplier constraint is really flexible. Even
		/// the user customized rules can be inserted into this part.
		/// 
		/// Currently, only supplier preferences are in use.
		/// </summary>
		protected void GenerateSupplierConstraints(bool generateSupplierConstraints)
		{
			Cplex cplex = OptimizerFactory.Cplex;
			ArrayList terms = new ArrayList();
			ArrayList coefficients = new ArrayList();
			
			#region Take the Inventory Variables as default objective terms

			// Inventory terms are added whether or not supplier terms are requested. Coefficient
			// example: InventoryCost 5 over a period of length 7200 gives 5*7200/3600 = 10.
			InventoryVariable.Reset();
			while (InventoryVariable.HasMoreElements)
			{
				terms.Add(InventoryVariable.NextVariable());
				coefficients.Add(InventoryCost*InventoryVariable.CurrentTimePeriod().Length/3600.0);
			}
			#endregion

			if (generateSupplierConstraints)
			{
				MaterialSupplier[] suppliers = this.GetSuppliers();
				
				
				// Only these two preferences add supplier terms. Any other preference leaves only
				// the inventory terms.
				if (this.preference == SupplierPreferenceType.Priority ||
					SupplierPreference == SupplierPreferenceType.PurchasingCost)
				{
					// Convert the preference to reference objective functions
					// Search for the max of preferences, in such a scaling purchasing cost makes sense
					double max = -1;
					// With no suppliers, max stays -1 and min stays Double.MaxValue, so the else
					// branch runs but adds nothing.
					double min = Double.MaxValue;
					for (int i=0; i<suppliers.Length;i++)
					{
						if(suppliers[i].PreferenceValue > max)
							max = suppliers[i].PreferenceValue;
						if(suppliers[i].PreferenceValue < min)
							min = suppliers[i].PreferenceValue;
					}

					// When all values are equal, including the single-supplier case, the scaling
					// below would divide by zero, so every supplier gets weight 1.
					if(max == min)
					{
						// if equal, no need to push anything, penalize all with 1
						for(int i=0; i<suppliers.Length; i++)
						{
							suppliers[i].Variable.Reset();
							// Any exception while enumerating is swallowed. Terms already added
							// for that supplier remain, and the next supplier is processed.
							try
							{
								while(suppliers[i].Variable.HasMoreElements)
								{
									terms.Add(suppliers[i].Variable.NextVariable());
									coefficients.Add(1.0);
								}
							}
							catch{}
						}
						
					}
					else
					{
						for (int i=0; i<suppliers.Length; i++)
						{
							suppliers[i].Variable.Reset();
							try
							{
								while(suppliers[i].Variable.HasMoreElements)
								{
									terms.Add(suppliers[i].Variable.NextVariable());
									// Maps preference values onto 1..10. With min 2 and max 6, a
									// value of 4 gives 1+9*2/4 = 5.5. Under PurchasingCost the
									// lowest value gets 1. Under Priority the scale is inverted,
									// so the highest value gets 1.
									if (this.preference == SupplierPreferenceType.PurchasingCost)
										coefficients.Add(1+9.0*(suppliers[i].PreferenceValue-min)/(max-min));
									else
										coefficients.Add(1+9.0*(max-suppliers[i].PreferenceValue)/(max-min)); // invert priorty to get the penalty
								}
									
							}
							catch{}
						}
					}
				}
			}

			// vars[i] pairs with coeffs[i], because every term added above is followed by exactly
			// one coefficient.
			IVariable[] vars = new IVariable[terms.Count];
			terms.CopyTo(vars);
			
			double[] coeffs = new double[coefficients.Count];
			coefficients.CopyTo(coeffs);

			Objective o = Optimizer.ObjectiveFunction;
			o.AddArrayTerms(vars, coeffs);
		}
	}
}
