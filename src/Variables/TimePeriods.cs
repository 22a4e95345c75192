using System;
using System.Collections;

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// This is a wrapping class that is used to encapsulate <see cref="TimePattern"/> objects. A displacement instance
	/// is used to change the start time and end time of the intervals that each <see cref="Period"/> instance represents.
	/// This class is a very useful class because it is easy to access the time intervals that it contains through the two
	/// methods: <see cref="GetTimePeriodsBetween(int,int)"/>, and <see cref="InsertGap"/>. The parameters specified as time points
	/// in one <see cref="Period"/> object must be greater than the parameters specified as time points in its predecessor <see cref="Period"/>.
	/// </summary>
	public class TimePeriods
	{
		/// <summary>
		/// Added to every pattern point to give absolute times. Example: pattern [0,60,120] with
		/// displacement 1000 gives periods (1000,1060) and (1060,1120).
		/// </summary>
		int displacement;
		TimePattern timePattern;
		/// <summary>
		/// Index of the current period's start within the pattern's current interval array; -1
		/// before the first period.
		/// </summary>
		int position = -1;

		/// <summary>
		/// This constructor takes two parameters: the <see cref="TimePattern"/> object that is the basis for the framework that
		/// is used to create the intervals that are defined in the <see cref="TimePattern"/> , and the displacement that is used 
		/// to change the start and end time that the <see cref="TimePattern"/> points designate.
		/// </summary>
		/// <param name="t">This parameter represents the Time points that define the time intervals contained by this class</param>
		/// <param name="displacement">This parameter represents an amount of time, in minutes, 
		/// that is used to adjust the time points within the pattern. </param>
		public TimePeriods(TimePattern t, int displacement)
		{
			if (t == null) throw new ArgumentException("TimePattern argument cannot be null", "t");
			timePattern = t;
			// The pattern is held by reference and its cursor is reset here, which also moves it
			// for any other holder.
			t.Reset();
			this.displacement = displacement;
		}

		/// <summary>
		/// This method gets the restore information for this <see cref="TimePeriods"/> object to be used
		/// in other classes.
		/// </summary>
		/// <returns>returns the restore information for this <see cref="TimePeriods"/> object.</returns>
		public RestoreInfo GetRestoreInfo() { return new RestoreInfo(timePattern.GetPosition(), position); }

		/// <summary>
		/// This method restores various internal states in this <see cref="TimePeriods"/> object to the ones defined in <see cref="RestoreInfo"/>
		/// argument.
		/// </summary>
		/// <param name="restoreInfo">This parameter defines the state that will be restored in this <see cref="TimePeriods"/> object.</param>
		public void Restore(RestoreInfo restoreInfo)
		{
			// The bound is the total period count, not the length of the current interval array.
			if (restoreInfo.TimePeriodsPosition >= -1 && restoreInfo.TimePeriodsPosition < NumberOfPeriods)
			{
				position = restoreInfo.TimePeriodsPosition;
				timePattern.Restore(restoreInfo.TimePatternPosition);
			}
			else throw new ArgumentException("restoreInfo.TimePeriodsPosition is invalid");
		}

		/// <summary>
		/// This Int32 property stores the displacement that is used to change
		/// the actual start and end time of the <see cref="Period"/> instances
		/// produced by the TimePeriods Next() method. Displacement
		/// is the offsetting or adjusting interval to the start and end times of
		/// the TimePattern to which the time points have reference.
		/// </summary>
		public int Displacement
		{
			get { return displacement; }
			set { displacement = value; }
		}

		/// <summary>
		/// This Int32 property will return the total number of
		/// number of Period intervals that can be defined from
		/// the available time points.
		/// </summary>
		public int NumberOfPeriods { get { return timePattern.PointCount - timePattern.IntervalCount; } }

		/// <summary>
		/// This Int32 property returns the first time point value in minutes that is in this set of time periods. This value is derived by adding the displacement value to the first time point of the time pattern.
		/// </summary>
		public int FirstTimePoint { get { return displacement + timePattern.FirstTimePoint; } }

		/// <summary>
		/// This Int32 property returns the last time point value in minutes that is in this set of time periods. This value is derived by adding the displacement value to the last time point of the time pattern.
		/// </summary>
		public int LastTimePoint { get { return displacement + timePattern.LastTimePoint; } }

		/// <summary>
		/// This Boolean property returns true if the TimePeriods instance contains more element to enumerate, else it
		/// returns false.
		/// </summary>
		public bool HasMoreElements
		{
			get
			{
				if (timePattern.PointCount > 0)
					if (position == -1)
						return true;
					else
					{
						Period p = Current();
						// More periods remain while the current one ends before the last point of
						// the whole pattern.
						return p.EndTime < LastTimePoint ? true: false;
					}
				else return false;
			}
		}

		/// <summary>
		/// This method resets the hidden cursor in the TimePattern instance contained in this instance of TimePeriods
		/// to its default closed(-1) status.
		/// </summary>
		public void Reset()
		{
			timePattern.Reset();
			position = -1;
		}

		/// <summary>
		/// This method returns the first time period represented in this instance of TimePeriods.
		/// </summary>
		/// <returns>The first time period form the time patter</returns>
		public Period First()
		{
			Reset();
			return Next();
		}

		/// <summary>
		/// This method returns the current time within the <see cref="TimePattern"/> instance which is the
		/// <see cref="TimePattern"/> object contained in this <see cref="TimePeriods"/> object.
		/// </summary>
		/// <remarks>To use this method at least one call to <see cref="Next"/> method must be made.</remarks>
		/// <exception cref="InvalidOperationException">If <see cref="Next"/> method has never been called before, throws
		/// an <see cref="InvalidOperationException"/>.</exception>
		/// <returns>The current period from gathered by Next() method</returns>
		public Period Current()
		{
			Period p = null;
			if (position == -1)
				throw new InvalidOperationException("To use Current() method at least one call to Next() method must be made");
			int[] points = timePattern.Current();
			p = new Period(displacement + points[position], displacement + points[position + 1]);
			return p;
		}

		/// <summary>
		/// This method returns a new <see cref="Period"/> instance that represents a time interval for the next available set of parameters in this instance
		/// of TimePeriods. Where displacement is not equal to 0, all time intervals defined by the TimePattern contained withing this TimePeriods instance
		/// are offset by the displacement value. Time points not included within a parameter set are only accessed the next time
		/// this method is invoked. Next() will always be the next interval on the defined time pattern. InsertGap() and
		/// GetTimePeriodsBetween() can be used to access defined interval sets in a predefined, specified way; Next() cannot.
		/// </summary>
		/// <exception cref="InvalidOperationException">Thrown when no more Period instances exist to generate.</exception>
		/// <returns>A new Period instance based upon the time points defined within this instance of TimePeriods.</returns>
		public Period Next()
		{
			int[] points = null;
			// At -1 the pattern is restarted from its first interval.
			if (position != -1) points = timePattern.Current();
			else points = timePattern.First();
			// Another pair remains in the current interval array, so step within it.
			if (position < points.Length - 2)
				return new Period(displacement + points[++position], displacement + points[position + 1]);
			else
			{
				// Move to the next interval array. If there is none, this throws
				// InvalidOperationException before position changes, so the cursor stays valid.
				points = timePattern.Next();
				position = -1;
				return new Period(displacement + points[++position], displacement + points[position + 1]);
			}
		}

		/// <summary>
		/// This method takes two parameters that are start time and end time parameters of an interval that is to be
		/// deleted from the <see cref="TimePeriods"/> object.
		/// </summary>
		/// <param name="startTime">This parameter represents start time of the interval to be cleared</param>
		/// <param name="endTime">This parameter represent the end time of the interval that will be cleared</param>
		/// <returns>This method returns a new <see cref="TimePeriods"/> object which does not contain
		/// any intervals in the time interval defined by startTime and endTime parameters.</returns>
		public TimePeriods InsertGap(int startTime, int endTime)
		{
			// Untouched by the gap gives the same instance; wholly inside it gives null.
			if (FirstTimePoint >= endTime || LastTimePoint <= startTime)
				return this;
			if (FirstTimePoint >= startTime && LastTimePoint <= endTime)
				return null;
			// The pattern works in relative time, so the gap is shifted back by the displacement.
			return new TimePeriods(timePattern.InsertGap(startTime - displacement, endTime - displacement), displacement);
		}

		/// <summary>
		/// This method takes two time (in number of minutes) parameters as arguments: start time and end time. The routine returns a TimePeriods
		/// instance that represents a subset of the time points contained within this instance of TimePeriods.
		/// </summary>
		/// <param name="startTime">A start point from which points will be taken that are contained within this instance of TimePeriods.</param>
		/// <param name="endTime">An end point from which points will be taken that are contained within this instance of TimePeriods.</param>
		/// <returns>An instance of TimePeriod containing a subset of the time points contained by this instance of TimePeriod.</returns>
		public TimePeriods GetTimePeriodsBetween(int startTime, int endTime)
		{
			// Wholly inside the bounds returns the same instance, sharing its cursor.
			if (FirstTimePoint >= startTime && LastTimePoint <= endTime)
				return this;
			if (FirstTimePoint >= endTime || LastTimePoint <= startTime)
				return null;
			try
			{
				return new TimePeriods(timePattern.GetPatternBetween(startTime - displacement, endTime - displacement), displacement);
			}
			catch (ArgumentException)
			{
				// GetPatternBetween throws for startTime >= endTime and may return null, which the
				// constructor rejects with ArgumentException; both cases end as null here.
				return null;
			}
		}

		/// <summary>
		/// This method combines the <see cref="TimePattern"/> objects that this <see cref="TimePeriods"/> contains with a
		/// <see cref="TimePattern"/> object that another <see cref="TimePattern"/> object contains.
		/// </summary>
		/// <param name="timePeriods">This parameter is a container object for the <see cref="TimePattern"/> object that will be combined
		/// with <see cref="TimePattern"/> object that this <see cref="TimePeriods"/> object contains.</param>
		/// <returns>New <see cref="TimePeriods"/> object which is the combination of all the time intervals in the given
		/// <see cref="TimePeriods"/> object.</returns>
		public TimePeriods Combine(TimePeriods timePeriods)
		{
			// Collects the absolute boundaries of both sets and returns one interval with
			// displacement 0. Gaps are not kept: [0,60] and [120,180] combine to points
			// 0,60,120,180, three periods including (60,120).
			ArrayList al = new ArrayList();
			int var = NumberOfPeriods;
			Reset();
			Period p = null;
			Period p2 = null;
			for (int i = 0; i < var; i++)
			{
				p2 = p;
				p = Next();
				al.Add(p.StartTime);
				// A start that does not meet the previous end also records that end, so both sides
				// of a break survive.
				if (p2 != null && p2.EndTime != p.StartTime) al.Add(p2.EndTime);
			}
			al.Add(p.EndTime);
			var = timePeriods.NumberOfPeriods;
			timePeriods.Reset();
			p = null;
			for (int i = 0; i < var; i++)
			{
				p2 = p;
				p = timePeriods.Next();
				if (!al.Contains(p.StartTime)) al.Add(p.StartTime);
				if (p2 != null && !al.Contains(p2.EndTime)) al.Add(p2.EndTime);
			}
			if (!al.Contains(p.EndTime)) al.Add(p.EndTime);
			int[] times = new int[al.Count];
			al.Sort();
			for (int i = 0; i < times.Length; i++) times[i] = (int)al[i];
			// Both inputs are left reset; callers needing their cursors must save and restore
			// them.
			Reset();
			timePeriods.Reset();
			return new TimePeriods(new TimePattern(times), 0);
		}
	}
}
