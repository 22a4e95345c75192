/*
 * Represents one node in a pegging graph of work orders, linked to parents and children and tied
 * to an optimizer variable. The shared Pegging object supplies the transfer variable between two
 * nodes' variables. Together the methods tell how much of this node's quantity goes to each
 * parent, both as solver results and as allocations recorded by callers.
 */
using System;
using System.Collections;
using MideVio.Neo.Optimization.ModelComponents;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Exceptions;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.ModelData;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
	internal class WorkOrderNode
	{
		#region constructor
		public WorkOrderNode(Pegging pegging)
		{
			this.pegging = pegging;
			// Links are held in SortedLists keyed by an int, each value an ArrayList of nodes
			// sharing that key. Lookups walk them in ascending key order, then in insertion order.
			this.children = new SortedList();
			this.parents = new SortedList();
			this.allocationTable = new Hashtable(); 
		}
		#endregion
		#region private members
		private SortedList children;
		private SortedList parents;
		private Hashtable allocationTable;
		private IVariable variable;
		private Pegging pegging;
		#endregion
		#region public properties
		public SortedList Children 
		{
			get 
			{
			
				return children;
			}

		}
		public SortedList Parents
		{
			get { return parents;}
		}
		public IVariable Variable 
		{
			get 
			{
				return variable;
			}
			set 
			{
				this.variable = value;
			}
		}
		#endregion
		#region public methods
		public void AddChild(WorkOrderNode child, int key)
		{
			ArrayList nodes = null;
			if(children.ContainsKey(key)) nodes = (ArrayList)children[key];
			else
			{
				nodes = new ArrayList();
				children.Add(key, nodes);
			}
			nodes.Add(child);
		}

		public void AddParent(WorkOrderNode parent, int key)
		{
			ArrayList nodes = null;
			if(parents.ContainsKey(key)) nodes = (ArrayList)parents[key];
			else
			{
				nodes = new ArrayList();
				parents.Add(key, nodes);
			}
			nodes.Add(parent);
		}
		/// <summary>
		/// Variable must be assigned before this is called.
		/// </summary>
		public double GetTotalQuantity()//total
		{
			return this.variable.GetValue();
		}
		/// <summary>
		/// Sums, rounded to four decimals, the transfer from each parent that comes before the
		/// given one. With parents 1:[A] and 2:[B,C], asking for C gives round(A→this) +
		/// round(B→this). If the parent is absent, every parent is summed.
		/// </summary>
		public double GetPreviousCumulative(WorkOrderNode parent)//quantity allocated before this node
		{
			double quantity = 0;
			bool found = false;
			for (int i = 0; i < parents.Count; i++)
			{
				ArrayList nodes = (ArrayList)parents.GetByIndex(i);
				for (int j = 0; j < nodes.Count; j++)
				{
					WorkOrderNode node = (WorkOrderNode)nodes[j];
					if (parent.Equals(node))
					{ 
						found = true;
						break;
					}
					quantity += Math.Round(this.pegging.GetTransferVariable(node.variable, this.variable).GetValue(),4);
				}
				if (found) { break; }
			}
			return quantity;
		}
		public double GetAllocationBy(WorkOrderNode parent)
		{
			if(allocationTable.ContainsKey(parent)) return (double)allocationTable[parent];
			return 0;
		}
		/// <summary>
		/// Allocations from the same parent add up. Allocating 3 and then 2 stores 5.
		/// </summary>
		public void Allocate(double quantity, WorkOrderNode parent)
		{
			double tempQuantity = 0;
			if (allocationTable.ContainsKey(parent))
			{
				tempQuantity = (double)allocationTable[parent];
				allocationTable.Remove(parent);
			}
			tempQuantity += quantity;
			allocationTable.Add(parent, tempQuantity);
		}
		/// <summary>
		/// Returns int.MinValue when the node is not among the parents.
		/// </summary>
		public int GetParentKey(WorkOrderNode parent) 
		{
			int key = int.MinValue;
			bool found = false;
			for (int i = 0; i < parents.Count; i++ )
			{
				ArrayList nodes = (ArrayList)parents.GetByIndex(i);
				for (int j = 0; j < nodes.Count; j++)
					if (parent.Equals(nodes[j]))
					{
						key = (int)parents.GetKey(i);
						found = true;
						break;
					}
				if (found) { break; }
			}
			return key;
		}
		#endregion
	}
}
