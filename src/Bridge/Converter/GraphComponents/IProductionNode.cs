/*
 * Contract for a tree-shaped production node: a product id, operation and route id arrays,
 * sub-nodes created through AddSubNode, and route Nodes.
 */
using System;

namespace MideVio.Neo.Optimization.Bridge.Converter.GraphComponents
{
	public interface IProductionNode
	{
		string ProductId
		{
			get;set;
		}
		string[] OperationIds
		{
			get;set;
		}
		string[] RouteIds
		{
			get;
			set;
		}
		IProductionNode[] SubNodes{
			get;
		}
		Node[] RouteGraph
		{
			get;
		}
		IProductionNode AddSubNode();
		void AddRouteInformation(Node n);
	}
}
