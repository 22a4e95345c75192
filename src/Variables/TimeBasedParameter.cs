/*
 * Stores values keyed by integer time in a SortedList, which keeps them in ascending time order.
 * Subclasses walk the entries with one cursor shared by the instance: Reset, then Next before
 * reading CurrentTime or CurrentValue, since the cursor starts at -1.
 */
#region Using directives
using System.Collections;
#endregion

namespace MideVio.Neo.Optimization.Variables
{
	public abstract class TimeBasedParameter
	{
		protected SortedList timeLine;
		
		#region Constructors
		public TimeBasedParameter()
		{
			timeLine = new SortedList();
		}
		
		public TimeBasedParameter(int time, double val) : this()
		{
			Add(time, val);
		}
		#endregion

		public void Add(int time , double valueAtTime) 
		{
		   	// A time that is already present makes SortedList.Add throw; ModifyValueAtTime
		   	// replaces it instead.
		   	timeLine.Add( time , valueAtTime ) ;
		}
		protected bool RemoveValueAtTima(int time)
		{
            if (timeLine.ContainsKey(time))
            {
                timeLine.Remove(time);
                return true;
            }
            return false;
		}

        protected bool ModifyValueAtTime(int time, double valueAtTime)
		{
			if(timeLine.ContainsKey(time))
			{
				timeLine.Remove(time);
	            timeLine.Add(time, valueAtTime);
				return true;
			}
			return false;
		}
		
		#region cursor
		private int cursor = -1;
		protected void Reset()
		{
			cursor = -1;
		}
		protected bool HasMoreElements
		{
			get
			{
				// With three entries this is true while the cursor is -1, 0 or 1 and false at 2.
				return cursor < timeLine.Count - 1;
			}
		}
		protected void Next()
		{
			// Stepping past the end undoes the increment, so the cursor stays on the last entry
			// when this throws.
			if((cursor = cursor + 1) >= timeLine.Count) 
			{
				cursor--;
				throw new System.InvalidOperationException("No more elements exist");
			}
		}
		protected int CurrentTime
		{
			get
			{
				return (int)timeLine.GetKey(cursor);
			}
		}
		protected double CurrentValue
		{
			get
			{
				return (double)timeLine.GetByIndex(cursor);
			}
		}
		#endregion
		public int NumberOfElements
		{
			get
			{
				return timeLine.Count;
			}
		}
	}
}
