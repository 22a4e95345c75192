using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Pairs one customer with its demand over time. Material keeps at most one Demand per customer
	/// and adds later time points into the same DemandParameter.
	/// </summary>
	public class Demand
	{
		private Customer customer;
		private DiscreteParameter demand;

		public Customer Customer
		{
			get{ return customer; }
		}

		public DiscreteParameter DemandParameter
		{
			get{ return demand; }
		}

		/// <summary>
		/// Create a new order.
		/// </summary>
		/// <param name="customer">The customer who placed this order</param>
		/// <param name="demand">The demand of this order</param>
		public Demand(Customer customer, DiscreteParameter demand)
		{
			this.customer = customer;
			this.demand = demand;
		}

		/// <summary>
		/// Create a new order
		/// </summary>
		/// <param name="customer">The customer who placed this order</param>
		/// <param name="demandTime">The time of the demand.</param>
		/// <param name="demandQty">The quantity of this order.</param>
		public Demand(Customer customer, int demandTime, double demandQty)
		{
			// Starts the parameter with a single time point; Material.AddDemand adds points at
			// other times to it.
			DiscreteParameter dem = new DiscreteParameter(demandTime, demandQty);
			demand = dem;
			this.customer = customer;
		}
	}
}
