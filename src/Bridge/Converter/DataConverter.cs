/*
 * Turns the optimizer's input model data into optimizer model components: customers, workstations
 * with their workbenches and shift time patterns, raw and demanded materials, and operations built
 * from the route graph. ConvertData fixes the order of steps. Customers come first because
 * material demands look them up in customerMap. Workstations come before operations because
 * ConstructOperationOnInterval reads each workstation's workbench array back from map. Materials
 * and the dummy materials made by ProcessRoutes must be registered before operations look them up
 * by ID. Inventory costs and filtering run last, once every replenisher and consumer is attached.
 * All times are seconds from the plan start date, and 86400 is one day.
 */
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization;
using MideVio.Neo.Optimization.ModelComponents;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Exceptions;
using MideVio.Neo.Optimization.Bridge.Converter.GraphComponents;
using MideVio.Neo.Optimization.Variables;
using System;
using System.Collections;
using Workstation = MideVio.Neo.Optimization.ModelComponents.Workstation;
using Material = MideVio.Neo.Optimization.ModelComponents.Material;
using Customer = MideVio.Neo.Optimization.ModelComponents.Customer;
using SupplierPreferenceType = MideVio.Neo.Optimization.Common.SupplierPreferenceType;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
	public partial class DataConverter  
	{
		/// <summary>
		/// Holds two kinds of entries. Workstation IDs map to an IModelable[] of workbenches, or to
		/// null. Keys of the form "{TimeScale}~{shift IDs}" map to a cached TimePattern. Both share
		/// this table, so Add throws if a workstation ID equals a pattern key.
		/// </summary>
		private Hashtable map;
		/// <summary>
		/// Maps customer ID to the Customer component. ProcessCustomers fills it and
		/// GetCustomerFromMap reads it.
		/// </summary>
		private Hashtable customerMap;
		/// <summary>
		/// Each value is a SortedList mapping an order start time to an ArrayList of
		/// PlannedProductionOrder records; see ProcessPlannedOrders.
		/// </summary>
		private Hashtable sortedOrders;
		private Optimizer optimizer;
		/// <summary>
		/// Maps an output material ID to a Hashtable of root index to NodeInfo. It is only non-null
		/// while GenerateInventoryCosts runs.
		/// </summary>
		private Hashtable routeMap;

		/// <summary>
		/// Static, so dummy material names keep counting across converter instances in one process.
		/// It is incremented once per node visited in AssignDummyMaterials, so each node's
		/// output-less children get their own "~Dummy-n" name.
		/// </summary>
		private static int dummyCounter = 0;

		/// <summary>
		/// Stores the optimizer and planned orders. routeMap is created later, by
		/// GenerateInventoryCosts.
		/// </summary>
		public DataConverter(Optimizer opt, Hashtable orders)	
		{
			map = new Hashtable();
			customerMap = new Hashtable();
			optimizer = opt;
			sortedOrders = orders;
		}

		/// <summary>
		/// The order matters: each step reads components registered or mapped by the steps before
		/// it.
		/// </summary>
		public void ConvertData()
		{
			ProcessCustomers();
			ConvertWorkstations();
			ConvertMaterials();
			ProcessRoutes();
			ConstructOperations();		
			GenerateInventoryCosts();
			FilterMaterials();
		}
		
		/// <summary>
		/// Parses "HH:MM" by fixed positions and returns the shift's clock start as seconds
		/// relative to the plan start time of day. With the plan starting at 06:30 and a shift at
		/// "05:00", (5-6)*3600 + (0-30)*60 = -5400; a negative value means the shift began before
		/// the plan start.
		/// </summary>
		private int GetShiftStartTime(ModelData.Shift target)
		{
			return (short.Parse(target.StartTime.Substring(0,2))- optimizer.GetModel().PlanStartDate.Hour)*3600 +
				(short.Parse(target.StartTime.Substring(3,2))-optimizer.GetModel().PlanStartDate.Minute ) * 60;
		}
		
		private int GetShiftStartTime(string shiftId)
		{
			ModelData.Shift target = optimizer.GetShift(shiftId);
			return GetShiftStartTime(target);
		}
		
		/// <summary>
		/// Treats an end hour before the start hour as crossing midnight. "22:00"-"06:00" gives
		/// (30-22)*3600 = 28800. Identical start and end times count as a full 24 hours. Minutes
		/// may subtract: "08:30"-"16:15" gives 28800 - 900 = 27900.
		/// </summary>
		private int GetShiftDuration(ModelData.Shift shift)
		{
			int endTime = int.Parse(shift.EndTime.Substring(0,2));
			int startTime = int.Parse(shift.StartTime.Substring(0,2));
			int sMin = short.Parse(shift.StartTime.Substring(3,2));
			int eMin = short.Parse(shift.EndTime.Substring(3,2));
			if(endTime< startTime || (endTime==startTime && sMin==eMin))
				endTime+=24;
			int dur = (endTime-startTime)*3600 + (int.Parse(shift.EndTime.Substring(3,2)) - int.Parse(shift.StartTime.Substring(3,2)))*60;
			
			return dur;
		}

		private int GetShiftDuration(string shiftId)
		{
			return GetShiftDuration(optimizer.GetShift(shiftId));
		}
		
		/// <summary>
		/// Works like GetShiftStartTime, but for a break's clock start relative to the plan start.
		/// </summary>
		private int GetBreakStartTime(ModelData.Break brk)
		{
			return (short.Parse(brk.StartTime.Substring(0,2)) - optimizer.GetModel().PlanStartDate.Hour)*3600 +
				(short.Parse(brk.StartTime.Substring(3,2)) - optimizer.GetModel().PlanStartDate.Minute )*60;
		}
		
		/// <summary>
		/// Unlike GetShiftDuration, identical start and end times give 0 here, and the day wrap
		/// also applies when the hours match but the end minute is earlier. "23:45"-"00:15" gives
		/// 3600 - 1800 = 1800.
		/// </summary>
		private int GetBreakDuration(ModelData.Break brk)
		{
			int endTime = int.Parse(brk.EndTime.Substring(0,2));
			int startTime = int.Parse(brk.StartTime.Substring(0,2));
			
			if(endTime < startTime || (endTime == startTime && int.Parse(brk.EndTime.Substring(3,2)) < int.Parse(brk.StartTime.Substring(3,2))))
				endTime+=24;

			int dur = (endTime - startTime)*3600 + (int.Parse(brk.EndTime.Substring(3,2)) - int.Parse(brk.StartTime.Substring(3,2)))*60;
			return dur;
		}
		
		/// <summary>
		/// Hashtable.Add throws ArgumentException if the workstation ID is already in map.
		/// </summary>
		private void AddToModelableMap(ModelableMap mm)
		{
			map.Add(mm.ID, mm.ModelableList);
		}
		
		/// <summary>
		/// Returns null both for an absent ID and for a workstation stored with a null list, so
		/// callers use map.ContainsKey to tell them apart.
		/// </summary>
		private IModelable[] GetIModelablesFromMap(string id)
		{
			return (IModelable[])map[id];
		}

		/// <summary>
		/// Builds a step function of efficiency over time. ShiftCalendar keys are day indices from
		/// the plan start, and each entry's shifts apply from that day up to the next key. A point
		/// is added only when the efficiency differs from the last one added, so repeated rates
		/// across shifts and days collapse into one step.
		/// </summary>
		private ContinuousParameter GetShiftEfficiency(ModelData.Workstation w)
		{
			ContinuousParameter cp = new ContinuousParameter();
			
			int[] dates = new int[w.ShiftCalendar.Count];
			w.ShiftCalendar.Keys.CopyTo(dates,0);
			Array.Sort(dates);
			
			double currentEff = -1.0;
			for(int i=0;i<dates.Length;i++)
			{
				int timePoint = dates[i];
				// The last calendar entry runs to the end of the horizon in whole days; a
				// 604800-second horizon gives 7.
				int time = i == dates.Length-1 ? optimizer.GetModel().DetailedScheduleDuration/86400 : dates[i+1];
				WorkstationShift[] shifts = (WorkstationShift[])w.ShiftCalendar[dates[i]];

				if(shifts == null || shifts.Length == 0)
					continue;
				ModelData.Shift[] ms = new ModelData.Shift[shifts.Length];
				
				// converting contents of WorkstationShifts to Shifts
				for(int sc=0;sc<shifts.Length;sc++)
					ms[sc] = optimizer.GetShift(shifts[sc].ShiftId);
				
				while(timePoint < time)
				{
					// Day 0 skips shifts that ended before the plan start. The first shift still
					// running supplies the rate at time 0.
					if(timePoint == 0)
					{
						int sIndex;
						for(sIndex=0;sIndex<ms.Length;sIndex++)
							if(GetShiftStartTime(ms[sIndex]) + GetShiftDuration(ms[sIndex]) >= 0)
								break;

						if(sIndex < ms.Length)
						{
							cp.Add(0, shifts[sIndex].EfficiencyRate);
							currentEff = shifts[sIndex].EfficiencyRate;
							for(sIndex++;sIndex<ms.Length;sIndex++)
							{
								if(shifts[sIndex].EfficiencyRate == currentEff)
									continue;
								currentEff = shifts[sIndex].EfficiencyRate;
								int startTime = GetShiftStartTime(ms[sIndex]);
								// A later day-0 shift whose clock start falls before the plan
								// start is placed at its next occurrence, one day on.
								if(startTime < 0)
									startTime+=86400;
								cp.Add(startTime , shifts[sIndex].EfficiencyRate);
							}
						}
					}
					else
					{
						for(int sIndex=0;sIndex<ms.Length;sIndex++)
						{
							if(shifts[sIndex].EfficiencyRate == currentEff)
								continue;
							currentEff = shifts[sIndex].EfficiencyRate;
							// Later days place each shift at its clock start plus the day offset.
							// currentEff carries over from the previous day.
							cp.Add(GetShiftStartTime(ms[sIndex]) + timePoint*86400, shifts[sIndex].EfficiencyRate);
						}
					}
					timePoint++;
				}// end of while
			} // end of for dates
			return cp;
		}

		/// <summary>
		/// Uses each capacity's switch time as the step point and its count as the value.
		/// </summary>
		private ContinuousParameter ToContinuousParameter(Capacity[] c)
		{
			ContinuousParameter cp = new ContinuousParameter();
			for(int i=0;i<c.Length;i++)
				cp.Add(c[i].SwitchTime, c[i].CapacityCount);
			return cp;
		}

		/// <summary>
		/// Builds one day's time pattern measured from the first shift's start. Each shift adds
		/// points every timeScale seconds from its start, plus its end. A shift whose clock start
		/// is earlier than the first shift's is taken as next day. With shifts 06:00-14:00 and
		/// 14:00-22:00, plan start 06:00 and timeScale 3600, the first gives 0,3600,...,28800. The
		/// second starts at diff 28800, equal to the last point, so the pattern's last segment is
		/// merged into it. Breaks are then cut out as gaps. shifts must not be empty.
		/// </summary>
		private TimePattern GenerateTimePattern(ModelData.Shift[] shifts, int timeScale)
		{
			TimePattern tp = new TimePattern();
			int startTime;
			int shiftStart = GetShiftStartTime(shifts[0]);
			for(int i=0;i<shifts.Length;i++)
			{
				startTime = GetShiftStartTime(shifts[i]);
				int duration = GetShiftDuration(shifts[i]);

				if(startTime < shiftStart)
					startTime+=86400;

				int diff = startTime - shiftStart;
				int time = 0;
				ArrayList al = new ArrayList();
				try
				{
					// When this shift starts exactly where the pattern ends, the pattern is
					// rebuilt without its last segment. That segment's points, minus its end, are
					// prepended to this shift's list so the two run as one segment.
					if(tp.LastTimePoint == time + diff)
					{
						TimePattern newtp = new TimePattern();
						tp.Reset();
						while(tp.HasMoreElements)
						{
							int[] p = tp.Next();
							if(tp.HasMoreElements)
								newtp.AddTimePoints(p);
							else
							{
								for(int ix=0;ix<p.Length-1;ix++)
									al.Add(p[ix]);
							}
						}
						tp = newtp;
					}
				}catch(InvalidOperationException)
				{
				}
				
				for(;time<duration;time+=timeScale)
					al.Add(time+diff);

				// The end point is always added, so a duration that is not a multiple of timeScale
				// gets a shorter last step. 27000 s at 3600 gives 0,...,25200 and then 27000.
				al.Add(diff + duration);
				int[] timePoints = new int[al.Count];
				al.CopyTo(timePoints);

				tp.AddTimePoints(timePoints);

				if(shifts[i].Breaks != null && shifts[i].Breaks.Length > 0)
				{
					for(int bci=0;bci < shifts[i].Breaks.Length; bci++)
					{
						// Breaks are placed relative to the first shift's start. A break clock
						// time before that start is moved forward a day, as a shift is.
						int breakStart = GetBreakStartTime(shifts[i].Breaks[bci]);
						if(breakStart < shiftStart)
							breakStart+=86400;
						breakStart-=shiftStart;
                        int breakDuration = GetBreakDuration(shifts[i].Breaks[bci]);
						// InsertGap returns a new pattern, so tp is replaced for each break.
						tp = tp.InsertGap(breakStart, breakStart+breakDuration);
					}
				}
			}			
			return tp;
		}

		/// <summary>
		/// Produces one TimePeriods per day within the horizon, each a shared shift pattern offset
		/// to its day. Day 0 is built separately so shifts that ended before the plan start are
		/// dropped. A shift already running at the plan start is cut to begin at time 0. Later days
		/// reuse a pattern cached in map by time scale and shift IDs.
		/// </summary>
		private TimePeriods[] GetTimePeriods(ModelData.Workstation w)
		{
			ArrayList periods = new ArrayList();
			int[] dates = new int[w.ShiftCalendar.Count];
			w.ShiftCalendar.Keys.CopyTo(dates,0);
			Array.Sort(dates);

			for(int i=0;i<dates.Length;i++)
			{
				// dates is sorted, so the first key at or past the horizon ends the loop.
				if(dates[i]*86400 >= optimizer.GetModel().DetailedScheduleDuration ) 
					break;
				WorkstationShift[] shifts = (WorkstationShift[])w.ShiftCalendar[dates[i]];
				
				if(shifts == null || shifts.Length == 0)
					continue;

				int timePoint = dates[i];
				int time = i == dates.Length-1 ? optimizer.GetModel().DetailedScheduleDuration/86400 : dates[i+1];
				// Later days are offset from the first shift's clock start, since
				// GenerateTimePattern measures from shifts[0].
				int startTime = GetShiftStartTime(shifts[0].ShiftId);
				if(timePoint == 0)
				{
					// Check whether the first used shift has ended or starts just at time 0.
					// If either is the case, an extra day period should not be added.

					int j = 0;
					ModelData.Shift currShift = null;
					for(j=0; j<shifts.Length;j++)
					{
						currShift = optimizer.GetShift(shifts[j].ShiftId);
						if(GetShiftStartTime(currShift) + GetShiftDuration(currShift) >= 0)
							break;
					}

					// When j reaches shifts.Length, every day-0 shift ended before the plan start,
					// and no period is added for day 0.
					if(j != shifts.Length)
					{
						// A shift starting exactly at the plan start needs no trimming, so the
						// pattern is offset 0.
						if(GetShiftStartTime(currShift) == 0)
						{
							ModelData.Shift[] modelShifts = new ModelData.Shift[shifts.Length-j];
							int k=0;
					
							while(j < shifts.Length)
								modelShifts[k++] = optimizer.GetShift(shifts[j++].ShiftId);
							periods.Add(new TimePeriods(GenerateTimePattern(modelShifts, w.TimeScale), 0));
						}
						// there should be a "phantom shift" in this case
						else
						{
							ModelData.Shift[] modelShifts = new ModelData.Shift[shifts.Length-j];
							int l = 0;
							// A negative start means this shift is already running at the plan
							// start.
							if(GetShiftStartTime(currShift) < 0)
							{
								System.DateTime dPlanStart = optimizer.GetModel().PlanStartDate;
								// When the running shift ends exactly at the plan start, it is
								// dropped by shrinking the array by one. Otherwise it is replaced
								// by a shift from the plan start to its own end.
								if(!(dPlanStart.Hour == short.Parse(currShift.EndTime.Substring(0,2)) &&
									dPlanStart.Minute == short.Parse(currShift.EndTime.Substring(3,2))
									))
								{
									l++;
									modelShifts[0] = new MideVio.Neo.ModelData.Shift();
									// Zero-pads to "HH:MM" (6:05 becomes "06:05"), so
									// GetShiftStartTime gives 0 for this shift.
									modelShifts[0].StartTime = (dPlanStart.Hour < 10 ? "0" : "")+dPlanStart.Hour +":"+ (dPlanStart.Minute < 10 ? "0" : "") + dPlanStart.Minute;
									modelShifts[0].Breaks = currShift.Breaks;
									modelShifts[0].EndTime = currShift.EndTime;
									modelShifts[0].ShiftId = "~DummyShift";
								}
								else
									modelShifts = new MideVio.Neo.ModelData.Shift[modelShifts.Length-1];
								// Skips the original running shift, which the replacement or the
								// shrink has taken care of.
								j++;
							}
							while(j < shifts.Length)
								modelShifts[l++] = optimizer.GetShift(shifts[j++].ShiftId);
							// When the first running shift starts after the plan start, nothing is
							// trimmed. The period is offset by that shift's start.
							periods.Add(new TimePeriods(GenerateTimePattern(modelShifts, w.TimeScale), GetShiftStartTime(modelShifts[0])));

							
						}
					}

					// Day 0 is done, so the generic loop below starts from day 1.
					timePoint++;
				}

				// check whether there are more days than there are periods
				// add new periods in that case

				TimePattern tp = null;
				if(timePoint < time)
				{
					
					// The key is the time scale followed by the shift IDs joined without
					// separators. TimeScale 900 with shifts "A" and "B" gives "900~AB".
					string key = w.TimeScale + "~";
					
					for(int j=0;j<shifts.Length;j++)
					{
						ModelData.Shift s = optimizer.GetShift(shifts[j].ShiftId);
						key +=s.ShiftId;
					}
					tp = (TimePattern)map[key];
					if(tp == null)
					{
						ModelData.Shift[] modelShifts = new ModelData.Shift[shifts.Length];

						for(int j=0;j<shifts.Length;j++)
							modelShifts[j] = optimizer.GetShift(shifts[j].ShiftId);
						tp = GenerateTimePattern(modelShifts, w.TimeScale);
						map.Add(key, tp);
					}
				}

				// Adds one period per remaining day, up to the next calendar key or the horizon,
				// whichever is sooner. When no days remain, tp stays null and this loop does not
				// run.
				for(;timePoint< Math.Min(time,(optimizer.GetModel().DetailedScheduleDuration/86400)); timePoint++)
					periods.Add(new TimePeriods(tp,startTime + timePoint*86400));
			}
			
			TimePeriods[] perArray = new MideVio.Neo.Optimization.Variables.TimePeriods[periods.Count];
			periods.CopyTo(perArray);
			return perArray;
		}

		/// <summary>
		/// Returns the intervals where the capacity count is 0, or null if there are none.
		/// Capacities are sorted by switch time in place, reordering the caller's array.
		/// SortedList.Add throws on two equal switch times. Counts (0,1),(3600,0),(7200,2) give
		/// [3600,7200]. A count still 0 at the end runs to the horizon. c must not be empty.
		/// </summary>
		private Period[] GetDownTime(Capacity[] c)
		{
			// sort Capacities using switch points
			SortedList sl = new SortedList();
			int i;
			for(i=0;i<c.Length;i++)
				sl.Add(c[i].SwitchTime, c[i]);
			
			for(i=0;i<c.Length;i++)
				c[i] = (Capacity)sl.GetByIndex(i);

			ArrayList down = new ArrayList();
			// A first count of 0 starts a down period at 0, since sp begins at 0.
			bool active = c[0].CapacityCount > 0 ? true : false;
			int sp = 0;

			for(int j=0;j<c.Length;j++)
			{
				if(active && c[j].CapacityCount == 0)
				{
					active = false;
					sp = c[j].SwitchTime;
				}
				else if(!active && c[j].CapacityCount > 0)
				{
					active = true;
					down.Add(new Period(sp, c[j].SwitchTime));
				}
			}
			if(!active)
				down.Add(new Period(sp, optimizer.GetModel().DetailedScheduleDuration));

			if(down.Count == 0)
				return null;
			else
			{
				Period[] pArr = new Period[down.Count];
				down.CopyTo(pArr);
				return pArr;
			}
		}

		/// <summary>
		/// Cuts downtime and frozen periods out of every daily period. An entry for which InsertGap
		/// returns null is dropped. When there is nothing to cut, the same input array is returned,
		/// so several machines may share it.
		/// </summary>
		private TimePeriods[] GetModifiedPeriods(TimePeriods[] periods, Capacity[] c, Period[] fp)
		{
			Period[] cutPeriods = GetDownTime(c);

			if(cutPeriods == null && fp == null)
				return periods;
			else if(cutPeriods == null)
				cutPeriods = new Period[0];
			if(fp != null)
				cutPeriods = Period.Combine(cutPeriods, fp);
			ArrayList holeyPeriods = new ArrayList();
			
			for(int i=0;i<periods.Length;i++)
			{
				TimePeriods tPer = periods[i];
				for(int j=0;j<cutPeriods.Length;j++)
				{
					tPer = tPer.InsertGap(cutPeriods[j].StartTime, cutPeriods[j].EndTime);
					if(tPer == null)
						break;
				}
				if(tPer != null)
					holeyPeriods.Add(tPer);
			}

			TimePeriods[] tpArr = new MideVio.Neo.Optimization.Variables.TimePeriods[holeyPeriods.Count];
			holeyPeriods.CopyTo(tpArr);
			return tpArr;
		}
		
		/// <summary>
		/// For each workstation, builds a Workstation with its shift efficiency. Each machine
		/// becomes a workbench over the shift periods minus downtime and frozen order periods.
		/// Setup groups come from the matrix, then the initial mode and frozen modes are set and
		/// the workbench is registered. A workstation with no periods or no usable machine is still
		/// put in map, with null.
		/// </summary>
		private void ConvertWorkstations()
		{
			ModelData.Workstation[] ws = optimizer.GetWorkstations();
			Hashtable fixedMachines = ProcessPlannedOrders();
		
			for(int i=0;i<ws.Length;i++)
			{
				Workstation aWs = new Workstation(ws[i].WorkstationId, ws[i].IsLimitedCapacity, ws[i].TimeScale);
				aWs.SetEfficiency(GetShiftEfficiency(ws[i]));
				TimePeriods[] timePeriodArr = GetTimePeriods(ws[i]);
				
				if(timePeriodArr == null || timePeriodArr.Length == 0)
				{
					AddToModelableMap(new ModelableMap(ws[i].WorkstationId,null));
					continue;
				}
				ArrayList workbenches  = new ArrayList();

				for(int j=0;j<ws[i].Machines.Length;j++)
				{
					Period[] frozenPeriods = null;
					// Frozen periods come from planned orders whose key matches this machine ID.
					if(fixedMachines != null && fixedMachines.Contains(ws[i].Machines[j].MachineId))
					{
						ArrayList ordersforThis = (ArrayList)fixedMachines[ws[i].Machines[j].MachineId];
						frozenPeriods = new Period[ordersforThis.Count];
						for(int k=0;k<ordersforThis.Count;k++)
							frozenPeriods[k] = ((FixedPeriods)ordersforThis[k]).Period;
						
					}
					TimePeriods[] mTimePeriodArr = GetModifiedPeriods(timePeriodArr, ws[i].Machines[j].Capacities, frozenPeriods);

					if(mTimePeriodArr == null || mTimePeriodArr.Length == 0)
						continue;
					Workbench wb = aWs.CreateWorkbench(ws[i].Machines[j].MachineId, mTimePeriodArr, ToContinuousParameter(ws[i].Machines[j].Capacities));
					workbenches.Add(wb);
					
					// Setup groups are created per workbench, keyed by ID, so each matrix ID
					// becomes one group. The idle group ID never becomes a group.
					Hashtable sgs = new Hashtable();
					
					for(int k=0;k<ws[i].SetupGroupMatrixEntries.Length;k++)
					{
						SetupGroup beforeGroup = (SetupGroup)sgs[ws[i].SetupGroupMatrixEntries[k].SetupGroupIdBefore];
						if(beforeGroup == null && !ws[i].SetupGroupMatrixEntries[k].SetupGroupIdBefore.Equals(optimizer.GetModel().IdleSetupGroupId))
						{
							beforeGroup = wb.AddSetupGroup(ws[i].SetupGroupMatrixEntries[k].SetupGroupIdBefore);
							sgs.Add(beforeGroup.ID, beforeGroup);
						}
						SetupGroup afterGroup = (SetupGroup)sgs[ws[i].SetupGroupMatrixEntries[k].SetupGroupIdAfter];
						if(afterGroup == null && !ws[i].SetupGroupMatrixEntries[k].SetupGroupIdAfter.Equals(optimizer.GetModel().IdleSetupGroupId))
						{
							afterGroup = wb.AddSetupGroup(ws[i].SetupGroupMatrixEntries[k].SetupGroupIdAfter);
							sgs.Add(afterGroup.ID, afterGroup);
						}
						// Both sides idle: there is nothing to record.
						if(beforeGroup == null && afterGroup == null)
							continue;

						if(!ws[i].SetupGroupMatrixEntries[k].SetupGroupIdAfter.Equals(optimizer.GetModel().IdleSetupGroupId) &&
							!ws[i].SetupGroupMatrixEntries[k].SetupGroupIdBefore.Equals(optimizer.GetModel().IdleSetupGroupId))
						{
							try
							{
								// Transition times are in time-scale units: 1800 s with TimeScale
								// 900 gives 2.0. A repeated pair throws ArgumentException. It is
								// tolerated when the time is the same; otherwise it becomes a
								// TransitionTimeError.
								beforeGroup.AddTransition(afterGroup, (double)ws[i].SetupGroupMatrixEntries[k].TransitionDuration/ws[i].TimeScale);
							}catch(ArgumentException)
							{
								// catch new exception for wrong transition time and throw it
								if(beforeGroup.GetTransitionTime(afterGroup) != (double)ws[i].SetupGroupMatrixEntries[k].TransitionDuration/ws[i].TimeScale)
								{
									string reason = "Setup group: "+beforeGroup.ID+","+afterGroup.ID+" Duplicate entry with different transition times";
									OptimizationException.Throw(OptimizationErrorType.TransitionTimeError, reason);
								}
							}
						}
						else
							if(ws[i].SetupGroupMatrixEntries[k].SetupGroupIdBefore.Equals(optimizer.GetModel().IdleSetupGroupId))
							afterGroup.FromIdle = (double)ws[i].SetupGroupMatrixEntries[k].TransitionDuration/ws[i].TimeScale;
						else
							beforeGroup.ToIdle = (double)ws[i].SetupGroupMatrixEntries[k].TransitionDuration/ws[i].TimeScale;
					}
					if(optimizer.GetModel().UseCurrentState)
					{
						if(ws[i].Machines[j].CurrentSetupGroupId.Equals(optimizer.GetModel().IdleSetupGroupId))
							wb.InitCurrentAsIdle();
						else
						{
							// The machine starts in the first mode of its current setup group.
							IMode[] modes = wb.GetModes(ws[i].Machines[j].CurrentSetupGroupId);
							wb.CurrentMode = modes[0];
						}
					}
					else
						wb.InitCurrentAsIdle();


					if(fixedMachines != null && fixedMachines.Contains(wb.ID))
					{
						ArrayList ordersforThis = (ArrayList)fixedMachines[wb.ID];
						for(int k=0;k<ordersforThis.Count;k++)
						{
							// Each frozen order fixes the workbench to the mode of its operation's
							// setup group, at the end of the frozen period.
							wb.AssignModeToTime(wb.GetModes(((FixedPeriods)ordersforThis[k]).Mode)[0], 
								((FixedPeriods)ordersforThis[k]).Period.EndTime);
						}
					}
					optimizer.AddModelable(wb);
				}
				if(workbenches.Count == 0)
					AddToModelableMap(new ModelableMap(ws[i].WorkstationId, null));
				else
				{
					Workbench[] wArr = new Workbench[workbenches.Count];
					workbenches.CopyTo(wArr, 0);
					AddToModelableMap(new ModelableMap(ws[i].WorkstationId, wArr));
				}
			}
		}

		/// <summary>
		/// Prepares the route graph below n. Children with no output share one dummy material,
		/// named "~Dummy-" plus the counter. Children are grouped by output. If there is more than
		/// one output group, n is detached from its parents and replaced by one node per group. The
		/// first copy keeps n's ID and the rest get "Copy~" plus the ID; each copy is re-added to
		/// every parent with that group as children. The method then recurses into n's original
		/// children.
		/// </summary>
		private void AssignDummyMaterials(Node n)
		{
			if(n.Children == null)
				return;
			
			Hashtable ht = new Hashtable(3,.75F);
		
			for(int i=0;i < n.Children.Length; i++)
			{
				if(n.Children[i].Out == null)
				{
					// Every output-less child of this node gets the same name. The material is
					// registered only for the first such child.
					string dummy = "~Dummy-"+dummyCounter;
						
					if(!ht.ContainsKey(dummy))
					{
						ArrayList outMat = new ArrayList(3);
						outMat.Add(n.Children[i]);
						ht.Add(dummy, outMat);
						outMat = null;
						
						SemiOrFinishedMaterial mat = new SemiOrFinishedMaterial(dummy);
						mat.MaxStockLevel = -1;
						mat.MinLotSize = -1;
						mat.Pegging = false;
						mat.ScrapRate = 0;
						mat.SafetyStock = -1;
						mat.SetContinuous(true);
						optimizer.AddModelable(mat);
					}
					else
						((ArrayList)ht[dummy]).Add(n.Children[i]);

					n.Children[i].Out = dummy;
				}
				else
				{
					if(!ht.ContainsKey(n.Children[i].Out))
					{
						ArrayList outMat = new ArrayList(3);
						outMat.Add(n.Children[i]);
						ht.Add(n.Children[i].Out, outMat);
						outMat = null;
					}
					else
						((ArrayList)ht[n.Children[i].Out]).Add(n.Children[i]);
				}
			}
			dummyCounter++;

			// With a single output group, n is left in place.
			if(ht.Count > 1)
			{
				string[] out_mat = new string[ht.Count];
				ht.Keys.CopyTo(out_mat,0);
				Node[] parents;
				
				if( (parents = n.Parents) != null)
					for(int i=0;i<parents.Length; i++)
						parents[i].RemoveChild(n);
								
				for(int i=0;i<out_mat.Length;i++)
				{
					// Copies keep n's Limit and Out. The "Copy~" prefix lets later steps find the
					// original operation ID.
					Node nn = new Node((i == 0) ? n.ID : "Copy~"+n.ID);
					nn.Limit = n.Limit;
					nn.Out = n.Out;
					int psCount;
					if(parents != null)
						for(psCount = 0; psCount < parents.Length; psCount++)
							parents[psCount].AddChild(nn);
					ArrayList al = (ArrayList)ht[out_mat[i]];
					for(int j=0;j<al.Count;j++)
						nn.AddChild((Node)al[j]);
				}
			}

			ht = null;
			// Recursion follows n.Children, which are the same child nodes now attached to the
			// copies.
			for(int i=0;i<n.Children.Length; i++)
				AssignDummyMaterials(n.Children[i]);
		}

		/// <summary>
		/// Visits each node once. A root's valid times are its Limit. Other nodes use the union of
		/// their parents' operation validity intervals, intersected with the Limit. The node's
		/// operations are built over those times with temporary dummy inputs. Where the operation
		/// is undefined within the valid span, child operations are copied to produce this node's
		/// output. Then each child is processed.
		/// </summary>
		private void OpDefinitionAndCopy(Node n)
		{
			if(n.IsProcessed)
				return;
			n.IsProcessed = true;
			
			// Strips the five-character "Copy~" prefix to get the operation data ID.
			ModelData.Operation[] op = optimizer.GetOperation((n.ID.IndexOf("Copy~")!=-1) ? n.ID.Substring(5) : n.ID);
			Period[] validTimes = null;

			if(n.Parents != null && n.Parents.Length > 0)
			{
				for(int i=0; i < n.Parents.Length; i++)
				{
					ModelData.Operation[] parOp = optimizer.GetOperation((n.Parents[i].ID.IndexOf("Copy~")!=-1) ? n.Parents[i].ID.Substring(5) : n.Parents[i].ID);
					Period[] tempPer = OpDefinitionIntervals(parOp);
					validTimes = Period.Combine(validTimes, tempPer);
				}
				validTimes = n.Limit.Intersection(validTimes);
			}
			else
				validTimes = new Period[]{n.Limit};
			
			if(validTimes != null && validTimes.Length > 0)
			{
				// Dummy inputs are named from the first child's output. After
				// AssignDummyMaterials, output-less children share one dummy name.
				string dn = (n.Children != null && n.Children.Length != 0) ? n.Children[0].Out : null;
				AddDummyInputs(op, dn, PeriodsForUsedDummy(n));

				for(int i=0;i < validTimes.Length; i++)
				{
					ConstructOperationOnInterval(op, validTimes[i], n.Out);
				}
				// Removes the dummy inputs again from these operation records.
				RemoveDummyMaterials(op);
			}
			if(n.Children == null || n.Children.Length == 0)
				return;
			if(validTimes != null && validTimes.Length > 0)
				validTimes = Period.Intersection(validTimes, UndefinedValidityTime(op, new Period(validTimes[0].StartTime, validTimes[validTimes.Length-1].EndTime)));

			for(int i=0;i < n.Children.Length; i++)
			{
				if(validTimes != null && validTimes.Length > 0)
				{
					for(int k=0;k < validTimes.Length; k++)
					{
						DepthFirstOpCopy(validTimes[k], n.Children[i], n.Out);
					}
				}
				OpDefinitionAndCopy(n.Children[i]);
			}
		}

		
		/// <summary>
		/// For each operation version, clips p to its validity. The result is split at input
		/// validity boundaries that fall strictly inside. An interval [0,100] with an input valid
		/// from 40 gives points 0,40,100 and sub-intervals [0,40] and [40,100]. Each sub-interval
		/// is added to every workbench of the operation's workstation, with only the inputs whose
		/// validity meets it.
		/// </summary>
		private void ConstructOperationOnInterval(ModelData.Operation[] op, Period p, string output)
		{
			if(op != null && op.Length > 0)
			{
				for(int i=0;i<op.Length;i++)
				{
					Period interval = p.Intersection(new Period(op[i].ValidityStartTime, op[i].ValidityEndTime));
					if(interval == null)
						continue;

					IModelable[] workbenches = null;

					// A workstation mapped to null has no usable workbench, so the version is
					// skipped.
					if(map.ContainsKey(op[i].WorkstationId))
					{
						workbenches = GetIModelablesFromMap(op[i].WorkstationId);
						if(workbenches == null)
							continue;
					}
					Material outMat = optimizer.GetModelableMaterial(output);
					Material[] operationInputs = null;
					if(op[i].OperationInputMaterials != null && op[i].OperationInputMaterials.Length > 0)
					{
						operationInputs = new Material[op[i].OperationInputMaterials.Length];
						for(int j=0 ;j < operationInputs.Length; j++)
							operationInputs[j] = optimizer.GetModelableMaterial(op[i].OperationInputMaterials[j].MaterialId);
					}

					SortedList timePoints = new SortedList();
					timePoints.Add(interval.StartTime, interval.StartTime);
					timePoints.Add(interval.EndTime, interval.EndTime);
					if(operationInputs != null)
					{
						for(int j=0;j<operationInputs.Length;j++)
						{
							if(op[i].OperationInputMaterials[j].ValidityStartTime > interval.StartTime && op[i].OperationInputMaterials[j].ValidityStartTime < interval.EndTime)
								if(!timePoints.ContainsKey(op[i].OperationInputMaterials[j].ValidityStartTime))
									timePoints.Add(op[i].OperationInputMaterials[j].ValidityStartTime, op[i].OperationInputMaterials[j].ValidityStartTime);
							if(op[i].OperationInputMaterials[j].ValidityEndTime < interval.EndTime && op[i].OperationInputMaterials[j].ValidityEndTime > interval.StartTime)
								if(!timePoints.ContainsKey(op[i].OperationInputMaterials[j].ValidityEndTime))
									timePoints.Add(op[i].OperationInputMaterials[j].ValidityEndTime, op[i].OperationInputMaterials[j].ValidityEndTime);
						}
					}
					
					for(int tc=0; tc < timePoints.Count-1; tc++)
					{
						Period newP = new Period((int)timePoints.GetByIndex(tc),(int)timePoints.GetByIndex(tc+1));
						for(int wc=0;wc < workbenches.Length; wc++)
						{
							Workbench wb = (Workbench)workbenches[wc];

							ModelComponents.Operation mop = wb.AddOperation(op[i].OperationId, op[i].SetupGroupId, 
								newP.StartTime , newP.EndTime, outMat, op[i].Duration);
							// A null result stops the remaining workbenches for this sub-interval.
							if(mop == null)
								break;
							if(operationInputs != null)
							{
								for(int j=0;j < op[i].OperationInputMaterials.Length; j++)
									if(new Period(op[i].OperationInputMaterials[j].ValidityStartTime, 
										op[i].OperationInputMaterials[j].ValidityEndTime).Intersection(
										new Period(newP.StartTime, newP.EndTime)) != null)
										mop.AddInputMaterial(operationInputs[j], op[i].OperationInputMaterials[j].Quantity);
							}
						
							mop.BaseQuantity = op[i].BaseQty;
							mop.HRQuantity  = op[i].HRCount;
						}
					}
				}
			}
			op = null;
		}

		/// <summary>
		/// Builds n's operations within p, but producing the ancestor's output. For parts of p
		/// where n's operation is undefined, recurses into n's children.
		/// </summary>
		private void DepthFirstOpCopy(Period p, Node n, string output)
		{
			ModelData.Operation[] op = optimizer.GetOperation((n.ID.IndexOf("Copy~")!=-1) ? n.ID.Substring(5) : n.ID);
			string dn = (n.Children != null && n.Children.Length != 0) ? n.Children[0].Out : null; 
			AddDummyInputs(op, dn, PeriodsForUsedDummy(n));
			ConstructOperationOnInterval(op, p, output);
			RemoveDummyMaterials(op);
			
			if(n.Children == null || n.Children.Length == 0 || p == null)
				return;

			for(int j=0; j < n.Children.Length; j++)
			{
				Period[] validTimes = UndefinedValidityTime(op, p);
				if(validTimes != null && validTimes.Length > 0)
				{
					for(int k=0;k < validTimes.Length; k++)
						DepthFirstOpCopy(validTimes[k], n.Children[j], output);
				}					
			}
		}
		
		/// <summary>
		/// Appends one input per period in useDummy, each with quantity 1 and valid over that
		/// period. Two existing inputs and one period give three. The records are changed in place;
		/// a null useDummy changes nothing.
		/// </summary>
		private void AddDummyInputs(ModelData.Operation[] op, string dummyName, Period[] useDummy)
		{
			if(useDummy == null)
				return;
			for(int i=0;i< op.Length; i++)
			{
				ModelData.OperationInputMaterial[] oip = new ModelData.OperationInputMaterial[op[i].OperationInputMaterials == null ? useDummy.Length : op[i].OperationInputMaterials.Length + useDummy.Length];
				if(op[i].OperationInputMaterials != null)
					System.Array.Copy(op[i].OperationInputMaterials, oip, op[i].OperationInputMaterials.Length);

				int ind = op[i].OperationInputMaterials == null ? 0 : op[i].OperationInputMaterials.Length;
				for(int j=0;j<useDummy.Length;j++)
				{
					oip[j+ind] = new ModelData.OperationInputMaterial();
					oip[j+ind].MaterialId = dummyName;
					oip[j+ind].Quantity = 1;
					oip[j+ind].ValidityStartTime = useDummy[j].StartTime;
					oip[j+ind].ValidityEndTime = useDummy[j].EndTime;
				}
				op[i].OperationInputMaterials = oip;
			}
		}

		/// <summary>
		/// Drops every input whose ID contains "~Dummy-". An empty result becomes null, including
		/// for an operation that had an empty input array.
		/// </summary>
		private void RemoveDummyMaterials(ModelData.Operation[] op)
		{
			for(int i=0;i< op.Length; i++)
			{
				ArrayList al = new ArrayList();
				if(op[i].OperationInputMaterials != null)
				{
					for(int j=0;j < op[i].OperationInputMaterials.Length; j++)
						if(op[i].OperationInputMaterials[j].MaterialId.IndexOf("~Dummy-") == -1)
							al.Add(op[i].OperationInputMaterials[j]);
				}
				if(al.Count == 0)
					op[i].OperationInputMaterials=null;
				else
				{
					op[i].OperationInputMaterials = new ModelData.OperationInputMaterial[al.Count];
					al.CopyTo(op[i].OperationInputMaterials); 
				}
			}
		}
		
		/// <summary>
		/// Returns the parts of p not covered by any version of the operation.
		/// </summary>
		private Period[] UndefinedValidityTime(ModelData.Operation[] op, Period p)
		{
			if(p == null)
				return null;
			Period[] def = OpDefinitionIntervals(op);
			return p.Difference(def);
		}
		
		/// <summary>
		/// Like the single-period overload, but over several periods; returns null when nothing is
		/// left.
		/// </summary>
		private Period[] UndefinedValidityTime(ModelData.Operation[] op, Period[] p)
		{
			if(p == null || p.Length == 0)
				return null;
			Period[] def = OpDefinitionIntervals(op);
			ArrayList al = new ArrayList();
			for(int i=0; i < p.Length; i++)
			{
				Period[] temp = p[i].Difference(def);
				if(temp != null && temp.Length > 0)
					for(int j=0; j < temp.Length; j++)
						al.Add(temp[j]);
			}

			if(al.Count == 0)
				return null;
			def = new Period[al.Count];
			al.CopyTo(def);
			return def;
		}

		/// <summary>
		/// Returns the union of all versions' validity intervals, or null for an empty array.
		/// </summary>
		private Period[] OpDefinitionIntervals(ModelData.Operation[] op)
		{
			Period[] periods = null;

			for(int i=0;i<op.Length; i++)
			{
				Period p = new Period(op[i].ValidityStartTime, op[i].ValidityEndTime);
				periods = p.Combine(periods);
			}
			return periods;
		}
		
		/// <summary>
		/// Collects the union of operation validity intervals over all descendants of n, clipped to
		/// the horizon. A child's intervals count even when it is a leaf; only nodes with children
		/// are pushed for further expansion.
		/// </summary>
		private Period[] PeriodsForUsedDummy(Node n)
		{
			Period[] periods = null;
			Stack s = new Stack();
			s.Push(n);
			while(s.Count > 0)
			{
				Node temp = (Node)s.Pop();
				if(temp.Children != null && temp.Children.Length > 0)
				{
					for(int i=0;i<temp.Children.Length;i++)
					{
						periods = Period.Combine(periods, optimizer.OpDefinitionIntervals(
							(temp.Children[i].ID.IndexOf("Copy~")!=-1) ? temp.Children[i].ID.Substring(5) : temp.Children[i].ID));
						if(temp.Children[i].Children != null && temp.Children[i].Children.Length > 0)
							s.Push(temp.Children[i]);
					}
				}
			}

			return (new Period(0, optimizer.GetModel().DetailedScheduleDuration)).Intersection(periods);
		}

		private void ProcessRoutes()
		{
			Node[] roots = optimizer.GetRouteGraph().Roots;
			for(int i=0;i<roots.Length;i++)
			{
				// A root's output is the product of the first record for its operation ID. Dummy
				// assignment below relies on this Out.
				roots[i].Out = optimizer.GetOperation(roots[i].ID)[0].ProductId;
				AssignDummyMaterials(roots[i]);
			}
		}

		private void ConstructOperations()
		{
			for(int i=0;i<optimizer.GetRouteGraph().Roots.Length;i++)
				OpDefinitionAndCopy(optimizer.GetRouteGraph().Roots[i]);
		}

		/// <summary>
		/// Points run every timeScale seconds, or daily when timeScale is 0 or less, and always end
		/// at the horizon. With lead 0 they start at -1. With a lead they start at 0 and stop
		/// before horizon minus lead. For a horizon of 259200 at 86400 s: lead 0 gives -1, 86399,
		/// 172799, 259200; lead 3600 gives 0, 86400, 172800, 259200.
		/// </summary>
		private TimePeriods[] ToDailyTimePeriods(int timeScale, int lead)
		{
			TimePattern tp = new TimePattern();
			TimePeriods[] tpArr = new TimePeriods[1];

			int time = lead == 0 ? -1: 0;
			int td = timeScale > 0 ? timeScale : 86400;
			ArrayList al = new ArrayList();

			for(;time < optimizer.GetModel().DetailedScheduleDuration-lead; time+=td)
				al.Add(time);
			al.Add(optimizer.GetModel().DetailedScheduleDuration);
			
			int[] timePoints = new int[al.Count];
			for(int i=0;i<timePoints.Length;i++)
				timePoints[i] = (int)al[i];
			tp.AddTimePoints(timePoints);
			tpArr[0] = new TimePeriods(tp,0);

			return tpArr;
		}

		/// <summary>
		/// Periods of a non-daily load period: NonPeriodic is one period over the horizon, with the
		/// lead time applied as in ToDailyTimePeriods.
		/// </summary>
		private TimePeriods[] ToTimePeriods(ModelData.LoadPeriod loadPeriod, int lead)
		{
			// A step of horizon+1 leaves a single period: -1 to the horizon with lead 0, or 0 to
			// the horizon otherwise.
			return ToDailyTimePeriods(optimizer.GetModel().DetailedScheduleDuration + 1, lead);
		}

		/// <summary>
		/// Returns the transportation time of the first SupplierToMain link from this supplier, or
		/// 0 if none.
		/// </summary>
		private int GetLeadTime(string supplierId)
		{
			ModelData.LocationLink[] links = optimizer.GetLocationLinks();
			if(links == null)
				return 0;
			
			for(int i=0;i<links.Length;i++)
			{
				if(links[i].LinkType != LocationLinkType.SupplierToMain)
					continue;
				if(links[i].SourceLocationId.Equals(supplierId))
					return links[i].TransportationTime;
			}
			return 0;
		}

		/// <summary>
		/// Time 0 holds the current stock, clamped at 0, plus every purchase due at or before the
		/// plan start. Later purchases are summed per second offset. Stock -5, 10 due a day earlier
		/// and 20 due two hours later give {0:10, 7200:20}. The entries are passed to dp in
		/// Hashtable order, not by time.
		/// </summary>
		private DiscreteParameter ExpectedStocks(ModelData.Material m)
		{
			DiscreteParameter dp = new DiscreteParameter();
			Hashtable quantities = new Hashtable();

			quantities.Add(0, m.CurrentStockQty > 0 ? m.CurrentStockQty : 0.0d);
			if(m.ExpectedPurchases != null)
			{
				for(int i=0;i < m.ExpectedPurchases.Length ; i++)
				{
					TimeSpan t = m.ExpectedPurchases[i].ExpectedDate - optimizer.GetModel().PlanStartDate;
					// Equals TotalSeconds with milliseconds dropped.
					int time = t.Days*24*3600 + t.Hours*3600 + t.Minutes*60 + t.Seconds;
					if(time <= 0)
					{
						double q = (double)quantities[0];
						quantities.Remove(0);
						q += m.ExpectedPurchases[i].ExpectedQuantity;
						quantities.Add(0, q);
					}

					else if(quantities.ContainsKey(time))
					{
						double q = (double)quantities[time];
						quantities.Remove(time);
						q += m.ExpectedPurchases[i].ExpectedQuantity;
						quantities.Add(time, q);
					}
					else
						quantities.Add(time, m.ExpectedPurchases[i].ExpectedQuantity);
				}
			}

			IDictionaryEnumerator qEnum = quantities.GetEnumerator();
			qEnum.Reset();
			while(qEnum.MoveNext())
				dp.Add((int)qEnum.Key, (double)qEnum.Value);
			return dp;
		}

		/// <summary>
		/// Chooses one component per material. No supply and no demand gives a
		/// SemiOrFinishedMaterial. Any supply detail gives a RawMaterial with suppliers and
		/// customer shipments. No supply but demands gives a DemandableMaterial.
		/// </summary>
		private void ConvertMaterials()
		{
			ModelData.Material[] materials = optimizer.GetMaterials();
			
			for(int i=0; i < materials.Length; i++)
			{
				// Carry out expected purchases stuff
				DiscreteParameter dp = ExpectedStocks(materials[i]);
				SemiOrFinishedMaterial contMaterial;

				if(materials[i].SupplyDetails == null || materials[i].SupplyDetails.Length == 0)
				{
					if(materials[i].Demands == null || materials[i].Demands.Count == 0)
					{
						contMaterial = new SemiOrFinishedMaterial(materials[i].MaterialId, dp);
						contMaterial.MaxStockLevel = materials[i].MaxStockQty;
						contMaterial.MinLotSize = materials[i].MinLotSize;
						contMaterial.Pegging = materials[i].IsTraceableOrders;
						contMaterial.SafetyStock = materials[i].SafetyStockQty;
						contMaterial.SetInteger(materials[i].IsIntegerQuantity);
						contMaterial.ScrapRate = materials[i].ProductScrapRate;
						optimizer.AddModelable(contMaterial);

						continue;
					}
				}
				else
				{
					// We have a raw Material
					SupplierPreferenceType preference;
					switch(materials[i].PurchasingPreference)
					{
						case ModelData.SupplierPreferenceType.Priority:
							preference = SupplierPreferenceType.Priority;
							break;
						case ModelData.SupplierPreferenceType.PurchaseCost:
							preference = SupplierPreferenceType.PurchasingCost;
							break;
						case ModelData.SupplierPreferenceType.Quota:
							preference = SupplierPreferenceType.Quota;
							break;
						default:
							preference = SupplierPreferenceType.None;
							break;
					}

					RawMaterialStockPolicy policy;
					// OrderQty takes precedence over MaxStockQty when both are positive.
					if(materials[i].OrderQty  > 0)
						policy = RawMaterialStockPolicy.OrderQuantity;
					else if(materials[i].MaxStockQty > 0)
						policy = RawMaterialStockPolicy.MaxStockLevel;
					else
						policy = RawMaterialStockPolicy.None;
					
					RawMaterial rawMaterial = new RawMaterial(materials[i].MaterialId,preference, dp, policy);
					rawMaterial.SetInteger(materials[i].IsIntegerQuantity);
					rawMaterial.Pegging = materials[i].IsTraceableOrders;
					rawMaterial.SafetyStock = materials[i].SafetyStockQty;
					if(policy != RawMaterialStockPolicy.None)
						rawMaterial.StockPolicyValue = policy == RawMaterialStockPolicy.MaxStockLevel ? materials[i].MaxStockQty : materials[i].OrderQty;
					
					for(int ms = 0;ms < materials[i].SupplyDetails.Length;ms++)
					{
						int leadTime = GetLeadTime(materials[i].SupplyDetails[ms].SupplierId);
						
						TimePeriods[] tp;
						if(materials[i].SupplyDetails[ms].LoadPeriod.Type == MideVio.Neo.ModelData.PeriodType.Daily)
							tp = ToDailyTimePeriods(materials[i].SupplyDetails[ms].TimeScale, leadTime);
						else
							tp = ToTimePeriods(materials[i].SupplyDetails[ms].LoadPeriod, leadTime);
						
						// A supplier with no ordering periods is skipped.
						if(tp[0].NumberOfPeriods == 0)
							continue;
						
						ModelData.OffTimeCalendar calendar = optimizer.GetCalendar(
							optimizer.GetSupplier(materials[i].SupplyDetails[ms].SupplierId).CalendarId);
						
						if(calendar != null)
						{
							// Period boundaries are listed, and any boundary within an
							// off-calendar day, except the horizon end, is removed. This merges
							// periods across off days before the pattern is rebuilt.
							ArrayList al = new ArrayList(tp[0].NumberOfPeriods+1);
							tp[0].Reset();
							while(tp[0].HasMoreElements)
								al.Add(tp[0].Next().StartTime);
							al.Add(tp[0].Current().EndTime);

							for(int c=0;c < calendar.Dates.Length; c++)
							{
								TimeSpan ts = calendar.Dates[c] - optimizer.GetModel().PlanStartDate;
								int start = ts.Days*24*3600 + ts.Hours*3600 + ts.Minutes*60 + ts.Seconds;
								// Off days outside the horizon are ignored.
								if(start >= optimizer.GetModel().DetailedScheduleDuration || start < 0)
									continue;
								
								int end = start + 24*3600;
								
								for(int x = 0;x < al.Count; )
								{
									int apply = (int)al[x];
									if(apply >= start && apply < end && apply != optimizer.GetModel().DetailedScheduleDuration)
										al.RemoveAt(x);
									else
										x++;
								}
							}
							int[] timePoints = new int[al.Count];
							al.CopyTo(timePoints);

							tp[0] = new TimePeriods(new TimePattern(timePoints) , 0);
						}
						
						if(tp[0].NumberOfPeriods == 0)
							continue;
						
						MaterialSupplier msp = new MaterialSupplier(materials[i].SupplyDetails[ms].SupplierId, tp
							, rawMaterial, materials[i].SupplyDetails[ms].PackQty, materials[i].SupplyDetails[ms].MinOrderQty,
							materials[i].SupplyDetails[ms].MaxOrderQty);
						msp.LeadTime = leadTime;
						// A Quota of 0 or more overrides PurchasingCost. Only when neither is set
						// does the priority scale apply, from 500 for Critical down to 50.
						if(materials[i].SupplyDetails[ms].PurchasingCost > 0)
							msp.PreferenceValue = materials[i].SupplyDetails[ms].PurchasingCost;
						if(materials[i].SupplyDetails[ms].Quota >= 0)
							msp.PreferenceValue = materials[i].SupplyDetails[ms].Quota;
						if(materials[i].SupplyDetails[ms].PurchasingCost <= 0 && materials[i].SupplyDetails[ms].Quota < 0)
						{
							switch(materials[i].SupplyDetails[ms].Priority)
							{
								case MideVio.Neo.ModelData.PriorityType.Critical:
									msp.PreferenceValue = 500;
									break;
								case MideVio.Neo.ModelData.PriorityType.High:
									msp.PreferenceValue = 400;
									break;
								case MideVio.Neo.ModelData.PriorityType.Medium:
									msp.PreferenceValue = 300;
									break;
								case MideVio.Neo.ModelData.PriorityType.Low:
									msp.PreferenceValue = 200;
									break;
								case MideVio.Neo.ModelData.PriorityType.Lowest:
									msp.PreferenceValue = 100;
									break;
								default:
									msp.PreferenceValue = 50;
									break;
							}
						}

					}
					// Each customer gets one shipment variable. Its time points start with the
					// horizon end, followed by each distinct ship date.
					Hashtable customerMs = new Hashtable();
					for(int dc=0;materials[i].Demands != null && dc < materials[i].Demands.Count; dc++)
					{
						Customer cust  = GetCustomerFromMap(materials[i].Demands[dc].CustomerId);
						TimeSpan ts = materials[i].Demands[dc].ShipDate - optimizer.GetModel().PlanStartDate;

						int shipDate = ts.Days*24*3600 +ts.Hours*3600 +ts.Minutes*60 + ts.Seconds;
						// Ship dates before the plan start or past the horizon are ignored.
						if(shipDate < 0 || shipDate > optimizer.GetModel().DetailedScheduleDuration)
							continue;
						
						rawMaterial.AddDemand(cust , shipDate, materials[i].Demands[dc].Quantity);
						ArrayList al = (ArrayList)customerMs[cust];
						if(al == null)
						{
							al = new ArrayList();
							al.Add(optimizer.GetModel().DetailedScheduleDuration);
							customerMs.Add(cust, al);
						}
						if(!al.Contains(shipDate))
							al.Add(shipDate);
					}
					Customer[] cs = new Customer[customerMs.Count];
					customerMs.Keys.CopyTo(cs,0);
					for(int cc=0; cc < cs.Length ; cc++)
					{
						ArrayList al = (ArrayList)customerMs[cs[cc]];
						int[] timePoints = new int[al.Count];
						al.CopyTo(timePoints);
						TimePeriods[] tp = new TimePeriods[1];
						tp[0] = new TimePeriods(new TimePattern(timePoints), 0);
						cs[cc].AddMaterialShipmentVariable(rawMaterial, 
							new TimeBasedVariable(tp, materials[i].IsIntegerQuantity ? VariableType.Integer : VariableType.Continuous));
					}
					optimizer.AddModelable(rawMaterial);
				}
				// Reached here only with demands present, because the no-demand case continued
				// above, so Demands is not null below.
				if(materials[i].SupplyDetails == null || materials[i].SupplyDetails.Length == 0)
				{
					DemandableMaterial dm = new DemandableMaterial(materials[i].MaterialId,dp);
					dm.MaxStockLevel = materials[i].MaxStockQty;
					dm.MinLotSize = materials[i].MinLotSize;
					dm.SafetyStock = materials[i].SafetyStockQty;
					dm.SetInteger(materials[i].IsIntegerQuantity);
					dm.ScrapRate = materials[i].ProductScrapRate;

					Hashtable customerMs = new Hashtable();
					for(int dc=0;dc < materials[i].Demands.Count; dc++)
					{
						Customer cust  = GetCustomerFromMap(materials[i].Demands[dc].CustomerId);
						TimeSpan ts = materials[i].Demands[dc].ShipDate - optimizer.GetModel().PlanStartDate;

						int shipDate = ts.Days*24*3600 +ts.Hours*3600 +ts.Minutes*60 + ts.Seconds;
						if(shipDate < 0 || shipDate > optimizer.GetModel().DetailedScheduleDuration)
							continue;
						
						dm.AddDemand(cust , shipDate, materials[i].Demands[dc].Quantity);
						ArrayList al = (ArrayList)customerMs[cust];
						if(al == null)
						{
							al = new ArrayList();
							al.Add(optimizer.GetModel().DetailedScheduleDuration);
							customerMs.Add(cust, al);
						}
						if(!al.Contains(shipDate))
							al.Add(shipDate);
					}
					Customer[] cs = new Customer[customerMs.Count];
					customerMs.Keys.CopyTo(cs,0);
					for(int cc=0; cc < cs.Length ; cc++)
					{
						ArrayList al = (ArrayList)customerMs[cs[cc]];
						int[] timePoints = new int[al.Count];
						al.CopyTo(timePoints);
						TimePeriods[] tp = new TimePeriods[1];
						tp[0] = new TimePeriods(new TimePattern(timePoints), 0);
						cs[cc].AddMaterialShipmentVariable(dm, 
							new TimeBasedVariable(tp, materials[i].IsIntegerQuantity ? VariableType.Integer : VariableType.Continuous));
					}
					optimizer.AddModelable(dm);
				}
			}
		}
		
		/// <summary>
		/// Runs after operations and suppliers exist, so it drops materials nothing produces, buys
		/// or consumes.
		/// </summary>
		private void FilterMaterials()
		{
			Material[] mtArr = optimizer.GetModelableMaterials();
			for(int i=0;i<mtArr.Length;i++)
				if(mtArr[i].NumberOfReplenishers == 0 && mtArr[i].NumberOfConsumers == 0)
					optimizer.RemoveModelable(mtArr[i]);
		}

		/// <summary>
		/// Gives every output material a scale factor of at least 1. Each input gets the largest
		/// quantity per BaseQty over operations overlapping the plan: 3 per BaseQty 2 gives 1.5.
		/// Nodes reached through several parents are visited again, which leaves the maximum
		/// unchanged.
		/// </summary>
		private void GenerateScaleFactors()
		{
			for(int i=0; i < optimizer.GetRouteGraph().Roots.Length; i++)
				GenerateScaleFactorsHelper(optimizer.GetRouteGraph().Roots[i]);
		}

		private void GenerateScaleFactorsHelper(Node n)
		{
			string opId = null;
			if(n.ID.IndexOf("Copy~") > -1)
				opId = n.ID.Substring(5);
			else
				opId = n.ID;
			
			Material outputMaterial = optimizer.GetModelableMaterial(n.Out);
			outputMaterial.ScaleFactor = (outputMaterial.ScaleFactor > 1.0) ? outputMaterial.ScaleFactor : 1.0;
			ModelData.Operation[] op = optimizer.GetOperation(opId);
			for(int j=0;j<op.Length;j++)
			{
				if(op[j].OperationInputMaterials == null || op[j].ValidityEndTime < 0)
					continue;
				for(int k=0;k<op[j].OperationInputMaterials.Length;k++)
				{
					if(op[j].OperationInputMaterials[k].ValidityEndTime<0 || 
						op[j].OperationInputMaterials[k].ValidityStartTime > Optimizer.PlanEndPoint) 
						continue;
					Material m = optimizer.GetModelableMaterial(op[j].OperationInputMaterials[k].MaterialId);
					m.ScaleFactor = (m.ScaleFactor > op[j].OperationInputMaterials[k].Quantity/op[j].BaseQty) ? 
						m.ScaleFactor : op[j].OperationInputMaterials[k].Quantity/op[j].BaseQty;					
				}
			}
			if(n.Children != null)
			{
				for(int i=0;i < n.Children.Length; i++)
					GenerateScaleFactorsHelper(n.Children[i]);
			}
		}
				
		/// <summary>
		/// Groups roots by output material, sets scale factors, and then computes each root's
		/// inventory cost once. The largest root cost becomes Material.MaximumInventoryCost.
		/// </summary>
		private void GenerateInventoryCosts()
		{
			// generate a map of <Output, Hashtable contains nodes with that output>
			
			routeMap = new Hashtable();
			for(int i=0;i<optimizer.GetRouteGraph().Roots.Length; i++)
			{
				if(optimizer.GetRouteGraph().Roots[i] == null)
					continue;

				if(optimizer.GetRouteGraph().Roots[i].Out == null)
					continue;
				if(routeMap.ContainsKey(optimizer.GetRouteGraph().Roots[i].Out))
				{
					Hashtable temp = (Hashtable)routeMap[optimizer.GetRouteGraph().Roots[i].Out];
					temp.Add(i,new NodeInfo(optimizer.GetRouteGraph().Roots[i]));
				}
				else
				{
					Hashtable temp = new Hashtable();
					temp.Add(i,new NodeInfo(optimizer.GetRouteGraph().Roots[i]));
					routeMap.Add(optimizer.GetRouteGraph().Roots[i].Out, temp);
				}
			}
			
			// generate scale factors for all the materials
			GenerateScaleFactors();
			
			double expensive = 0;

			for(int i=0; i < optimizer.GetRouteGraph().Roots.Length; i++)
			{
				Hashtable temp = (Hashtable)routeMap[optimizer.GetRouteGraph().Roots[i].Out];
				NodeInfo ni = (NodeInfo)temp[i];
				// Roots already traced while costing another root's inputs just contribute their
				// stored cost.
				if(ni.TracedDown)
				{
					Material m = optimizer.GetModelableMaterial(optimizer.GetRouteGraph().Roots[i].Out);
					expensive = (expensive > m.InventoryCost) ? expensive : m.InventoryCost;
				}
				else
				{
					double mCost = GenerateInventoryCostsHelper(optimizer.GetRouteGraph().Roots[i]);
					expensive = (expensive > mCost) ? expensive : mCost;
					ni.TracedDown = true;
				}
			}
			Material.MaximumInventoryCost = expensive;
			// reset routeMap
			routeMap = null;
		}

		/// <summary>
		/// Cost is the costliest child times the output scale factor, plus for each distinct valid
		/// input (quantity/BaseQty) × input cost × output scale / input scale. Inputs no root
		/// produces get cost 1. The scrap rate then multiplies, 0 becomes 1, and otherwise 3 is
		/// added. For one unrouted input with quantity 2, BaseQty 1, scales 1 and 2, and scrap 0.1:
		/// 1 × 1.1 + 3 = 4.1. Costs never decrease.
		/// </summary>
		private double GenerateInventoryCostsHelper(Node n)
		{

			Material m = optimizer.GetModelableMaterial(n.Out);
			double inc = 0;
			// add the most expensive output of child down this node
			if(n.Children != null)
			{
				double maxInvCost = 0;
				for(int i=0;i<n.Children.Length;i++)
				{
					double c = GenerateInventoryCostsHelper(n.Children[i]);
					if(c > maxInvCost)
						maxInvCost = c;
				}
				inc = maxInvCost*m.ScaleFactor;
			}
			string opId = null;
			if(n.ID.IndexOf("Copy~") > -1)
				opId = n.ID.Substring(5);
			else
				opId = n.ID;
			
			ArrayList calculatedMl = new ArrayList();
			ModelData.Operation[] op = optimizer.GetOperation(opId);
			double opInc = 0;
			for(int j=0;j<op.Length;j++)
			{
				if(op[j].OperationInputMaterials == null || op[j].ValidityEndTime < 0)
					continue;
				for(int k=0;k<op[j].OperationInputMaterials.Length;k++)
				{
					if(op[j].OperationInputMaterials[k].ValidityEndTime<0 || 
						op[j].OperationInputMaterials[k].ValidityStartTime > Optimizer.PlanEndPoint) 
						continue;
					if(calculatedMl.IndexOf(op[j].OperationInputMaterials[k].MaterialId) == -1)
					{
						calculatedMl.Add(op[j].OperationInputMaterials[k].MaterialId);
						// Roots producing this input are traced first, so its cost is current
						// before it is used.
						if(routeMap.ContainsKey(op[j].OperationInputMaterials[k].MaterialId))
						{
							Hashtable temp = (Hashtable)routeMap[op[j].OperationInputMaterials[k].MaterialId];
							foreach(NodeInfo x in temp.Values)
								if(x.TracedDown == false)
								{
									GenerateInventoryCostsHelper(x.MaterialNode);
									x.TracedDown = true;
								}
							Material m1 = optimizer.GetModelableMaterial(op[j].OperationInputMaterials[k].MaterialId);
							opInc +=  (op[j].OperationInputMaterials[k].Quantity/op[j].BaseQty)*m1.InventoryCost*m.ScaleFactor/m1.ScaleFactor;
						}
						else
						{
							Material m1 = optimizer.GetModelableMaterial(op[j].OperationInputMaterials[k].MaterialId);
							m1.InventoryCost = 1;
							opInc +=  (op[j].OperationInputMaterials[k].Quantity/op[j].BaseQty)*m.ScaleFactor/m1.ScaleFactor;
						}
					}
				}
			}
			inc+=opInc;
			double sr= 0;
			if(m is MideVio.Neo.Optimization.ModelComponents.SemiOrFinishedMaterial)
			{
				MideVio.Neo.Optimization.ModelComponents.SemiOrFinishedMaterial sfm= (MideVio.Neo.Optimization.ModelComponents.SemiOrFinishedMaterial)m;
				sr = sfm.ScrapRate;
				if(sr<0)
					sr = 0;
			}
			inc = inc*(1+sr);			
			if(inc == 0)
				inc = 1;
			else
				inc+=3;
			m.InventoryCost = (m.InventoryCost > inc) ? m.InventoryCost : inc;
			return m.InventoryCost;
		}

		/// <summary>
		/// Priorities map from 500 for Critical down to 100 for Lowest, and anything else also gets
		/// 100. A repeated customer ID makes Hashtable.Add throw.
		/// </summary>
		private void ProcessCustomers()
		{
			ModelData.Customer[] customers = optimizer.GetCustomers();
			
			for(int i=0;i<customers.Length; i++)
			{
				Customer c = new Customer(customers[i].CustomerId);
				switch(customers[i].Priority)
				{
					case MideVio.Neo.ModelData.PriorityType.Critical:
						c.PriorityValue = 500;
						break;
					case MideVio.Neo.ModelData.PriorityType.High:
						c.PriorityValue = 400;
						break;
					case MideVio.Neo.ModelData.PriorityType.Medium:
						c.PriorityValue = 300;
						break;
					case MideVio.Neo.ModelData.PriorityType.Low:
						c.PriorityValue = 200;
						break;
					case MideVio.Neo.ModelData.PriorityType.Lowest:
						c.PriorityValue = 100;
						break;
					default:
						c.PriorityValue = 100;
						break;
				}
				customerMap.Add(customers[i].CustomerId, c);
			}
		}

		/// <summary>
		/// Returns null for an unknown customer ID.
		/// </summary>
		private Customer GetCustomerFromMap(string id)
		{
			Customer cust = (Customer)customerMap[id];
			return cust;
		}
			
		/// <summary>
		/// For each key of sortedOrders, each group of orders starting at a time above 0 becomes
		/// one FixedPeriods. It uses the first interval of the union of the group's operation
		/// periods, and the setup group of the version valid at the first order's start. Results
		/// keep the sortedOrders keys, and ConvertWorkstations looks them up by machine ID.
		/// </summary>
		private Hashtable ProcessPlannedOrders()
		{
			// sortedOrders = {<opeId, Sorted list<time,all orders starting at that time >}
			if(sortedOrders == null || sortedOrders.Count == 0)
				return null;
			
			// holds <machineId, arrayList of all frozen >
			Hashtable fixedPeriods = new Hashtable();
			IDictionaryEnumerator peEnum = sortedOrders.GetEnumerator();
			peEnum.Reset();
		
			while(peEnum.MoveNext())
			{
				// holds the fixedperiods for a certain machineId
				ArrayList fpPerMachines = new ArrayList();
				fixedPeriods.Add(peEnum.Key, fpPerMachines);
				
				// holds the sorted list of production orders for each operation
				SortedList orders = (SortedList)peEnum.Value;
				IDictionaryEnumerator sllEnum = orders.GetEnumerator();
				sllEnum.Reset();
				while(sllEnum.MoveNext())
				{
					// Orders starting at or before the plan start are not frozen.
					if((int)sllEnum.Key <=0)
						continue;
					
					ArrayList al = (ArrayList)sllEnum.Value;
					Period[] periods = null;
					for(int i=0;i<al.Count; i++)
					{
						PlannedProductionOrder ppo = (PlannedProductionOrder)al[i];
						Period p = new Period(ppo.OperationStartTime, ppo.OperationEndTime);
						periods = p.Combine(periods);
					}
					
					PlannedProductionOrder firstOrder  = (PlannedProductionOrder)al[0];
					ModelData.Operation[] op = optimizer.GetOperation(firstOrder.OperationId);
					ModelData.Operation chosen = null;
					int j;
					// A version is chosen when its validity start ≤ the order start < its validity
					// end.
					for(j=0;j<op.Length;j++)
						if(op[j].ValidityStartTime <= firstOrder.OperationStartTime &&
							op[j].ValidityEndTime > firstOrder.OperationStartTime)
						{
							chosen = op[j];
							op = null;
							break;
						}
					FixedPeriods fp = new FixedPeriods(periods[0], chosen.SetupGroupId );

					// we can safely assume that all the frozen periods are on the same machine
					// because there will always be a frozen setup period before and after an
					// operation being frozen, restricting the associated WorkstationcapacityVariable
					// for that workstation.
					fpPerMachines.Add(fp);
				}
			}
			return fixedPeriods;
		}
	}
}
