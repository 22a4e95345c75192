/*
 * Exposes customer and order ids with a time-based variable Bi.
 */
using MideVio.Neo.Optimization.Variables;


namespace MideVio.Neo.Optimization.ModelComponents
{
	public interface IOrderDecomposition
	{
		string CustomerId{get;}
		string OrderId{get;}
		TimeBasedVariable Bi{get;}
	}
}
