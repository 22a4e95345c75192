/*
 * Describes one supplier of a purchasable material and owns its supply variable over the given
 * periods. Each constructor picks the variable kind and then registers the supplier with the
 * material through AddSupplier, so the variable exists before the material sees it.
 */
using System;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Summary description for MaterialSupplier.
	/// </summary>
	public class MaterialSupplier
	{
		private string supplierId;
		int leadTime=0;

		/// <summary>
		/// -1 means no value was given; the first constructor leaves minOrder and maxOrder at it.
		/// </summary>
		double minOrder=-1;
		double maxOrder=-1;
		double packQty=-1;
		double preference=-1;

		TimeBasedVariable sij;

		public string SupplierId
		{
			get{return supplierId;}
		}

		public int LeadTime
		{
			set{leadTime=value;}
			get{return leadTime;}
		}

		public double MinOrder
		{
			get{return minOrder;}
		}
		public double MaxOrder
		{
			get{return maxOrder;}
		}
		
		public double PackQty
		{
			get{return packQty;}
		}

		public double PreferenceValue
		{
			set{preference=value;}
			get{return preference;}
		}

		public TimeBasedVariable Variable
		{
			get{return sij;}
		}

		public MaterialSupplier(string id,TimePeriods[] timePeriods,PurchasableMaterial material,double packQty)
		{
			supplierId=id;
			this.packQty=packQty;

			sij=new TimeBasedVariable(timePeriods,VariableType.Continuous);

			material.AddSupplier(this);
		}

		public MaterialSupplier(string id,TimePeriods[] timePeriods,PurchasableMaterial material,double packQty,double minOrder,double maxOrder)
		{
			supplierId=id;
			this.packQty=packQty;
			this.minOrder=minOrder;
			this.maxOrder=maxOrder;

			// The Int32.MaxValue substitute reaches only the bounded variable created below; the
			// MaxOrder property keeps the value passed in.
			if(maxOrder<0)
				maxOrder=Int32.MaxValue;

			// With a pack quantity the variable is always continuous; otherwise it takes the
			// material's unit type unless the preference is Quota. Min and max bounds are passed
			// only when minOrder is positive and the preference is not Quota.
			if(packQty>0)
			{
				if(material.SupplierPreference==SupplierPreferenceType.Quota || minOrder<=0)
					sij=new TimeBasedVariable(timePeriods,VariableType.Continuous);
				else
					sij=new TimeBasedVariable(timePeriods,VariableType.Continuous,true,minOrder,maxOrder);
			}
			else
			{
				if(material.SupplierPreference==SupplierPreferenceType.Quota)
					sij=new TimeBasedVariable(timePeriods,VariableType.Continuous);
				else if(minOrder<=0)
					sij=new TimeBasedVariable(timePeriods,material.UnitType);
				else
					sij=new TimeBasedVariable(timePeriods,material.UnitType,true,minOrder,maxOrder);
			}
			
			material.AddSupplier(this);
		}
	}
}
