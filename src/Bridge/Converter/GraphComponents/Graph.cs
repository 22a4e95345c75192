/*
 * Keeps a set of Node objects in a Hashtable keyed by node ID, and can merge two such sets into a
 * new Graph. Nodes are shared, not copied, so links set up through Node stay in place after a
 * merge.
 */
using System;
using System.Collections;

namespace MideVio.Neo.Optimization.Bridge.Converter.GraphComponents
{
	/// <summary>
	/// Summary description for Graph.
	/// </summary>
	public class Graph
	{
		private Hashtable graph;

		public Graph()
		{
			graph=new Hashtable();
		}

		public Graph(Hashtable h)
		{
			graph=h;
		}

		/// <summary>
		/// Returns every stored node, not only those without parents, in Hashtable order; it
		/// returns null rather than an empty array when the graph is empty.
		/// </summary>
		public Node[] Roots
		{
			get
			{
				if(graph.Count==0)
					return null;
				else
				{
					Node[] nodes=new Node[graph.Count];
					graph.Values.CopyTo(nodes,0);
					return nodes;
				}
			}
		}

		public int Count
		{
			get{return graph.Count;}
		}

		public Node GetNode(string id)
		{
			return (Node)graph[id];
		}

		public void AddNode(Node n)
		{
			graph.Add(n.ID,n);
		}

		public bool ContainsNode(string id)
		{
			return graph.Contains(id);
		}

		/// <summary>
		/// Returns this same instance when g is null or empty; otherwise it builds a new graph
		/// holding both node sets, and Hashtable.Add throws ArgumentException if an ID occurs in
		/// both graphs.
		/// </summary>
		public Graph CombineGraphs(Graph g)
		{
			if(g==null||g.Roots==null||g.Roots.Length==0)
				return this;

			Graph grp=new Graph();

			Node[] roots=Roots;
			if(roots!=null)
			{
				for(int i=0;i<roots.Length;i++)
					grp.AddNode(roots[i]);
			}
			roots=g.Roots;

			for(int i=0;i<roots.Length;i++)
				grp.AddNode(roots[i]);

			return grp;
		}
	}
}
