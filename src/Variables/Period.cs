using System;
using System.Collections;

namespace MideVio.Neo.Optimization.Variables
{	
	/// <summary>
	/// A half-open time span [start, end). Start equal to end is allowed and gives a zero-length
	/// period.
	/// </summary>
	public class Period
	{
		private int start;
		private int end;

		public int Length
		{
			// For example, (3600, 7200) has length 3600.
			get { return end-start; }
		}

		/// <summary>
		/// Create the period beginning at specified time(Inclusive) and ending at specified time(Exclusive)
		/// </summary>
		/// <param name="start"></param>
		/// <param name="end"></param>
		public Period(int start, int end)
		{
			if(start > end)
				throw new ArgumentException("start cannot be greater than end");
			this.start = start;
			this.end = end;
		}
		/// <summary>
		/// Returns the beginning of this time period
		/// </summary>
		public int StartTime
		{
			get { return start; }
		}

		/// <summary>
		/// Returns the end of this time period
		/// </summary>
		public int EndTime
		{
			get { return end; }
		}

		/// <summary>
		/// Intersects each period in the array with this Period
		/// </summary>
		/// <param name="prs"></param>
		/// <returns></returns>
		public Period[] Intersection(Period[] prs)
		{
			if(prs == null)
				return null;

			Period[] intersection = null;
			SortedList sorted = new SortedList();
			ArrayList intersectList = new ArrayList();
			int i;
			// Of periods with the same start, the longest is kept; it holds the others.
			for (i=0; i<prs.Length; i++)
				if (!sorted.ContainsKey(prs[i].StartTime) || ((Period)sorted[prs[i].StartTime]).EndTime < prs[i].EndTime)
					sorted[prs[i].StartTime] = prs[i];
			for (i=0; i<sorted.Count; i++)
			{
				Period other = (Period)sorted.GetByIndex(i);

				// When one period covers this one completely, only a copy of this is returned, and
				// any pieces gathered so far are dropped.
				if (this.StartTime >= other.StartTime && this.EndTime <= other.EndTime)
				{
					return new Period[] { new Period(this.StartTime, this.EndTime) };
				}
				else if ((other.StartTime >= this.StartTime && other.StartTime < this.EndTime) || (other.EndTime > this.StartTime && other.EndTime <= this.EndTime))
				{

					intersectList.Add(new Period(Math.Max(this.StartTime, other.StartTime), Math.Min(this.EndTime, other.EndTime)));
				}
			}

			// Returns null, not an empty array, when nothing overlaps.
			if(intersectList.Count==0)
				return null;
			
			intersection = new Period[intersectList.Count];
			intersectList.CopyTo(intersection);
			return intersection;
		}

		/// <summary>
		/// Returns the intersection of this Period object with another.
		/// The intersection is implemented by the equation :
		///		( Math.Max(this.start, p.start), Math.Min(this.end, p.end) )
		/// </summary>
		/// <param name="p1"></param>
		/// <returns></returns>
		public Period Intersection(Period p1)
		{
			Period[] p2 = this.Intersection(new Period[] { p1 });
			if(p2 == null)
				return null;
			
			return p2[0];
		}

		/// <summary>
		/// Intersects every period in the first array with periods of it's counterpart
		/// </summary>
		/// <param name="p"></param>
		/// <returns></returns>
		public static Period[] Intersection(Period[] prs, Period[] p)
		{
			if (prs == null || p == null || prs.Length == 0 || p.Length == 0)
				return null;

			ArrayList intersections = new ArrayList();
			for(int i=0; i<p.Length; i++)
			{
				Period[] i1 = p[i].Intersection(prs);
				if(i1 != null)
				{
					for (int j=0; j<i1.Length; j++)
					{
						intersections.Add(i1[j]);
					}
				}
			}

			if(intersections.Count == 0)
				return null;

			Period[] periods = new Period[intersections.Count];
			intersections.CopyTo(periods);
			return periods;
		}

