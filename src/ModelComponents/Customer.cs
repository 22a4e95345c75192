/*
 * Holds a customer's id, a settable priority and a Hashtable that maps each Material to its
 * shipment TimeBasedVariable. Registering a shipment also hands that variable to the material's
 * AddConsumptionVariable with coefficient 1.0.
 */
#region using

using System.Collections;

using MideVio.Neo.Optimization.Variables;
#endregion

namespace MideVio.Neo.Optimization.ModelComponents
{
	public class Customer
	{
		#region fields

		private string id;
		private int priorityValue;
		
		private Hashtable shipments;
		#endregion
		
		public int PriorityValue
		{
			set
			{
                
				this.priorityValue=value;
			}
			get
			{
				return priorityValue;
			}
		}
        public string ID
        {
            get
            {
                return this.id;
            }
        }

		#region Constructors
		public Customer(string id)
		{
			shipments = new Hashtable();
			this.id = id;
		}
		public Customer(string id, int priority) : this(id)
		{
			this.priorityValue = priority;
		}

		#endregion
		
		public void AddMaterialShipmentVariable(Material material, TimeBasedVariable var)
		{
			// A material already in the table makes Hashtable.Add throw, before the material is
			// called.
			shipments.Add(material, var);
			material.AddConsumptionVariable(var, 1.0);
		}
		public TimeBasedVariable GetMaterialShipmentVar(Material material)
		{
			// An unregistered material gives null.
			return (TimeBasedVariable)shipments[material];
		}
	}
}
