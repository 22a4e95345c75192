/*
 * Models one vertex of a directed graph whose edges are stored on both ends: each node keeps its
 * children and its parents in Hashtables keyed by ID. AddChild and RemoveChild also update the
 * child's parent table, so the two sides stay matched as long as only those methods change them. A
 * node also carries a tag string, a Period limit and a processed flag for code that walks the
 * graph.
 */
using System;
using System.Collections;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.Bridge.Converter.GraphComponents
{
	/// <summary>
	/// Summary description for Node.
	/// </summary>
	public class Node
	{
		private Hashtable children;

		private String id;

		/// a tag for coverting algorithm
		private String tag;

		private bool isProcessed;

		private Period limit;

		private Hashtable parents;

		public string ID
		{
			get{return id;}
		}

		public string Out
		{
			set{tag=value;}
			get{return tag;}
		}

		public Period Limit
		{
			set{limit=value;}
			get{return limit;}
		}

		public bool IsProcessed
		{
			set{isProcessed=value;}
			get{return isProcessed;}
		}
		
		/// <summary>
		/// Returns null rather than an empty array when there are no children; Parents below does
		/// the same.
		/// </summary>
		public Node[] Children
		{
			get
			{
				if(children.Count==0)
					return null;
				else
				{
					Node[] nodes=new Node[children.Count];
					children.Values.CopyTo(nodes,0);
					return nodes;
				}
			}
		}

		public Node[] Parents
		{
			get
			{
				if(parents.Count==0)
					return null;
				else
				{
					Node[] nodes=new Node[parents.Count];
					parents.Values.CopyTo(nodes,0);
					return nodes;

				}
			}
		}

		public Node(string id)
		{
			parents=new Hashtable();
			children=new Hashtable(3,0.75f);

			this.id=id;
			isProcessed=false;
		}

		/// <summary>
		/// Throws ArgumentException if a child with this ID is already present, whereas AddParent
		/// skips duplicates.
		/// </summary>
		public void AddChild(Node n)
		{
			children.Add(n.id,n);
			n.AddParent(this);
		}

		public Node GetChild(string id)
		{
			return (Node)children[id];
		}

		/// <summary>
		/// Checks direct children only, not deeper descendants.
		/// </summary>
		public bool ContainsNode(string id)
		{
			return children.ContainsKey(id);
		}

		public bool HasParent(string id)
		{
			return parents.ContainsKey(id);
		}

		public void RemoveChild(Node n)
		{
			children.Remove(n.id);
			n.RemoveParent(this);
		}

		public void RemoveChild(string c)
		{
			Node n=(Node)children[c];
			RemoveChild(n);
		}

		private void AddParent(Node n)
		{
			if(! parents.ContainsKey(n.ID))
				parents.Add(n.ID,n);
		}

		public void RemoveParent(Node n)
		{
			parents.Remove(n.ID);
		}
	}
}