		/// <summary>
		/// Extracts this array of periods from this Period
		/// </summary>
		/// <param name="periods"></param>
		/// <returns></returns>
		public Period[] Difference(Period[] periods)
		{
			if(periods == null)
				return new Period[] { this };
			
			ArrayList difference = new ArrayList();
			// p marks the start of the next uncovered stretch. The periods are expected in order
			// of start time, because the break below stops at the first one starting at or after
			// EndTime.
			int p = StartTime;

			for (int i=0; i<periods.Length;i++)
			{
				if(periods[i].EndTime < StartTime)
				{
					continue; // there's no potential intersection!
				}
				if(periods[i].StartTime >= this.EndTime)
				{
					break;
				}
				if(periods[i].StartTime <= p)
				{
					p = Math.Max(p, periods[i].EndTime); // update the new starting, never backwards
					continue; // take the next period
				}

				// For example, this (0, 100) minus (10, 20) and (50, 60) gives (0, 10), (20, 50)
				// and (60, 100).
				difference.Add(new Period(p, Math.Min(periods[i].StartTime, EndTime)));
				p = periods[i].EndTime;
			}

			// add the remainder of the resulting section, if it exists
			if(p < EndTime)
				difference.Add(new Period(p, EndTime));

			// Null means the given periods cover this one completely.
			if (difference.Count == 0)
				return null;

			Period[] pars = new Period[difference.Count];
			difference.CopyTo(pars);
			return pars;
		}

		/// <summary>
		/// Recursive call for the Combine method.
		/// </summary>
		/// <param name="list"></param>
		/// <param name="period"></param>
		/// <returns></returns>
		private ArrayList CombinePeriods(ArrayList list, Period period)
		{
			bool merged = false;
			for (int i=0; i<list.Count; i++)
			{
				Period p = (Period)list[i];
				// Touching periods count as overlapping, so (0, 10) and (10, 20) merge into (0,
				// 20).
				if(period.EndTime >= p.StartTime && period.StartTime <= p.EndTime)
				{
					list.RemoveAt(i);
					Period p1 = new Period(Math.Min(p.StartTime, period.StartTime), Math.Max(p.EndTime, period.EndTime));
					this.CombinePeriods(list, p1);
					// The merged period is added by the recursive call, so the original must not
					// be added again.
					merged = true;
				}
			}
			if(merged == false)
				list.Add(period);
			return list;
		}

		/// <summary>
		/// Combine this period with the period in the array. If there is any overlapping region
		/// the new Periods in the array will have minimum start and maximum end time;
		/// </summary>
		/// <param name="per"></param>
		/// <returns></returns>
		public Period[] Combine(Period[] per)
		{

			if(per == null || per.Length == 0)
				return new Period[] { this };
			
			ArrayList made;

			made = new ArrayList();
			for (int i=0; i<per.Length; i++)
				made.Add(per[i]);

			made = this.CombinePeriods(made, this);

			if (made.Count == 0)
				return null;

			per = new Period[made.Count];
			// The output is ordered by start time.
			SortedList sort = new SortedList();
			for (int i=0; i<made.Count; i++)
				sort.Add(((Period)made[i]).StartTime, made[i]);
			
			sort.Values.CopyTo(per, 0); // sorting list the copying the time periods into the new array
			return per;
		}

		/// <summary>
		/// Combines the two periods by taking all the intersecting parts of both.
		/// </summary>
		/// <param name="p1"></param>
		/// <param name="p2"></param>
		/// <returns></returns>
		public static Period[] Combine(Period[] p1, Period[] p2)
		{
			// If either side is null or empty, the other is returned as is, possibly null.
			if(p1 == null || p1.Length == 0)
				return p2;

			if(p2 == null || p2.Length == 0)
				return p1;

			for (int i=0; i<p2.Length; i++)
				p1 = p2[i].Combine(p1);

			return p1;
		}
	}
}
