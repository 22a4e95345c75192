using System;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Common;
using System.Collections;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Material is an abstract class representing all the material in the system which can be classified 
	/// into Raw material, semi or finished material.
	/// Note: The demand for raw materials is consumption not demand.
	///		  The demand for semifinished he finished is sales.
	///
	/// </summary>
	public abstract class Material : IModelable
	{
		private string id;
		/// <summary>
		/// Defaults to one point at time 0 with value 0, so TotalStockBetween can be called without
		/// a given expected stock.
		/// </summary>
		private DiscreteParameter expectedStock = new DiscreteParameter(0, 0);
		private TimeBasedVariable inventory;
		private TimeBasedVariable allowanceVariable;

		/// <summary>
		/// -1 means unset; Construct treats any value of 0 or below as no safety stock.
		/// </summary>
		private double safetyStock = -1;
		private VariableType varType = VariableType.Integer;
		private bool pegging = false;
		private double inventoryCost = 1;


		/// <summary>
		/// Created on the first AddDemand. Until then GetDemands and GetCustomerDemand return null
		/// rather than an empty result.
		/// </summary>
		private Hashtable demand;
		private ArrayList consumer = new ArrayList();
		private ArrayList replenisher = new ArrayList();
		private double scaleFactor = 1;
		/// <summary>
		/// Shared by every material. Construct uses it in the shortfall and slack cost
		/// coefficients, so set it before constructing any material.
		/// </summary>
		private static double maximumInventoryCost;

        /// <summary>
        /// Must run before CopyAssignedValuesToVariables, because the inventory variable is only
        /// created here.
        /// </summary>
        public abstract void Construct();

        public double ScaleFactor
        {
            get
            {
                return scaleFactor;
            }
            set
            {
                scaleFactor = value;
            }
        }

        public static double MaximumInventoryCost
        {
            get
            {
                return maximumInventoryCost;
            }
            set
            {
                maximumInventoryCost = value;
            }
        }
        /// <summary>
        /// Default inventory cost is 1
        /// </summary>
        public double InventoryCost
        {
            get
            {
                return inventoryCost;
            }
            set
            {
                inventoryCost = value;
            }
        }


		#region Constructors

		/// <summary>
		/// Create a material with this id.
		/// </summary>
		/// <param name="id">ID of this material. Should be unique</param>
		public Material(string id)
		{
			this.id = id;
		}


		/// <summary>
		/// Creates a material with an id and initial inventory.
		/// </summary>
		/// <param name="id">The id of this material</param>
		/// <param name="expected">The expected inventory of this material. 
		/// This is normally satisfied by pre-existing orders.</param>
		public Material(string id, DiscreteParameter expected)
		{
			this.id = id;
			if(expected == null)
				this.expectedStock = new DiscreteParameter(0, 0);
			else
				this.expectedStock = expected;
		}

		#endregion

        #region public methods to set production variable

        /// <summary>
        /// Return the expected stock between startTime and endTime.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <returns></returns>
		public double TotalStockBetween(int startTime, int endTime)
		{
			return expectedStock.GetSumValueBetween(startTime, endTime);
		}

		/// <summary>
		/// Set if this has to be in bucket or single time resolution
		/// </summary>
		/// <param name="isCont">True = continuous, false = integer</param>
		public void SetContinuous(bool isCont)
		{
			this.varType = (isCont)?(VariableType.Continuous):(VariableType.Integer);
		}

		/// <summary>
		/// Set if this has to be in bucket or single time resolution
		/// </summary>
		/// <param name="isInteger">True = integer, false = continuous.</param>
		public void SetInteger(bool isInteger)
		{
			this.varType = (isInteger)?(VariableType.Integer):(VariableType.Continuous);
		}

		/// <summary>
		/// Add a consumption variable which contains the consumption rate and the variable.
		/// </summary>
		/// <param name="variable"></param>
		/// <param name="rate"></param>
		public void AddConsumptionVariable(TimeBasedVariable variable, double rate)
		{
			// The rate is applied per unit of the consuming variable when the material balance is
			// built.
			this.consumer.Add(new VariableDependency(rate, variable));
		}

		/// <summary>
		/// Add a replenishment variable.
		/// The rate has to be one. 
		/// To see why please read the background document.
		/// </summary>
		/// <param name="variable"></param>
		public void AddReplenishmentVariable(TimeBasedVariable variable)
		{
			// The rate is fixed at 1. SemiOrFinishedMaterial.Construct weights replenishment by (1
			// - ScrapRate) / ScaleFactor and does not read this rate.
			this.replenisher.Add(new VariableDependency(1, variable));
		}

		/// <summary>
		/// Returns all the consuming variables of this material
		/// </summary>
		/// <returns></returns>
		public VariableDependency[] GetConsumingVariables()
		{
			// Returns a copy, so callers cannot change the stored list.
			VariableDependency[] dependencies = new VariableDependency[consumer.Count];
			consumer.CopyTo(dependencies);
			return dependencies;
		}

		/// <summary>
		/// Returns all replinishing variables of this material
		/// </summary>
		/// <returns></returns>
		public VariableDependency[] GetReplenishingVariables()
		{
			VariableDependency[] dependencies = new VariableDependency[replenisher.Count];
			replenisher.CopyTo(dependencies);
			return dependencies;
		}
        #endregion

        #region Get/Set methods for demand points

		/// <summary>
		/// Add a new demand point to this material
		/// </summary>
		/// <param name="customer">The customer of this demand.</param>
		/// <param name="demand">The demand of this customer.</param>
		protected void AddDemand(Customer customer, DiscreteParameter demand) 
		{
			if(this.demand == null)
				this.demand = new Hashtable();

			// A Hashtable indexer gives null for a missing key. A second parameter for the same
			// customer throws here instead of replacing the first one; the (time, quantity)
			// overload merges instead.
			if (this.demand[customer] != null)
				throw new InvalidOperationException("This customer already exists: " + customer.ID + " Use the overloaded method to add new demand points to this customer");
			else
				this.demand.Add(customer,new Demand(customer, demand));
		}

		/// <summary>
		/// Add a new demand point to this material
		/// If there is already a demand for this customer it adds the new parameter to the old one.
		/// </summary>
		/// <param name="customer"></param>
		/// <param name="time"></param>
		/// <param name="quantity"></param>
		protected void AddDemand(Customer customer, int time, double quantity) 
		{
			if (this.demand == null)
				this.demand = new Hashtable();

			Demand demand = (Demand)this.demand[customer];
			if (demand == null) 
			{
				demand = new Demand(customer, time, quantity);
				this.demand.Add(customer,demand);	
			} 
			else 
			{
				try 
				{
					// If Add rejects a time that already holds a value with ArgumentException, the
					// quantity is summed into that value instead. For example, 5 at t=10 followed
					// by 3 at t=10 gives 8.
					demand.DemandParameter.Add(time, quantity);
				} 
				catch (ArgumentException) 
				{
					double oldValue = demand.DemandParameter.GetSumValueBetween(time, time); 
					demand.DemandParameter.ModifyValueAtTime(time, oldValue + quantity); 
				}
			}
		}

		/// <summary>
		/// Returns all the demands of this material.
		/// </summary>
		/// <returns></returns>
		protected Demand[] GetDemands()
		{
			// Returns null, not an empty array, when no demand was ever added.
			if (this.demand == null)
				return null;

			Demand[] all = new Demand[this.demand.Count];
			demand.Values.CopyTo(all, 0);
			
			return all;
		}
		
		/// <summary>
		/// Get demand of this customer
		/// </summary>
		/// <param name="c">the customer</param>
		/// <returns>The demand of this customer.</returns>
		protected Demand GetCustomerDemand(Customer c)
		{
			if (this.demand == null)
				return null;
			return (Demand)this.demand[c];
		}
        #endregion

		/// <summary>
		/// Get the unique ID of this material
		/// </summary>
		public string ID
		{
			get { return this.id; }
		}

		/// <summary>
		/// The safety stock in units which should be kept at ALL time.
		/// This number should only be used's within thew model. 
		/// But normally it is set to 0 for raw materials, but for semi or finished items
		/// larger values can be assigned.
		/// </summary>
		public double SafetyStock
		{
			get { return safetyStock; }
			set	{ safetyStock = value;}
		}

		/// <summary>
		/// Discrete or continuous for this material
		/// </summary>
		public VariableType UnitType
		{
			get { return varType; }
		}

		/// <summary>
		/// If true the pegging functions has to be executed.
		/// </summary>
		public bool Pegging
		{
			get { return pegging; }
			set { pegging = value; }
		}


		/// <summary>
		/// The inventory variable this material has.
		/// </summary>
		protected TimeBasedVariable InventoryVariable
		{
            get { return inventory; }
            set { inventory = value; }
		}
        /// <summary>
        /// The inventory variable this material has.
        /// </summary>
        
        public TimeBasedVariable GetInventoryVariable()
        {
            return inventory;
        }

		protected TimeBasedVariable AllowanceVariable
		{
            
			get { return allowanceVariable; }
			set { allowanceVariable = value; }
		}

        public TimeBasedVariable GetAllowanceVariable()
        {
            return allowanceVariable;
        }

	

		/// <summary>
		/// Returns the number of consumers of this material
		/// </summary>
		public int NumberOfConsumers
		{
			get 
			{
				VariableDependency[] consumers = GetConsumingVariables();
				if(consumers == null || consumers.Length == 0)
					return 0;
				else
					return consumers.Length;
			}
		}

		/// <summary>
		/// Returns the number of replinisher for this material.
		/// In most cases this is just 1, so the material is produced by one machine
		/// </summary>
		public int NumberOfReplenishers
		{
			get 
			{
                VariableDependency[] replenishers = GetReplenishingVariables();
				if(replenishers == null || replenishers.Length == 0)
					return 0;
				else
					return replenishers.Length;
			}
		}

		/// <summary>
		/// Requires Construct to have run, because inventory is null before that. The allowance
		/// variable is optional.
		/// </summary>
		public virtual void CopyAssignedValuesToVariables()
		{
			inventory.CopyAssignedValues();
            if(allowanceVariable != null)
			    allowanceVariable.CopyAssignedValues();
		}
		
	}
}
