/*
 * Represents a production step whose batch variable is created over its validity periods in the
 * output's unit type and registered as a replenishment of the output material. Each input added
 * later registers the same variable as a consumption of that input at a per-batch rate.
 */
using System;
using System.Collections;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Summary description for Operation.
	/// </summary>
	public class Operation
	{
		private TimeBasedVariable Btj;

		private string id;
		private double operationTime;

		/// <summary>
		/// holds the output matioal
		/// </summary>
		private Material outputMaterial;

		/// <summary>
		/// holds the mateials consumed by this operation
		/// </summary>
		private ArrayList consumption;

		/// <summary>
		/// Holds the base Batch quantity
		/// </summary>
		private double baseQty;

		/// <summary>
		/// Holds the hr ratio
		/// </summary>
		private int hr;

		public Material OutputMaterial
		{
			get{return outputMaterial;}
		}


		public double OperationTime
		{
			get
			{
				return operationTime;
			}
			set
			{
				operationTime = value;
			}
		}

		public TimeBasedVariable B
		{
			get{return Btj;}
		}

		public string ID
		{
			get{return id;}
		}

		public double BaseQuantity
		{
			set{baseQty=value;}
			get{return baseQty;}
		}
		public int HRQuantity
		{
			set{hr=value;}
			get{return hr;}
		}

		public Operation(string id,TimePeriods[] validityTime,Material output)
		{
			this.id=id;

			this.outputMaterial=output;

			this.consumption=new ArrayList(4);

			Btj=new TimeBasedVariable(validityTime,output.UnitType);
			output.AddReplenishmentVariable(Btj);
		}

		public Operation(string id,TimePeriods[] validityTime,Material output,int operationTime):this(id,validityTime,output)
		{
			this.operationTime=operationTime;
		}


		public void AddInputMaterial(Material m,double qty)
		{
			this.consumption.Add(new MaterialInput(m,qty));
			// The rate is fixed when the input is added, so BaseQuantity must be set first: 10
			// units with a base of 5 give a rate of 2, and without a positive base the raw
			// quantity is the rate.
			if(BaseQuantity>0)
				m.AddConsumptionVariable(Btj,qty/BaseQuantity);
			else
				m.AddConsumptionVariable(Btj,qty);
		}

		/// <summary>
		/// Returns a new array, so callers cannot change the stored list through it.
		/// </summary>
		public MaterialInput[] GetInputMaterials()
		{
			MaterialInput[] lConsumption=new MaterialInput[this.consumption.Count];
			this.consumption.CopyTo(lConsumption);
			return lConsumption;
		}
	}
}
