using System;
using System.Collections;
using MideVio.Neo.Optimization.Exceptions;

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// TimePattern contains a sequence of time points which are designed to form a set of contiguous intervals. The time points
	/// are instances of System.Int32 that represent minutes from the instance of the System.DateTime at which they are to
	/// be applied.
	/// </summary>
	/// <example> For a variable that has a time span of one day from January 1st, 2004 00:00:00.000 GMT to January 2nd, 2004 00:00:00.000 GMT
	/// if you want to create 24 variables, one for each hour, within this time interval, your <see cref="TimePattern"/> instance will contain
	/// 25 time points.
	/// <code>
	/// 0, 60, 120, 180, 240, 300, 360, 420, 480, 540, 600, 660, 720, 780, 840, 900, 960, 1020, 1080, 1140, 1200, 1260,1320, 1380, 1440
	/// </code>
	/// </example>
	/// <remarks>Time points are instances of the Int32 structure that represent minutes. The Int32 in Time Pattern are stored in 
	/// arrays that represent a sequence intervals.
	/// </remarks>
	public class TimePattern
	{
		/// <summary>
		/// Each entry is one ascending int[] of points keyed by its first point, so intervals stay
		/// in time order. Entries never overlap or touch: AddTimePoints rejects a shared endpoint.
		/// </summary>
		SortedList container;
		/// <summary>
		/// Index of the current interval array; -1 means before the first.
		/// </summary>
		int intervalCounter = -1;

		/// <summary>
		/// This constructor creates and initializes an empty TimePattern instance.
		/// </summary>
		public TimePattern()
		{
			container = new SortedList();
		}

		/// <summary>
		/// This constructor creates and initialized an instance of TimePatern with time points contained within the array
		/// parameter. If, when checked, the time points in the array are found to be in the wrong order, they are sorted before
		/// being added to the set.
		/// </summary>
		/// <see cref="AddTimePoints"/>
		public TimePattern(int[] points)
		{
			container = new SortedList();
			AddTimePoints(points);
		}

		/// <summary>
		/// This <see cref="Int32"/> property will return the total number of time points defined intervals within this 
		/// instance of TimePattern.
		/// </summary>
		public int PointCount
		{
			get
			{
				int count = 0;
				// Each interval of k points yields k - 1 periods, so periods are PointCount -
				// IntervalCount. Example: [0,60,120] and [180,240] give 5 points, 2 intervals, 3
				// periods.
				for (int i = 0; i < container.Count; i++) count += ((int[])container.GetByIndex(i)).Length;
				return count;
			}
		}

		/// <summary>
		/// This Int32 property will return a count of the total number of intervals within this instance of
		/// TimePattern.
		/// </summary>
		public int IntervalCount { get { return container.Count; } }

		/// <summary>
		/// This <see cref="Int32"/> property returns the first time point in this instance of <see cref="TimePattern"/>
		/// </summary>
		public int FirstTimePoint
		{
			get
			{
				if (container.Count > 0)
				{
					int[] array = (int[])container.GetByIndex(0);
					return array[0];
				}
				else throw new InvalidOperationException("There are no time points in the time pattern");
			}
		}

		/// <summary>
		/// This <see cref="Int32"/> property returns the last time point in this instance of <see cref="TimePattern"/>
		/// </summary>
		public int LastTimePoint
		{
			get
			{
				if (container.Count > 0)
				{
					int[] array = (int[])container.GetByIndex(container.Count - 1);
					return array[array.Length - 1];
				}
				else throw new InvalidOperationException("There are no time points in the time pattern");
			}
		}

		/// <summary>
		/// This method returns the current position of the cursor in this instance of <see cref="TimePattern"/>
		/// </summary>
		/// <returns></returns>
		public int GetPosition() { return intervalCounter; }

		/// <summary>
		/// This method resets the hidden cursor in this instance of <see cref="TimePattern"/> to a specified position.
		/// </summary>
		/// <param name="position"></param>
		public void Restore(int position)
		{
			// -1 is allowed and stands for the reset state.
			if (position >= -1 && position < IntervalCount) intervalCounter = position;
			else throw new ArgumentException("Position parameter is invalid");
		}

		/// <summary>
		/// This method resets the hidden cursor in this instance of TimePattern.
		/// </summary>
		public void Reset() { intervalCounter = -1; }

		/// <summary>
		/// Before accessing the time points in this instance
		/// of <see cref="TimePattern"/> one by one using
		/// <see cref="Next"/> method, this method resets the object
		/// and returns the very first array of time point in this
		/// <see cref="TimePattern"/>.
		/// </summary>
		/// <returns>The very first array of time points in this
		/// <see cref="TimePattern"/></returns>
		public int[] First()
		{
			Reset();
			return Next();
		}

		/// <summary>
		/// This method simply returns the last accessed array
		/// of time points with the <see cref="Next"/> method.
		/// </summary>
		/// <returns>Array of time points which is the last accessed
		/// array of time points using <see cref="Next"/> method.</returns>
		public int[] Current()
		{
			int[] a = null;
			if (intervalCounter == -1) throw new InvalidOperationException("To use Current() method at least one call to Next() method must be made");
			a = (int[])container.GetByIndex(intervalCounter);
			return a;
		}

		/// <summary>
		/// This property returns true if another array of time points can be enumerated
		/// within this <see cref="TimePattern"/> instance.
		/// </summary>
		public bool HasMoreElements { get { return intervalCounter + 1 < container.Count ? true : false; } }

		/// <summary>
		/// This method returns the very next array of time points within this instance of TimePattern.
		/// </summary>
		/// <returns>The next array of time points within this instance of TimePattern.</returns>
		public int[] Next()
		{
			if (container.Count > 0)
			{
				intervalCounter++;
				if (intervalCounter < container.Count) return (int[])container.GetByIndex(intervalCounter);
				else
				{
					// Step back so a failed call leaves the cursor on the last interval;
					// TimePeriods and TimeBasedVariable catch this exception to move on.
					intervalCounter--;
					throw new InvalidOperationException("No more intervals exist. The number of intervals is " + container.Count);
				}
			}
			else throw new InvalidOperationException("There are no intervals in the time pattern");
		}

		/// <summary>
		/// This method takes an array of time points, sorts it and adds it to this instance of time pattern as a new interval.
		/// The new interval must not overlap with the intervals that are already defined.
		/// </summary>
		/// <param name="t">Time points to be added to this instance of time pattern.</param>
		public TimePattern AddTimePoints(int[] t)
		{
			// Null or empty input is ignored; a single point is rejected below because it defines
			// no period.
			if (t == null || t.Length == 0) return this;
			if (t.Length > 1)
			{
				// Sorts the caller's array in place, and that same array object is stored.
				Array.Sort(t, 0, t.Length);
				bool b = false;
				if (container.Count > 0)
				{
					int[] tmp = (int[])container.GetByIndex(0);
					// The new interval lies wholly before the first one.
					if (tmp[0] > t[t.Length - 1])
					{
						container.Add(t[0], t);
						b = true;
					}
					else
					{
						tmp = (int[])container.GetByIndex(container.Count - 1);
						// Or wholly after the last one.
						if (tmp[tmp.Length - 1] < t[0])
						{
							container.Add(t[0], t);
							b = true;
						}
						else
						{
							int[] tmp2 = null;
							// Otherwise it must fit strictly inside a gap between two neighbours.
							for (int i = 0; i < container.Count - 1; i++)
							{
								tmp = (int[])container.GetByIndex(i);
								tmp2 = (int[])container.GetByIndex(i + 1);
								if (tmp[tmp.Length - 1] < t[0] && tmp2[0] > t[t.Length - 1])
								{
									container.Add(t[0], t);
									b = true;
									break;
								}
							}
						}
					}
				}
				else
				{
					container.Add(t[0], t);
					b = true;
				}
				if (!b) throw new TimeOverlapException("Time points " + t[0] + " and " + t[t.Length - 1] + " overlap with the defined time points");
				// Any addition resets the cursor, because indexes shift when an interval is
				// inserted in front.
				Reset();
				return this;
			}
			else throw new ArgumentException("Array containing time points must include at least two time points", "t");
		}

		/// <summary>
		/// Index of the interval containing startTime, or of the first interval after a gap holding
		/// it; 0 when the first interval already ends after startTime or nothing matches.
		/// </summary>
		private int FindStartingIntervalIndex(int startTime)
		{
			int startingIntervalIndex = 0;
			int[] next = (int[])container.GetByIndex(0);
			if (next[next.Length - 1] > startTime) startingIntervalIndex = 0;
			else
			{
				for (int i = 1; i < container.Count; i++)
				{
					int [] z = next;
					next = (int[])container.GetByIndex(i);
					if ((next[0] <= startTime && next[next.Length - 1] > startTime) ||
						(z[z.Length - 1] <= startTime && next[0] > startTime))
					{
						startingIntervalIndex = i;
						break;
					}
				}
			}
			return startingIntervalIndex;
		}

		private int FindStartingTimeIndex(int startingIntervalIndex, int startTime)
		{
			int startingTimeIndex = 0;
			int[] next = (int[])container.GetByIndex(startingIntervalIndex);
			for (int i = 0; i < next.Length; i++)
				if (next[i] >= startTime)
				{
					if (i == 0) startingTimeIndex = i;
					else
					{
						// Snap startTime to the nearer point; an exact midpoint goes to the
						// earlier one. Example: points 0,60 and startTime 30 give index 0,
						// startTime 31 gives index 1.
						double average = (next[i] + next[i - 1]) / 2.0;
						startingTimeIndex = (startTime > average) ? i : i - 1;
					}
					break;
				}
			return startingTimeIndex;
		}

		/// <summary>
		/// Index of the interval spanning endTime, or of the last one before a gap holding it;
		/// otherwise the last interval.
		/// </summary>
		private int FindEndingIntervalIndex(int endTime)
		{
			for (int i = 0; i < container.Count - 1; i++)
			{
				int[] next = (int[])container.GetByIndex(i);
				int[] next2 = (int[])container.GetByIndex(i + 1);
				if (next[0] < endTime && next[next.Length - 1] >= endTime) return i;
				else if (next2[0] >= endTime && next[next.Length - 1] < endTime) return i;
			}
			return container.Count - 1;
		}

		private int FindEndingTimeIndex(int endingIntervalIndex, int endTime)
		{
			int[] next = (int[])container.GetByIndex(endingIntervalIndex);
			for (int i = 0; i < next.Length - 1; i++)
				if (next[i + 1] > endTime)
				{
					// Same nearest-point rule: points 0,60,120 and endTime 90 give index 1,
					// endTime 91 gives index 2.
					double average = (next[i] + next[i + 1]) / 2.0;
					return (endTime > average) ? i + 1 : i;
				}
			return next.Length - 1;
		}

		/// <summary>
		/// This method takes two
		/// arguments: times in minutes and returns the instance of time pattern that exists between the two time
		/// points further bounding the pattern. If the interval does not exist, null is returned.
		/// </summary>
		/// <param name="startTime">start time</param>
		/// <param name="endTime">end time</param>
		/// <returns>A TimePattern containing time defintions bounded by
		/// the arguments startTime and endTime, or null if
		/// that interval does not exist. The time points returned for
		/// defined intervals that have parts within the bounds will be
		/// those parts only.</returns>
		/// <remarks>For example, if a TimePattern is defined for hourly
		/// intervals, calling with parameters:
		/// GetPatternBetween(0, 120) will return TimePattern
		/// instance containing [0, 60, 120]. GetPatternBetween(60, 180)
		/// will return [60, 120, 180]. GetPatternBetween(0, 20)
		/// will return null, because no interval is defined by the
		/// above parameters.
		/// </remarks>
		public TimePattern GetPatternBetween(int startTime, int endTime)
		{
			if (startTime >= endTime) throw new ArgumentException("startTime must be less than endTime", "startTime");
			if (FirstTimePoint >= endTime || LastTimePoint <= startTime)
				return null;
			// Fully covered: this same instance is returned, so its cursor is shared with the
			// caller.
			if (FirstTimePoint >= startTime && LastTimePoint <= endTime)
				return this;
			int startingIntervalIndex = FindStartingIntervalIndex(startTime);
			int startingTimeIndex = FindStartingTimeIndex(startingIntervalIndex, startTime);
			int endingIntervalIndex = FindEndingIntervalIndex(endTime);
			int endingTimeIndex = FindEndingTimeIndex(endingIntervalIndex, endTime);
			int[] arr = null, arr2 = null;
			TimePattern tp = null;
			if (startingIntervalIndex < endingIntervalIndex)
			{
				tp = new TimePattern();
				bool points = false;
				arr = (int[])container.GetByIndex(startingIntervalIndex);
				// Keep the trimmed first interval only if at least two points, one period, remain.
				if (arr.Length - startingTimeIndex > 1)
				{
					arr2 = new int[arr.Length - startingTimeIndex];
					for (int i = 0; i < arr2.Length; i++) arr2[i] = arr[i + startingTimeIndex];
					tp.AddTimePoints(arr2);
					points = true;
				}
				arr = (int[])container.GetByIndex(endingIntervalIndex);
				if (endingTimeIndex > 0)
				{
					arr2 = new int[endingTimeIndex + 1];
					for (int i = 0; i < endingTimeIndex + 1; i++) arr2[i] = arr[i];
					tp.AddTimePoints(arr2);
					points = true;
				}
				// Middle intervals are added whole; insertion order does not matter, the container
				// sorts by key.
				for (int i = startingIntervalIndex + 1; i < endingIntervalIndex; i++)
				{
					arr2 = (int[])container.GetByIndex(i);
					if (arr2.Length > 1)
					{
						tp.AddTimePoints(arr2);
						points = true;
					}
				}
				// No piece held a full period, so nothing lies between the bounds.
				if (!points) tp = null;
			}
			else if (startingIntervalIndex == endingIntervalIndex && endingTimeIndex > startingTimeIndex)
			{
				// Both bounds fall in one interval: take the points from the snapped start through
				// the snapped end.
				tp = new TimePattern();
				arr = (int[])container.GetByIndex(startingIntervalIndex);
				arr2 = new int[endingTimeIndex + 1 - startingTimeIndex];
				for (int i = startingTimeIndex; i < endingTimeIndex + 1; i++) arr2[i - startingTimeIndex] = arr[i];
				tp.AddTimePoints(arr2);
			}
			else tp = null;
			return tp;
		}

		/// <summary>
		/// This method takes two integer arguments: start time and end time in minutes and returns a new <see cref="TimePattern"/> object
		/// that represents the time intervals that exist for the time interval defined by startTime and endTime parameters.
		/// </summary>
		/// <param name="startTime">This parameter represent the start point of an interval in minutes such that the interval between
		/// startTime and endTime will be cleared</param>
		/// <param name="endTime">This parameter represent the end point of an interval in minutes such that the interval between
		/// startTime and endTime will be cleared</param>
		/// <returns><see cref="TimePattern"/> object without containing any time intervals that occur between the interval defined by
		/// startTime and endTime parameters.</returns>
		public TimePattern InsertGap(int startTime, int endTime)
		{
			// Builds a new pattern and leaves this one unchanged. Intervals clear of the gap are
			// kept whole, those wholly inside it are dropped, the rest are cut as below.
			TimePattern tp = new TimePattern();
			int[] arr = null;
			for (int i = 0; i < IntervalCount; i++)
			{
				arr = (int[])container.GetByIndex(i);
				if (arr[0] >= endTime || arr[arr.Length - 1] <= startTime) tp.AddTimePoints(arr);
				else if (arr[0] < startTime && arr[arr.Length - 1] > startTime && arr[arr.Length - 1] <= endTime)
				{
					int index = 0;
					for (index = 0; index < arr.Length; index++)
						if (arr[index] >= startTime) break;
					int[] newArr = new int[index + 1];
					for (int j = 0; j < newArr.Length - 1; j++) newArr[j] = arr[j];
					// Interval running into the gap: its last kept point becomes startTime.
					// Example: [0,60,120] with gap (90,200) gives [0,60,90].
					newArr[index] = startTime;
					tp.AddTimePoints(newArr);
				}
				else if (arr[0] >= startTime && arr[0] < endTime && arr[arr.Length - 1] > endTime)
				{
					int index = 1;
					for (index = 1; index < arr.Length; index++)
						if (arr[index] > endTime) break;
					int[] newArr = new int[1 + arr.Length - index];
					newArr[0] = endTime;
					// Interval running out of the gap starts at endTime and repeats the step
					// widths from the first point past endTime, keeping the original last point.
					// Example: [60,120,180,240] with gap (30,150) gives [150,210,240].
					for (int j = 1; j < newArr.Length - 1; j++) newArr[j] = newArr[j - 1] + arr[index + j - 1] - arr[index + j - 2];
					newArr[newArr.Length - 1] = arr[index + newArr.Length - 2];
					// When the last point does not exceed the one before it, every moved point at
					// or past the last point is dropped.
					if (newArr[newArr.Length - 1] > newArr[newArr.Length - 2]) tp.AddTimePoints(newArr);
					else
					{
						int kept = 1;
						while (newArr[kept] < newArr[newArr.Length - 1]) kept++;
						int[] newArr2 = new int[kept + 1];
						for (int j = 0; j < newArr2.Length - 1; j++) newArr2[j] = newArr[j];
						newArr2[newArr2.Length - 1] = newArr[newArr.Length - 1];
						tp.AddTimePoints(newArr2);
					}
				}
				else if (arr[0] < startTime && arr[arr.Length - 1] > endTime)
				{
					// Interval spanning the whole gap is split into a part ending at startTime and
					// a part starting at endTime, each built as above.
					int index = 0;
					for (index = 0; index < arr.Length; index++)
						if (arr[index] >= startTime) break;
					int[] newArr = new int[index + 1];
					for (int j = 0; j < newArr.Length - 1; j++) newArr[j] = arr[j];
					newArr[index] = startTime;
					tp.AddTimePoints(newArr);

					index = newArr.Length - 1;
					for (index = newArr.Length - 1; index < arr.Length; index++)
						if (arr[index] > endTime) break;
					newArr = new int[1 + arr.Length - index];
					newArr[0] = endTime;
					for (int j = 1; j < newArr.Length - 1; j++) newArr[j] = newArr[j - 1] + arr[index + j - 1] - arr[index + j - 2];
					newArr[newArr.Length - 1] = arr[index + newArr.Length - 2];
					if (newArr[newArr.Length - 1] > newArr[newArr.Length - 2]) tp.AddTimePoints(newArr);
					else
					{
						// Every moved point at or past the last point is dropped.
						int kept = 1;
						while (newArr[kept] < newArr[newArr.Length - 1]) kept++;
						int[] newArr2 = new int[kept + 1];
						for (int j = 0; j < newArr2.Length - 1; j++) newArr2[j] = newArr[j];
						newArr2[newArr2.Length - 1] = newArr[newArr.Length - 1];
						tp.AddTimePoints(newArr2);
					}
				}
			}
			return tp;
		}
	}
}
