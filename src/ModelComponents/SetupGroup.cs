/*
 * Holds a setup group's ID, its operations, its idle change times, and its changeover times to
 * other groups keyed by their ID.
 */
using System;
using System.Collections;

namespace MideVio.Neo.Optimization.ModelComponents
{
	public class SetupGroup
	{
		private Hashtable transition;
		private ArrayList operations;
		private string id;
		private double toIdle;
		private double fromIdle;

		public string ID
		{
			get {return id;}
		}

		public double ToIdle
		{
			get {return toIdle;}
			set {toIdle=value;}
		}

		public double FromIdle
		{
			get {return fromIdle;}
			set {fromIdle=value;}
		}

		public SetupGroup(string key)
		{
			id=key;
			transition=new Hashtable();
			operations=new ArrayList();

		}

		public void AddTransition(SetupGroup sg, double duration)
		{

			// Hashtable.Add throws ArgumentException if a transition to that group ID already
			// exists.
			transition.Add(sg.ID, duration);

		}

		/// <summary>
		/// The same ID gives toIdle plus fromIdle. A missing transition yields null, and unboxing
		/// it to double throws NullReferenceException.
		/// </summary>
		public double GetTransitionTime(SetupGroup sg)
		{
			if (this.ID.Equals(sg.ID)) 
				return (toIdle+fromIdle);
			else
				return (double)transition[sg.ID];
		}

		public void AddOperation(Operation op)
		{

			operations.Add(op);

		}

		public Operation[] GetOperations()
		{
			Operation[] ops=new Operation[operations.Count];
			for (int i=0; i<ops.Length; i++) ops[i]=(Operation)operations[i];

			return ops;
		}
	}
}
