#region Using directives
using System;
#endregion

namespace MideVio.Neo.Optimization.Variables
{
	public class ContinuousParameter : TimeBasedParameter
	{
		#region Constructors
		public ContinuousParameter() : base()
		{
		}
		public ContinuousParameter(int time, double val) : base(time, val)
		{
		}
		#endregion
		/// <summary>
		/// Returns the value of the latest entry whose time is at or before the given time. With
		/// {0:5, 10:8}, time 7 gives 5 and time 10 gives 8.
		/// </summary>
		public double GetValueForTime(int time)
		{
			Reset();
			if(HasMoreElements)
			{
				Next();
				if(CurrentTime > time) throw new ArgumentException("The supplied time is lower than the first time parameter");
				Reset();
			}
			else
			{
				throw new System.InvalidOperationException("No elements exists in this TimeBasedParameter");
			}
			// Never returned as -1, because the check above guarantees the first entry qualifies.
			double returnValue = -1;
			while(HasMoreElements)
			{
				Next();
				if(time >= CurrentTime)
				{
					returnValue = CurrentValue;
				}
				else break;				
			}
			return returnValue;
		}
		
		/// <summary>
		/// Returns the minimum value of the times contained in the two time boundries, inclusively. e.g.
		///  GetMinValueBetween(10, 11) gets the minimum value of the value between time=10 and value at time=11, inclusive.
		/// </summary>
		/// <param name="startTime"></param>
		/// <param name="endTime"></param>
		/// <returns></returns>
		public double GetMinValueBetween(int startTime, int endTime)
		{
			Reset();
			// On an empty timeline this throws InvalidOperationException.
			Next();
			if(startTime<CurrentTime) throw new ArgumentException("The supplied time is lower than the first time parameter");
			if(startTime>endTime) throw new ArgumentException("startTime cannot be smaller than endTime");
			double returnValue = CurrentValue;
			while(true)
			{
				// Entries at or before startTime replace the running value, so the minimum starts
				// from the step in effect at startTime.
				if(CurrentTime <= startTime)
				{
					returnValue = CurrentValue;
				}
				if(startTime <= CurrentTime && endTime >= CurrentTime)
					returnValue = returnValue < CurrentValue ? returnValue : CurrentValue;
				if(endTime < CurrentTime) break;				
				if(!HasMoreElements) break;
				Next();
			}
			return returnValue;
		}
	}
}
