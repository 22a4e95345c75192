using System;
using System.Collections;

namespace MideVio.Neo.Optimization.Bridge.Converter.GraphComponents
{
	/// <summary>
	/// Represents a production graph for the optimizer. This instance takes care of the traversal
	/// issues of the graph for load balancing and any other optimization bound.
	/// 
	/// Produced by the converter utility class.
	/// </summary>
	public class ProductionGraph
	{
		private ArrayList roots;

		/// <summary>
		/// Initiates an empty production graph
		/// </summary>
		public ProductionGraph()
		{
			roots = new ArrayList();
		}
		/// <summary>
		/// Returns the root nodes as IProductionNode objects
		/// </summary>
		public IProductionNode[] Roots
		{
			get
			{
				// Returns a copy, so changing the returned array does not change the graph.
				IProductionNode[] ret = new IProductionNode[roots.Count];
				roots.CopyTo(ret);
				return ret;
			}
		}

		/// <summary>
		/// Adds an new IProductionNode as the root of this graph
		/// </summary>
		/// <returns></returns>
		public IProductionNode AddRoot()
		{
			// The new root has no ProductId until the caller sets it.
			PNode n = new PNode();
			roots.Add(n);
			return n;
		}

		/// <summary>
		/// Returns the first node whose ProductId equals materialId, or null.
		/// </summary>
		public IProductionNode FindNode(string materialId)
		{
			//Search the roots first
			for (int i=0; i<roots.Count;i++)
			{
				IProductionNode n = (IProductionNode)roots[i];
				// Every root must have its ProductId set before searching. A null one here throws
				// NullReferenceException, unlike the null check used for sub nodes.
				if (n.ProductId.Equals(materialId))
					return n;
			}

			// not found in the first level. Traverse the graph
			Stack list = new Stack();
			for (int i=0; i<roots.Count; i++)
			{
				IProductionNode n = (IProductionNode)roots[i];
				// SubNodes returns null rather than an empty array when there are no children,
				// hence both checks.
				if(n.SubNodes != null && n.SubNodes.Length > 0)
					list.Push(n);
			}

			while(list.Count>0)
			{
				IProductionNode n = (IProductionNode)list.Pop();
				//Since this node expanded, continue to search the sub nodes
				IProductionNode[] subNodes = n.SubNodes;
				for (int i=0; i<subNodes.Length; i++)
				{
					if (subNodes[i].ProductId != null && subNodes[i].ProductId.Equals(materialId))
						return subNodes[i];
					if(subNodes[i].SubNodes != null && subNodes[i].SubNodes.Length > 0)
						list.Push(subNodes[i]);
				}
			}

			return null;
		}
	}

	#region PNode
	/// <summary>
	/// Internal Implementation of the IProductionNode.
	/// </summary>
	internal class PNode : IProductionNode
	{
		private string outMat;
		private string[] operations;
		private string[] routes;
		private ArrayList routeGraphPart;
		private ArrayList subs;
		private ArrayList parents;

		public PNode()
		{
			subs = new ArrayList(10);
			parents = new ArrayList(5);
			routeGraphPart = new ArrayList(3);
		}

		public PNode(string material) : this()
		{
			outMat = material;
		}

		/// <summary>
		/// Returns the material id in this node
		/// </summary>
		public string ProductId
		{
			get { return outMat; }
			set { outMat = value; }
		}

		/// <summary>
		/// Returns the operation for the material in this node
		/// </summary>
		public string[] OperationIds
		{
			get
			{
				// An empty array is reported as null, the same as an unset one.
				if(operations == null || operations.Length == 0)
					return null;
				return operations;
			}
			set { operations = value; }
		}

		/// <summary>
		/// Returns the route part for the material in this node.
		/// That means, routes that produces this material at this node are returned in a string array.
		/// </summary>
		public string[] RouteIds
		{
			get 
			{
				if (routes == null || routes.Length == 0)
					return null;

				return routes;
			}
			set { routes = value; }
		}

		/// <summary>
		/// Returns the sub material for this node
		/// </summary>
		public IProductionNode[] SubNodes
		{
			get
			{
				// Returns null instead of an empty array, so callers must check for null.
				if(subs.Count == 0)
					return null;

				IProductionNode[] nodes = new IProductionNode[subs.Count];
				subs.CopyTo(nodes);
				return nodes;
			}
		}

		/// <summary>
		/// Returns the parents of this material.
		/// if there is no parent, this material is one of the root materials.
		/// </summary>
		public IProductionNode[] ParentNodes
		{
			get
			{
				if(parents.Count == 0)
					return null;

				IProductionNode[] nodes = new IProductionNode[parents.Count];
				parents.CopyTo(nodes);
				return nodes;
			}
		}

		/// <summary>
		/// Returns the flow graph part that produces this material in this node.
		/// </summary>
		public Node[] RouteGraph
		{
			get 
			{
				if(routeGraphPart.Count == 0)
					return null;
				
				Node[] ret = new Node[routeGraphPart.Count];
				routeGraphPart.CopyTo(ret);
				return ret;
			}
		}

		/// <summary>
		/// Adds an empty node, returns it also. You should fill it with appropiate information.
		/// </summary>
		/// <returns></returns>
		public IProductionNode AddSubNode()
		{
			PNode node = new PNode();
			subs.Add(node);
			// Links both directions, so ParentNodes of the child includes this node.
			node.parents.Add(this);
			return node;
		}

		public void AddRouteInformation(Node n)
		{
			routeGraphPart.Add(n);
		}
	}
	#endregion
}
