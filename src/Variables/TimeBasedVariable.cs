using System;
using System.Collections;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Exceptions;

namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// This is a special purpose class that wraps sequentially ordered <see cref="IVariable"/> objects. Each
	/// <see cref="IVariable"/> contained in this class has time interval attributes that represent a time segment.
	/// These time intervals are represented by <see cref="Period"/> objects. <see cref="Period"/> objects do not
	/// overlap with each other. <see cref="TimeBasedVariable"/> allows easier access to these <see cref="IVariable"/>
	/// objects by using time parameters.
	/// </summary>
	/// <remarks>Instances of <see cref="Span"/> and <see cref="TimePoint"/> cannot be added to an instance of this class.</remarks>
	/// <example> The following XML node defines a <see cref="TimeBasedVariable"/> object that contains a sequence of
	/// <see cref="IVariable"/> objects that exist for only those variables which have start and end times that are bounded by
	/// 2004-01-01 00:00:00.0 (12/31/03 23:00:00.0 GMT) and 2004-01-02 00:00:00.0 (01/01/04 23:00:00.0 GMT), where the <see cref="Span"/>
	/// is one hour. Each period in the <see cref="TimeBasedVariable"/> is exactly one hour.
	/// 
	/// <code>
	/// Sample XML : 
	/// &lt;Variable visibility = &quot;public&quot; name = &quot;tbVariable&quot;&gt;
	/// &lt;TimeBasedVariable&gt;			
	/// </code>
	///	<code>
	///	&lt;VariableType&gt;OPT_X&lt;/VariableType&gt;
	///	&lt;TimePeriods&gt;
	///	&lt;TimePattern&gt;1,2,3,4,5,...,24&lt;/TimePattern&gt;
	///	&lt;Displacement&gt;2004-01-01_00:00:00.0Z&lt;/Displacement&gt;	
	///	&lt;/TimePeriods&gt;
	///	&lt;/TimeBasedVariable&gt;
	///	&lt;/Variable&gt;
	/// </code>
	/// 
	/// The following sample code creates an in-memory instance of the example XML above.
	/// <code>
	/// DateTime dispTime = new DateTime(2004, 1, 1, 0, 0, 0, 0);
	/// /* Variables will be created for the time intervals (dispTime, dispTime + 1 hour), (dispTime + 1 hour, dispTime + 2 hours), ...
	/// (dispTime + 23 hours, dispTime + 24 hours)*/
	/// TimePattern tp = new TimePattern(new int[]{1,2,3,4,5,...,24});
	/// tb = new TimeBasedVariable(new TimePeriods[] { new TimePeriods(tp, (int)dispTime.ToFileTimeUtc()) }, VariableType.Continuous);
	/// </code>
	/// </example>
	public class TimeBasedVariable
	{
		#region Member Variables
		/// <summary>
		/// Keyed by each TimePeriods' first absolute time point, so enumeration and every lookup
		/// below walk the sets in time order.
		/// </summary>
		private SortedList timeDefinition;
		/// <summary>
		/// One IVariable per period. Lookups treat an index here as the running count of periods
		/// across timeDefinition in sorted order.
		/// </summary>
		private ArrayList variables;
		private VariableType type;
		private bool isAssigned = false;

		/// <summary>
		/// Both cursors use -1 for "not started"; CurrentVariable and CurrentTimePeriod throw while
		/// they are -1.
		/// </summary>
		private int variableCursor = -1;
		private int timePeriodsCursor = -1;
		/// <summary>
		/// Saved cursor state of each TimePeriods, indexed like timeDefinition. The same
		/// TimePeriods objects are stepped by the lookup methods and by other instances built from
		/// them, so enumeration reapplies its own position from here before each step.
		/// </summary>
		private RestoreInfo[] restoreInfo;
		#endregion

		#region Internal Methods

		private void Initialize(TimePeriods[] timePeriods)
		{
			timeDefinition = new SortedList();
			variables = new ArrayList();
			if (timePeriods == null) throw new ArgumentNullException("timePeriods", "timePeriods cannot be null");
			// SortedList.Add throws ArgumentException for a second TimePeriods with the same first
			// time point. An empty array is accepted and yields no variables.
			for (int i = 0; i < timePeriods.Length; i++) timeDefinition.Add(timePeriods[i].FirstTimePoint, timePeriods[i]);
			// Only neighbours in sorted order need checking. One set may end exactly where the
			// next begins; only a strict overlap throws.
			for (int i = 0; i < timeDefinition.Count - 1; i++)
				if (((TimePeriods)timeDefinition.GetByIndex(i)).LastTimePoint > ((TimePeriods)timeDefinition.GetByIndex(i + 1)).FirstTimePoint)
					throw new TimeOverlapException("The time intervals that the TimePeriods represents overlap with each other");
		}

		private void CreateVariables(TimePeriods[] timePeriods, VariableType type)
		{
			this.type = type;
			for (int j = 0; j < timePeriods.Length; j++)
			{
				// Periods, not points: a pattern [0,60,120] gives two variables.
				int k = timePeriods[j].NumberOfPeriods;
				IVariable var;
				for (int i = 0; i < k; i++)
				{
					switch (type)
					{
						case VariableType.Binary: var = new BinaryVariable();
							break;
						case VariableType.Continuous: var = new ContinuousVariable();
							break;
						// Any type other than Binary and Continuous gets an IntVariable.
						default: var = new IntVariable();
							break;
					}
					variables.Add(var);
				}
			}
		}
		#endregion

		/// <summary>
		/// <see cref="VariableType"/> defines type of <see cref="TimeBasedVariable"/> object, wheras
		/// <see cref="TimePeriods"/> parameter defines time series of the <see cref="IVariable"/> objects
		/// contained in this class. The end time value of one <see cref="IVariable"/> object must be the same
		/// as the start time value of another <see cref="IVariable"/> object, since the time series that
		/// <see cref="TimeBasedVariable"/> contains must be contiguous.
		/// </summary>
		/// <param name="timePeriods">This parameter represents a series of <see cref="Period"/> objects.
		/// <see cref="VariableType"/> parameter defines type of <see cref="TimeBasedVariable"/> object.</param>
		/// <param name="type">This parameter defines type of <see cref="TimeBasedVariable"/> object to be created. It
		/// can be greater than one object.</param>
		public TimeBasedVariable(TimePeriods[] timePeriods, VariableType type)
		{
			// Semi-continuous variables need bounds, which only the five-argument constructor
			// supplies, with isSemiCont true.
			if (type == VariableType.SemiContinuous)
				throw new ArgumentException("You have to set limits and define a type for the semi-continuous variable", "VariableType");
			Initialize(timePeriods);
			CreateVariables(timePeriods, type);
			// Snapshot the cursor of each TimePeriods as it stands now, so enumeration starts from
			// that state.
			restoreInfo = new RestoreInfo[timePeriods.Length];
			for (int i = 0; i < restoreInfo.Length; i++) restoreInfo[i] = timePeriods[i].GetRestoreInfo();
		}

		/// <summary>
		/// This constructor serves the same purpose as <see cref="TimeBasedVariable(TimePeriods[],VariableType)"/> does.
		/// It accepts two more parameters than TimeBasedVariable(TimePeriods[], VariableType) does:
		/// a lower bound and an upper bound. By using these parameters bounds can of all the variables
		/// contained by this class can be set.
		/// </summary>
		/// <param name="timePeriods">This parameter represents a series of <see cref="Period"/> objects.
		/// <see cref="VariableType"/> parameter defines type of <see cref="TimeBasedVariable"/> object.</param>
		/// <param name="type">This parameter defines type of <see cref="TimeBasedVariable"/> object to be created. It
		/// can be greater than one object.</param>
		/// <param name="isSemiCont">True if the variables in this class are of semi-continuous, otherwise false.</param>
		/// <param name="lb">This parameter defines the lower bound that all the variables to be created will have</param>
		/// <param name="ub">This parameter defines the upper bound that all the variables to be created will have</param>
		/// <exception cref="ArgumentException">Argument type defines the type of the variables.
		/// type cannot be equal to VariableType.Binary</exception>
		public TimeBasedVariable(TimePeriods[] timePeriods, VariableType type, bool isSemiCont, double lb, double ub)
		{
			// Binary variables take no bounds, so this constructor refuses them.
			if (type == VariableType.Binary) throw new ArgumentException("Binary type variables cannot be created with bounds", "VariableType");
			if (type == VariableType.SemiContinuous)
				throw new ArgumentException("This constructor does not accept VariableType.SemiContVariable as a variable type", "VariableType");
			Initialize(timePeriods);
			restoreInfo = new RestoreInfo[timePeriods.Length];
			for (int i = 0; i < restoreInfo.Length; i++) restoreInfo[i] = timePeriods[i].GetRestoreInfo();
			// In this branch the requested type becomes the underlying type of each
			// SemiContVariable, all with the same lb and ub.
			if (isSemiCont)
			{
				this.type = type;
				for (int j = 0; j < timePeriods.Length; j++)
				{
					int k = timePeriods[j].NumberOfPeriods;
					for (int i = 0; i < k; i++) variables.Add(new SemiContVariable(type, lb, ub));
				}
			}
			else
			{
				CreateVariables(timePeriods, type);
				for (int i = 0; i < variables.Count; i++)
				{
					IVariable var = (IVariable)variables[i];
					var.SetLimits(lb, ub);
				}
			}
		}

		/// <summary>
		/// This method sets lower and upper bounds for all <see cref="IVariable"/> objects that are contained in the
		/// <see cref="TimeBasedVariable"/> object.
		/// </summary>
		/// <param name="lb">Lower bound of the <see cref="IVariable"/> objects.</param>
		/// <param name="ub">Upper bound of the <see cref="IVariable"/> objects.</param>
		public void SetBounds(double lb, double ub)
		{
			for (int i = 0; i < variables.Count; i++)
			{
				IVariable var = (IVariable)variables[i];
				var.SetLimits(lb, ub);
			}
		}

		/// <summary>
		/// This method uses the <see cref="IVariable.CopyAssignedValue"/> method of the <see cref="IVariable"/> object that
		/// it contains to copy the assigned values.
		/// </summary>
		public void CopyAssignedValues()
		{
			// Runs at most once per instance; later calls do nothing and IsValueAssigned stays
			// true.
			if (isAssigned) return;
			isAssigned = true;
			for (int i = 0; i < variables.Count; i++)
				((IVariable)variables[i]).CopyAssignedValue();
		}

		/// <summary>
		/// This method takes a <see cref="Period"/> as an argument. It returns a new <see cref="TimeBasedVariable"/> object
		/// that represents variables contained in this class which have start and end times between the start and end times of
		/// the <see cref="Period"/> and also it may return a <see cref="TimeBasedVariable"/> object that begins before the start
		/// time of <see cref="Period"/> if a <see cref="IVariable"/> that the <see cref="TimeBasedVariable"/> contains into the 
		/// newly created <see cref="TimeBasedVariable"/> has a combination of the following: 1)its start time is between the start
		/// and end times of the period and 2)its end time is after the end time of the period.
		/// </summary>
		/// <param name="p">This parameter defines the period that all <see cref="IVariable"/> objects to be extracted from
		/// this <see cref="TimeBasedVariable"/> should have in their time framework</param>
		/// <returns>New <see cref="TimeBasedVariable"/> object that represents variables contained in this class which 
		/// have start and end times between the start and end times of the <see cref="Period"/>.</returns>
		public TimeBasedVariable CreateNewVariableBetween(Period p) { return CreateNewVariableBetween(p.StartTime, p.EndTime); }

		/// <summary>
		/// This method takes times as integers. It returns a new <see cref="TimeBasedVariable"/> object
		/// that represents variables contained in this class which have start and end times between the start and end times of
		/// the <see cref="Period"/> and also it may return a <see cref="TimeBasedVariable"/> object that begins before the start
		/// time of <see cref="Period"/> if a <see cref="IVariable"/> that the <see cref="TimeBasedVariable"/> contains into the 
		/// newly created <see cref="TimeBasedVariable"/> has a combination of the following: 1)its start time is between the start
		/// and end times of the period and 2)its end time is after the end time of the period.
		/// </summary>
		/// <param name="startTime">This parameter specifies the start time of the <see cref="Period"/></param>
		/// <param name="endTime">This parameter specifies the end time of the <see cref="Period"/></param>
		/// <returns>New <see cref="TimeBasedVariable"/> object that represents variables contained in this class which 
		/// have start and end times between the start and end times of the <see cref="Period"/>.</returns>
		public TimeBasedVariable CreateNewVariableBetween(int startTime, int endTime)
		{
			// Whole TimePeriods objects are selected, never trimmed. The result gets fresh
			// variables of this type, not the ones held here, and shares the selected TimePeriods
			// objects and their cursors.
			ArrayList al = new ArrayList();
			for (int i = 0; i < timeDefinition.Count; i++)
			{
				TimePeriods p = (TimePeriods)timeDefinition.GetByIndex(i);
				// timeDefinition is sorted, so no later set can reach the range.
				if (p.FirstTimePoint > endTime)
				{
					break;
				}
				// Taken if the set holds startTime, holds endTime or lies inside the range. Bounds
				// are inclusive: a set ending exactly at startTime or starting exactly at endTime
				// is included.
				if (p.FirstTimePoint <= startTime && p.LastTimePoint >= startTime || p.FirstTimePoint <= endTime && p.LastTimePoint >= endTime ||
					p.FirstTimePoint >= startTime && p.LastTimePoint <= endTime) al.Add(p);
			}
			// No set in range gives null rather than an empty instance.
			if (al.Count == 0) return null;
			TimePeriods[] t = new TimePeriods[al.Count];
			al.CopyTo(t);
			return new TimeBasedVariable(t, type);
		}

		/// <summary>
		/// This method takes times as integers. It creates an array of <see cref="IVariable"/> objects whose end times
		/// lie between the specified start and end times.
		/// </summary>
		/// <param name="startTime">This parameter defines the start time to be used for the comparisons done in this method</param>
		/// <param name="endTime">This parameter defines the end time to be used for the comparisons done in this method</param>
		/// <returns>array of <see cref="IVariable"/> objects whose end times lie between the specified times.</returns>
		public IVariable[] GetVariablesEndingBetween(int startTime, int endTime)
		{
			// Selects periods whose end lies in (startTime, endTime]. Example with hourly periods
			// from 0 to 240: (60, 180) gives the variables ending at 120 and 180, indexes 1 and 2.
			ArrayList al = new ArrayList();
			int addedVarNum = 0;
			for (int i = 0; i < timeDefinition.Count; i++)
			{
				TimePeriods p = (TimePeriods)timeDefinition.GetByIndex(i);
				if (p.FirstTimePoint > endTime)
				{
					break;
				}
				// Sets wholly before startTime are skipped, but their periods still advance the
				// index into variables.
				if (p.LastTimePoint < startTime) addedVarNum += p.NumberOfPeriods;
				else
				{
					// The set is stepped from its start here, so its cursor is saved and put back
					// afterwards to leave any enumeration undisturbed.
					RestoreInfo ri = p.GetRestoreInfo();
					p.Reset();
					int varNum = p.NumberOfPeriods;
					for (int j = 0; j < varNum; j++)
					{
						Period period = p.Next();
						if (period.EndTime <= endTime && period.EndTime > startTime) al.Add(variables[addedVarNum]);
						// Past endTime nothing later in this set can qualify.
						if (period.EndTime > endTime)
						{
							break;
						}
						addedVarNum++;
					}
					p.Restore(ri);
				}
			}
			IVariable[] vars = new IVariable[al.Count];
			for (int i = 0; i < al.Count; i++) vars[i] = (IVariable)al[i];
			return vars;
		}

		/// <summary>
		/// This method returns the variable whose time interval contains the start time of the given <see cref="Period"/>
		/// together with the variables preceding it.
		/// </summary>
		/// <param name="current">This parameter specifies the <see cref="Period"/> object that is used as current reference
		/// in the comparisons in this method.</param>
		/// <param name="numberOfPreviousVariables">This parameter specifies a cumulative number of variables to return,
		/// which includes the current variable and previous variables</param>
		public IVariable[] GetVariablesStartingBetween(Period current, int numberOfPreviousVariables)
		{
			ArrayList al = new ArrayList();
			int startTime = current.StartTime;
			// Starts at -1 and counts the periods passed before the one containing startTime.
			int counter = -1;
			bool equality = false;
			for (int i = 0; i < timeDefinition.Count; i++)
			{
				TimePeriods p = (TimePeriods)timeDefinition.GetByIndex(i);
				if (p.LastTimePoint < startTime) counter += p.NumberOfPeriods;
				else if (p.FirstTimePoint <= startTime)
				{
					RestoreInfo ri = p.GetRestoreInfo();
					p.Reset();
					while (p.HasMoreElements)
					{
						Period period = p.Next();
						if (period.StartTime > startTime || period.EndTime <= startTime) counter++;
						else if (period.StartTime <= startTime && period.EndTime > startTime)
						{
							// Marks startTime falling exactly on the start of the containing
							// period.
							if (period.StartTime == startTime) equality = true;
							break;
						}
					}
					p.Restore(ri);
				}
				else
				{
					break;
				}
			}
			IVariable[] vars = null;
			// Null when startTime lies before all periods, strictly inside the first one, or at or
			// after the end of the last one.
			if ((counter == -1 || counter == variables.Count - 1) && !equality) vars = null;
			else
			{
				// When a period contains startTime, counter is now its index.
				counter++;
				if (equality)
					if (counter >= numberOfPreviousVariables)
					{
						// On a period start, return the containing variable plus
						// numberOfPreviousVariables before it. Example: counter 5, count 2 gives
						// indexes 3, 4, 5.
						vars = new IVariable[numberOfPreviousVariables + 1];
						for (int i = 0; i < vars.Length; i++) vars[i] = (IVariable)variables[counter - numberOfPreviousVariables + i];
					}
					else
					{
						// Too few earlier variables: return everything from index 0 through
						// counter.
						vars = new IVariable[counter + 1];
						for (int i = 0; i < vars.Length; i++) vars[i] = (IVariable)variables[i];
					}
				else if (counter >= numberOfPreviousVariables)
				{
					// Inside a period, return numberOfPreviousVariables entries ending at the
					// containing one. Example: counter 5, count 2 gives indexes 4 and 5.
					vars = new IVariable[numberOfPreviousVariables];
					for (int i = 0; i < vars.Length; i++) vars[i] = (IVariable)variables[counter - numberOfPreviousVariables + 1 + i];
				}
				else
				{
					vars = new IVariable[counter + 1];
					for (int i = 0; i < vars.Length; i++) vars[i] = (IVariable)variables[i];
				}
			}
			return vars;
		}

		/// <summary>
		/// This method takes times as integers. It creates an array of <see cref="IVariable"/> objects whose start times
		/// lie between the specified start and end times.
		/// </summary>
		/// <param name="startTime">This parameter defines the start time to be used for the comparisons done in this method</param>
		/// <param name="endTime">This parameter defines the end time to be used for the comparisons done in this method</param>
		/// <returns>array of <see cref="IVariable"/> objects whose start times lie between the specified times.</returns>
		public IVariable[] GetVariablesStartingBetween(int startTime, int endTime)
		{
			// Selects periods whose start lies in [startTime, endTime). Example with hourly
			// periods from 0 to 240: (60, 180) gives the variables starting at 60 and 120.
			ArrayList al = new ArrayList();
			int addedVarNum = 0;
			for (int i = 0; i < timeDefinition.Count; i++)
			{
				TimePeriods p = (TimePeriods)timeDefinition.GetByIndex(i);
				if (p.FirstTimePoint > endTime)
				{
					break;
				}
				// Unlike the end-time search, a set ending exactly at startTime is skipped, since
				// none of its periods can start in range.
				if (p.LastTimePoint <= startTime) addedVarNum += p.NumberOfPeriods;
				else
				{
					RestoreInfo ri = p.GetRestoreInfo();
					p.Reset();
					int varNum = p.NumberOfPeriods;
					for (int j = 0; j < varNum; j++)
					{
						Period period = p.Next();
						if (period.StartTime < endTime && period.StartTime >= startTime) al.Add(variables[addedVarNum]);
						if (period.StartTime >= endTime)
						{
							break;
						}
						addedVarNum++;
					}
					p.Restore(ri);
				}
			}
			IVariable[] vars = new IVariable[al.Count];
			for (int i = 0; i < al.Count; i++) vars[i] = (IVariable)al[i];
			return vars;
		}

		/// <summary>
		/// This method resets the hidden cursors in <see cref="TimeBasedVariable"/>, <see cref="TimePeriods"/> and
		/// <see cref="TimePattern"/> objects to their default values to work properly
		/// </summary>
		public void Reset()
		{
			// Clearing the saved positions too keeps RestorePositions from reapplying an older
			// cursor after the reset.
			variableCursor = -1;
			timePeriodsCursor = -1;
			for (int i = 0; i < restoreInfo.Length; i++) restoreInfo[i].Reset();
			for (int i = 0; i < timeDefinition.Count; i++)
				((TimePeriods)timeDefinition.GetByIndex(i)).Reset();
		}

		private void RestorePositions()
		{
			// Reapply this instance's saved cursor to the shared TimePeriods before reading or
			// stepping it.
			if (timePeriodsCursor >= 0) ((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).Restore(restoreInfo[timePeriodsCursor]);
		}

		/// <summary>
		/// This method returns the current time period from the <see cref="IVariable"/> object
		/// that is accessed in this <see cref="TimeBasedVariable"/> object by using <see cref="NextVariable"/> method.
		/// </summary>
		/// <returns><see cref="Period"/> object that represents the time interval of the current variable accessed 
		/// in <see cref="TimeBasedVariable"/> object.</returns>
		/// <remarks>To use this method at least one call to <see cref="NextVariable"/> method must be made.</remarks>
		/// <exception cref="InvalidOperationException"><see cref="InvalidOperationException"/> is thrown if <see cref="NextVariable"/>
		/// method has not been called yet.</exception>
		public Period CurrentTimePeriod()
		{
			if (timePeriodsCursor == -1) throw new InvalidOperationException("To use CurrentTimePeriod() method at least one call to NextVariable() method must be made");
			RestorePositions();
			return ((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).Current();
		}

		/// <summary>
		/// This method simply returns the last accessed variable by using <see cref="NextVariable"/> method.
		/// </summary>
		/// <returns><see cref="IVariable"/> object that is the last accessed variable.</returns>
		public IVariable CurrentVariable()
		{
			if (variableCursor == -1) throw new InvalidOperationException("To use CurrentVariable() method at least one call to NextVariable() method must be made");
			return (IVariable)variables[variableCursor];
		}

		/// <summary>
		/// Before accessing the <see cref="IVariable"/> objects in this <see cref="TimeBasedVariable"/> one by one using
		/// <see cref="NextVariable()"/> method, this method resets the object and returns the very first object.
		/// </summary>
		/// <returns>The very first object in this <see cref="TimeBasedVariable"/> object.</returns>
		public IVariable FirstVariable()
		{
			Reset();
			return NextVariable();
		}

		/// <summary>
		/// This is a Boolean property which returns true if there are more <see cref="IVariable"/> objects in this
		/// <see cref="TimeBasedVariable"/> object. Remarks: it simply checks if the <see cref="TimePeriods"/> object
		/// has more elements to enumerate.
		/// </summary>
		public bool HasMoreElements
		{
			get
			{
				RestorePositions();
				// While timePeriodsCursor is -1 the first test is true whenever any set exists, and
				// with no set the cursor test keeps GetByIndex(-1) from being reached.
				return timePeriodsCursor < timeDefinition.Count - 1 || (timePeriodsCursor >= 0 && ((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).HasMoreElements) ? true : false;
			}
		}

		/// <summary>
		/// This <see cref="IVariable"/> returns the next variable in the <see cref="TimeBasedVariable"/> object.
		/// </summary>
		/// <returns></returns>
		public IVariable NextVariable()
		{
			try
			{
				// On the first call the cursor is -1, GetByIndex throws
				// ArgumentOutOfRangeException, and its handler moves to the first set. At the end
				// of a set, TimePeriods.Next throws InvalidOperationException and the other
				// handler moves to the next set.
				RestorePositions();
				((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).Next();
				// Record the advanced position so RestorePositions can reinstate it if the shared
				// TimePeriods is moved elsewhere.
				restoreInfo[timePeriodsCursor] = ((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).GetRestoreInfo();
				// variableCursor moves in step with the period cursor, one variable per period.
				return (IVariable)variables[++variableCursor];
			}
			catch (InvalidOperationException)
			{
				if (timePeriodsCursor < timeDefinition.Count - 1)
				{
					// Put the finished set back at its own position before leaving it.
					RestorePositions();
					((TimePeriods)timeDefinition.GetByIndex(++timePeriodsCursor)).First();
					restoreInfo[timePeriodsCursor] = ((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).GetRestoreInfo();
					return (IVariable)variables[++variableCursor];
				}
				// Past the last period of the last set; both cursors stay on the final variable.
				throw new InvalidOperationException("No more TimePeriods exist for TimeBasedVariable");
			}
			catch (ArgumentOutOfRangeException)
			{
				if (timePeriodsCursor < timeDefinition.Count - 1)
				{
					RestorePositions();
					((TimePeriods)timeDefinition.GetByIndex(++timePeriodsCursor)).First();
					restoreInfo[timePeriodsCursor] = ((TimePeriods)timeDefinition.GetByIndex(timePeriodsCursor)).GetRestoreInfo();
					return (IVariable)variables[++variableCursor];
				}
				throw new InvalidOperationException("No more TimePeriods exist for TimeBasedVariable");
			}
		}

		/// <summary>
		/// This method creates and returns the <see cref="TimePeriods"/> object that this <see cref="TimeBasedVariable"/> object
		/// contains that completely represents the time framework of this <see cref="TimeBasedVariable"/> object
		/// </summary>
		/// <returns></returns>
		public TimePeriods GetCombinedTimePeriods()
		{
			if (timeDefinition.Count == 0) throw new InvalidOperationException("TimeBasedVariable does not contain any time periods");
			// Combine resets every set it touches, so each cursor is saved first and restored
			// below.
			RestoreInfo[] restoreInfo = new RestoreInfo[timeDefinition.Count];
			TimePeriods tp = (TimePeriods)timeDefinition.GetByIndex(0);
			restoreInfo[0] = tp.GetRestoreInfo();
			// Combining the first set with itself turns it into a new displacement-0 TimePeriods
			// of absolute times, which the loop then extends.
			tp = tp.Combine(tp);
			for (int i = 1; i < timeDefinition.Count; i++)
			{
				TimePeriods tp2 = (TimePeriods)timeDefinition.GetByIndex(i);
				restoreInfo[i] = tp2.GetRestoreInfo();
				tp = tp.Combine(tp2);
			}
			for (int i = 0; i < restoreInfo.Length; i++) ((TimePeriods)timeDefinition.GetByIndex(i)).Restore(restoreInfo[i]);
			return tp;
		}

		/// <summary>
		/// Gets the <see cref="VariableType"/> of the <see cref="IVariable"/> objects in this <see cref="TimeBasedVariable"/> object.
		/// </summary>
		public VariableType VariableType { get { return type; } }

		/// <summary>
		/// Gets the number of variables in this <see cref="TimeBasedVariable"/> object.
		/// </summary>
		public int VariableCount { get { return variables.Count; } }

		/// <summary>
		/// This property is true if values copied to all the <see cref="IVariable"/> objects contained in this
		/// <see cref="TimeBasedVariable"/> object.
		/// </summary>
		public bool IsValueAssigned { get { return isAssigned; } }

	}
}
