/*
 * Links a customer id to a PriorityType, which is None when unset.
 */
namespace MideVio.Neo.ModelData
{
	public class Customer
	{
		public string CustomerId { get; set; }
		public PriorityType Priority { get; set; }
	}
}
