/*
 * Builds the part of a CPLEX model that describes one workbench switching between modes over a
 * horizon of time periods. Callers register setup groups, modes and operations, set the current
 * mode, and then call Construct. Each operation is clipped to the periods its time window
 * overlaps. Construct prunes modes whose setup group has no operations and picks one of two
 * layouts: if no transition time exceeds 1, each mode carries its own P and F variables; otherwise
 * every ordered pair of modes, idle included, carries F, P and Z. It then links the active state,
 * changeover flags and operation quantities B through capacity, efficiency and transition times,
 * and CopyAssignedValuesToVariables walks the same variables in the same two layouts.
 */
using System;
using System.Collections;

using ILOG.Concert;
using ILOG.CPLEX;

using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.ModelComponents;
using MideVio.Neo.Optimization.Exceptions;

namespace MideVio.Neo.Optimization.ModelComponents
{
    /// <summary>
    /// Every mode array built here puts the idle mode at index 0 and modes[k-1] at index k. The
    /// pairwise matrix in Construct uses the same numbering, with transition[a][b] holding
    /// a.GetTransitionVariables(b), so row 0 is idle to a mode and column 0 is a mode to idle.
    /// </summary>
    public class Workbench : IModelable
    {
        private string id = null;
        /// <summary>
        /// Read per time point. Its value at a period's start scales how much of an operation fits
        /// in that period, and its value one point before a period's start picks between constraint
        /// forms in Construct.
        /// </summary>
        private ContinuousParameter capacity;
        /// <summary>
        /// Holds Mode objects only. Setup groups have no list of their own and are reached through
        /// the modes that reference them, so several modes may share one group.
        /// </summary>
        private ArrayList modes;
        /// <summary>
        /// Mode and time pairs appended by AssignModeToTime, in call order.
        /// </summary>
        private ArrayList modesAtTime;
        /// <summary>
        /// The planning horizon. The first entry's FirstTimePoint and the last entry's
        /// LastTimePoint bound the windows AddOperation accepts, and every constraint loop in
        /// Construct walks these periods.
        /// </summary>
        private TimePeriods[] periods;
        /// <summary>
        /// Must be non-null before Construct, for example through InitCurrentAsIdle, because
        /// Construct fixes the first-period state from it.
        /// </summary>
        private IdleMode current;
        /// <summary>
        /// Created in the constructor and placed at index 0 of every mode array, so it is the
        /// reference point for all transitions.
        /// </summary>
        private IdleMode idle;
        private Workstation workstation;

        /// <summary>
        /// While false, AddMode accepts new modes and Construct runs Initialize before building
        /// constraints.
        /// </summary>
        private bool isModeFinalized = false;

        public Workstation WorkStation
        {
            get
            {
                return workstation;
            }
        }

        public string ID
        {
            get
            {
                return id;
            }
        }
   

        /// <summary>
        /// The setter casts to IdleMode, so any other IMode implementation raises
        /// InvalidCastException. A null is stored as null and later makes Construct throw.
        /// </summary>
        public IMode CurrentMode
        {
            get
            {
                return current;
            }
            set
            {
                current = (IdleMode)value;
            }
        }

        public IMode WorkbenchIdleMode
        {
            get
            {
                return idle;
            }
        }

        /// <summary>
        /// The periods array and the capacity parameter are kept by reference, not copied. The idle
        /// mode is created here, so WorkbenchIdleMode is never null.
        /// </summary>
        public Workbench(string id, TimePeriods[] periods,  ContinuousParameter capacity, Workstation ws)
        {
            this.id = id;
            this.workstation = ws;
            this.periods = periods;
            this.capacity = capacity;     
            this.modes = new ArrayList();
            this.idle = new IdleMode();
            this.modesAtTime = new ArrayList();
        }

        public void InitCurrentAsIdle()
        {
            current = idle;
        }

        /// <summary>
        /// Every new group gets its first mode at once, because a group can only be found by key
        /// through a mode. Unlike AddMode, this does not check isModeFinalized. Duplicate IDs are
        /// accepted, and later lookups by key then find the group added first.
        /// </summary>
        public SetupGroup AddSetupGroup(string id)
        {
            SetupGroup newsg = new SetupGroup(id);
            Mode newmode = new Mode(newsg);
            modes.Add(newmode);
            return newsg;
        }

        /// <summary>
        /// Scans the modes in insertion order and returns the group of the first mode whose group
        /// ID equals key, or null if none does. The string comparison is ordinal, so case matters.
        /// </summary>
        private SetupGroup FindSetupGroup(string key)
        {
            for (int i = 0; i < modes.Count; i++)
            {
                Mode mode = (Mode)(modes[i]);
                if (mode.SetupGroup.ID.Equals(key))
                    return mode.SetupGroup;
            }
            return null;
        }

        

        /// <summary>
        /// Returns null rather than an empty array when no mode belongs to the key, so callers must
        /// test for null.
        /// </summary>
        public IMode[] GetModes(string sgKey)
        {
            ArrayList tmp = new ArrayList();
            for (int i = 0; i < modes.Count; i++)
            {
                Mode mode = (Mode)(modes[i]);
                if (mode.SetupGroup.ID.Equals(sgKey))
                    tmp.Add(mode);
            }
            if (tmp.Count == 0)
                return null;
            IMode[] rt = new IMode[tmp.Count];
            tmp.CopyTo(rt);
            return rt;
        }

        /// <summary>
        /// Returns a fresh array, empty when there are no modes; changing it does not touch the
        /// internal list.
        /// </summary>
        public IMode[] GetModes()
        {
            IMode[] rt = new IMode[modes.Count];
            modes.CopyTo(rt);
            return rt;
        }

        /// <summary>
        /// Adds a further mode to a group that already exists. An unknown key returns null and adds
        /// nothing.
        /// </summary>
        public IMode AddMode(string sgKey)
        {
            if (isModeFinalized)
                throw new InvalidOperationException("Cannot add any more mode because the AddResource method is invoked");

            SetupGroup sg = FindSetupGroup(sgKey);
            if (sg != null)
            {
                Mode rt = new Mode(sg);
                modes.Add(rt);
                return rt;
            }
            return null;
        }

        

        /// <summary>
        /// The group is not checked against the groups already present, so a group that never went
        /// through AddSetupGroup can enter the list here.
        /// </summary>
        public IMode AddMode(SetupGroup sg)
        {
            if (isModeFinalized)
                throw new InvalidOperationException("Cannot add any more mode because the AddResource method is invoked");
            Mode rt = new Mode(sg);
            modes.Add(rt);
            return rt;
        }

        public void AssignModeToTime(IMode mode, int time)
        {
            modesAtTime.Add(new ModeAtTime(mode, time));
        }

        /// <summary>
        /// Validates the window, clips it to each period group, and creates an operation only if
        /// some part of the horizon overlaps it. Returns null, leaving the setup group unchanged,
        /// when nothing overlaps.
        /// </summary>
        public Operation AddOperation(string id, SetupGroup sg, int startTime, int endTime, Material material)
        {
            // Equal times are rejected as well, because the test is <=.
            if (endTime <= startTime)
                OptimizationException.Throw(OptimizationErrorType.InvalidData, "end time < start time");
            // With a horizon running from 0 to 100, a window from 120 to 130 fails the first test
            // and a window from -10 to 0 fails the second, so both return null.
            if (startTime >= periods[periods.Length - 1].LastTimePoint || endTime <= periods[0].FirstTimePoint)
                return null;
            ArrayList variables = new ArrayList(periods.Length);
            for (int i = 0; i < periods.Length; i++)
            {
                // Each period group is cut to its part inside the window. Groups with no overlap
                // return null and are skipped, so periods1 may hold fewer entries than periods.
                TimePeriods tp = periods[i].GetTimePeriodsBetween(startTime, endTime);
                if (tp != null)
                    variables.Add(tp);
            }
            // A window that falls only into gaps between period groups produces no operation.
            if (variables.Count == 0)
                return null;
            TimePeriods[] periods1 = new TimePeriods[variables.Count];
            variables.CopyTo(periods1);
            Operation rt = new Operation(id, periods1, material);
            // Registering the operation with its group is what keeps that group's modes through
            // Initialize and lets Construct reach the operation's B variables.
            sg.AddOperation(rt);
            return rt;
        }

        /// <summary>
        /// Resolves the group by key first. An unknown key is reported as a DataIntegrity error.
        /// </summary>
        public Operation AddOperation(string id, string sgKey, int startTime, int endTime, Material material)
        {
            SetupGroup sg = FindSetupGroup(sgKey);            
            if (sg == null)
                OptimizationException.Throw(OptimizationErrorType.DataIntegrity, "Setup Group: " + sgKey);
            return AddOperation(id, sg, startTime, endTime, material);
        }

        /// <summary>
        /// OperationTime is set only when an operation was actually created. A value of 0 or less
        /// makes Construct bound B by the mode's state instead of charging B against period
        /// capacity.
        /// </summary>
        public Operation AddOperation(string id, string sgKey, int startTime, int endTime, Material material, double operationTime)
        {
            Operation rt = AddOperation(id, sgKey, startTime, endTime, material);
            if(rt == null)
                return null;
            rt.OperationTime = operationTime;
            return rt;
        }

        /// <summary>
        /// Prunes modes whose group has no operations, then creates transition variables in one of
        /// two layouts. Construct repeats the same layout test, so the two must stay in step.
        /// </summary>
        private void Initialize()
        {
            int i = 0;
            // i advances only when nothing was removed, because RemoveAt shifts the following mode
            // into slot i.
            while(i < modes.Count)
            {
                Mode mode = (Mode)modes[i];
                if(mode.SetupGroup.GetOperations() == null || mode.SetupGroup.GetOperations().Length == 0)
                    modes.RemoveAt(i);
                else
                    i++;
            }
            modes.TrimToSize();
            if(modes.Count > 0)
            {
                // idle is added at index 0 here, so the layout test also covers transitions to and
                // from idle.
                IMode[] allModes = new IMode[modes.Count + 1];
                allModes[0] = idle;
                for(int i1 = 0; i1 < modes.Count; i1++)
                    allModes[i1 + 1] = (IMode)modes[i1];
                // ret stays true only while every ordered pair has a transition time of at most 1.
                // For example, times of 0.5 everywhere with ToIdle 1 keep ret true, but one time
                // of 1.5 turns it false and ends both loops.
                bool ret = true;
                for(int i1 = 0; i1 < allModes.Length; i1++)
                {
                    if(ret)
                    {
                        for(int i2 = 0; i2 < allModes.Length; i2++)
                        {
                            if(i1 == i2)
                                continue;
                            IMode from = allModes[i1];
                            double value = 0;
                            IMode to = allModes[i2];
                            // When the target is idle (i2 == 0) the source is always a real mode,
                            // so its SetupGroup.ToIdle is read. Transitions from idle to a mode,
                            // and between modes, ask the source's GetTransitionTime.
                            if(i2 > 0)
                                value = from.GetTransitionTime(to);
                            else
                                value = from.SetupGroup.ToIdle;
                            if(value > 1)
                            {
                                ret = false;
                                break;
                            }
                        }
                    }
                    else
                        break;
                }
                // Short transitions: each mode, idle included, gets its own per-period variables.
                if(ret)
                {
                    for(int i1 = 0; i1 < allModes.Length; i1++)
                    {
                        IdleMode mode = (IdleMode)allModes[i1];
                        mode.InitializeTransitions(periods);
                    }
                }
                else
                {
                    // Long transitions: every ordered pair among idle and the modes gets its own
                    // transition variables, created on the source mode.
                    for(int i1 = 0; i1 < modes.Count; i1++)
                    {
                        Mode from = (Mode)modes[i1];
                        from.SetTransition(idle, periods);
                        for (int i2 = 0; i2 < modes.Count; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            Mode to = (Mode)modes[i2];
                            from.SetTransition(to, periods);
                        }
                    }
                    for (int i1 = 0; i1 < modes.Count; i1++)
                    {
                        Mode mode = (Mode)modes[i1];
                        idle.SetTransition(mode, periods);
                    }
                }
            }
        }

        /// <summary>
        /// Walks the same two layouts that Initialize created. The per-mode layout is recognised by
        /// idle having both P and F. Afterward, each operation's B values are copied as well.
        /// </summary>
        public void CopyAssignedValuesToVariables()
        {
            if(modes.Count > 0)
            {
                IdleMode[] allModes = new IdleMode[modes.Count + 1];
                allModes[0] = idle;
                // Copying into the typed IdleMode array needs every element of modes to be
                // assignable to IdleMode; otherwise ArrayList.CopyTo throws InvalidCastException.
                modes.CopyTo(0, allModes, 1, modes.Count);
                // The per-mode P and F are copied when the idle mode has both; otherwise the
                // per-pair F, P and Z are copied.
                if (allModes[0].P != null && allModes[0].F != null)
                {
                    for (int i1 = 0; i1 < allModes.Length; i1++)
                    {
                        allModes[i1].P.CopyAssignedValues();
                        allModes[i1].F.CopyAssignedValues();
                    }
                }
                else
                {
                    // Pairwise layout: every ordered pair other than a mode with itself holds its
                    // own F, P and Z.
                    for (int i1 = 0; i1 < allModes.Length; i1++)
                    {
                        for (int i2 = 0; i2 < allModes.Length; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            IModeTransitionVariables tv = allModes[i1].GetTransitionVariables(allModes[i2]);
                            tv.F.CopyAssignedValues();
                            tv.P.CopyAssignedValues();
                            tv.Z.CopyAssignedValues();
                        }
                    }
                }
                allModes = null;
                // Runs in both layouts, after the mode variables.
                for (int i1 = 0; i1 < modes.Count; i1++)
                {
                    Mode mode = (Mode)modes[i1];
                    Operation[] ops1 = mode.SetupGroup.GetOperations();
                    foreach (Operation op in ops1)
                        op.B.CopyAssignedValues();
                }
            }
        }

        /// <summary>
        /// Truncates toward zero, so a capacity of 2.9 becomes 2.
        /// </summary>
        public int GetCapacityForTime(int time)
        {
            return (int)capacity.GetValueForTime(time);
        }

        /// <summary>
        /// Adds every constraint for this workbench to the shared Cplex instance. A workbench whose
        /// modes were all pruned adds nothing.
        /// </summary>
        public void Construct()
        {
            // Initialize runs before the null check on current, so pruning has already happened
            // even when the exception below is raised.
            if(!isModeFinalized)
                Initialize();
            Cplex cplex = OptimizerFactory.Cplex;
            if (current == null)
                throw new InvalidOperationException("current mode cannot be null");
            if(modes.Count > 0)
            {
                IMode[] allModes = new IMode[modes.Count + 1];
                allModes[0] = idle;
                for (int i1 = 0; i1 < modes.Count; i1++)
                    allModes[i1 + 1] = (IMode)modes[i1];
                // Repeats Initialize's test so that the branch chosen matches the variable layout
                // Initialize created.
                bool ret = true;
                for (int i1 = 0; i1 < allModes.Length; i1++)
                {
                    if (ret)
                    {
                        for (int i2 = 0; i2 < allModes.Length; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            IMode from = allModes[i1];
                            double value = 0;
                            IMode to = allModes[i2];
                            if (i2 > 0)
                                value = from.GetTransitionTime(to);
                            else
                                value = from.SetupGroup.ToIdle;
                            if (value > 1)
                            {
                                ret = false;
                                break;
                            }
                        }
                    }
                    else
                        break;
                }
                if (!ret)
                {
                    // Builds an (n+1) by (n+1) matrix for n modes. The diagonal stays null, and
                    // every later loop skips entries where both indices are equal.
                    IModeTransitionVariables[][] transition = new IModeTransitionVariables[modes.Count + 1][];
                    transition[0] = new IModeTransitionVariables[modes.Count + 1];
                    transition[0][0] = null;
                    // Fixes the first-period state. The idle-to-mode entry of the current mode
                    // gets P = 1, and every other idle-to-mode entry gets P = 0.
                    for (int i = 1; i < modes.Count + 1; i++)
                    {
                        Mode mode1 = (Mode)modes[i - 1];
                        transition[0][i] = idle.GetTransitionVariables(mode1);
                        transition[0][i].P.Reset();
                        IVariable i0 = transition[0][i].P.FirstVariable();
                        if (mode1 == current)
                            cplex.AddEq(1, i0.UnderlyingType);
                        else
                            cplex.AddEq(0, i0.UnderlyingType);
                    }
                    for (int i = 0; i < modes.Count; i++)
                    {
                        Mode mode1 = (Mode)modes[i];
                        transition[i + 1] = new IModeTransitionVariables[modes.Count + 1];                       
                        transition[i + 1][0] = mode1.GetTransitionVariables(idle);
                        transition[i + 1][0].P.Reset();
                        IVariable i0 = transition[i + 1][0].P.FirstVariable();
                        // When current is idle, the state is represented by the first mode's
                        // mode-to-idle entry. When current is idle or one of the kept modes,
                        // exactly one first-period P is 1.
                        if (i == 0 && current == idle)
                            cplex.AddEq(1, i0.UnderlyingType);
                        else
                            cplex.AddEq(0, i0.UnderlyingType);

                        // First-period P of every mode-to-mode entry is fixed to 0.
                        for (int j = 0; j < modes.Count; j++)
                        {
                            if(i == j)
                            {
                                transition[i + 1][j + 1] = null;
                                continue;
                            }
                            Mode mode2 = (Mode)modes[j];
                            transition[i + 1][j + 1] = mode1.GetTransitionVariables(mode2);
                            transition[i + 1][j + 1].P.Reset();
                            i0 = transition[i + 1][j + 1].P.FirstVariable();
                            cplex.AddEq(0, i0.UnderlyingType);
                        }
                    }

                    // Advances every P in lockstep with transition[0][1].P, so all P variables are
                    // expected to share one sequence of periods.
                    while (transition[0][1].P.HasMoreElements)
                    {
                        transition[0][1].P.NextVariable();
                        Period p = transition[0][1].P.CurrentTimePeriod();
                        // Capacity is read one time point before the period starts; a period
                        // starting at 8 checks the value at 7.
                        if (capacity.GetValueForTime(p.StartTime - 1) > 0)
                        {
                            IConstraint c;
                            // Holds every off-diagonal entry of the matrix: with n = 2, 3 × 2 = 6
                            // P variables, and exactly one of them must be 1 in this period.
                            INumVar[] vars = new INumVar[transition.Length * (transition.Length - 1)];
                            vars[0] = transition[0][1].P.CurrentVariable().UnderlyingType;
                            int itr2 = 1;
                            for(int i2 = 2; i2 < transition.Length; i2++)
                                vars[itr2++] = transition[0][i2].P.NextVariable().UnderlyingType;
                            for (int i1 = 1; i1 < transition.Length; i1++)
                            {
                                for (int i2 = 0; i2 < transition.Length; i2++)
                                {
                                    if (i1 == i2)
                                        continue;
                                    vars[itr2++] = transition[i1][i2].P.NextVariable().UnderlyingType;
                                }
                            }
                            c = cplex.AddEq(1, cplex.Sum(vars));
                        }
                        else
                        {
                            // Without capacity before the period, the state must be one of the n
                            // idle-to-mode entries, and every P in rows 1 to n is fixed to 0.
                            IConstraint c;
                            INumVar[] vars = new INumVar[transition.Length - 1];
                            vars[0] = transition[0][1].P.CurrentVariable().UnderlyingType;
                            int itr2 = 1;
                            for (int i2 = 2; i2 < transition.Length; i2++)
                                vars[itr2++] = transition[0][i2].P.NextVariable().UnderlyingType;
                            c = cplex.AddEq(1, cplex.Sum(vars));
                            for (int i1 = 1; i1 < transition.Length; i1++)
                            {
                                for (int i2 = 0; i2 < transition[i1].Length; i2++)
                                {
                                    if (i1 == i2)
                                        continue;
                                    cplex.AddEq(0, transition[i1][i2].P.NextVariable().UnderlyingType);
                                }
                            }
                        }
                    }
                    // Rewinds P and Z before the Z loop below enumerates them from the start.
                    for (int i1 = 0; i1 < transition.Length; i1++)
                    {
                        for (int i2 = 0; i2 < transition[i1].Length; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            transition[i1][i2].P.Reset();
                            transition[i1][i2].Z.Reset();
                        }
                    }

                    // Links each entry's Z to its P over the entry's whole transition time,
                    // floored to whole steps.
                    for (int i0 = 0; i0 < transition.Length; i0++)
                    {
                        for (int j0 = 0; j0 < transition[i0].Length; j0++)
                        {
                            if(i0 == j0)
                                continue;
                            double value = 0;
                            Mode fromMode = null, toMode;
                            if(i0 == 0)
                            {
                                // The indices are swapped both here and in transition[j0][i0]
                                // below, so value is always the transition time of the entry being
                                // constrained. For transition[2][0] (modes[1] to idle), value is
                                // modes[1].SetupGroup.ToIdle.
                                toMode = (Mode)modes[j0 - 1];
                                value = toMode.SetupGroup.ToIdle;
                            }
                            else if(j0 == 0)
                            {
                                fromMode = (Mode)modes[i0 - 1];
                                value = idle.GetTransitionTime(fromMode);
                            }
                            else
                            {
                                fromMode = (Mode)modes[i0 - 1];
                                toMode = (Mode)modes[j0 - 1];
                                value = toMode.GetTransitionTime(fromMode);
                            }
                            // Floors the time, so 2.7 becomes 2.
                            int toIdleTime = (int)(Math.Floor(value));
                            
                            TimeBasedVariable pvar = transition[j0][i0].P;
                            while (transition[j0][i0].Z.HasMoreElements)
                            {
                                INumVar tmp = null;
                                // tmp is a slack variable bounded between 0 and toIdleTime.
                                if (toIdleTime > 0)
                                    tmp = cplex.NumVar(0, toIdleTime);
                                IVariable v = transition[j0][i0].Z.NextVariable();
                                Period p = transition[j0][i0].Z.CurrentTimePeriod();
                                IVariable[] v1 = pvar.GetVariablesStartingBetween(p, toIdleTime);
                                INumVar[] v2 = new INumVar[v1.Length];
                                for (int i = 0; i < v1.Length; i++)
                                    v2[i] = v1[i].UnderlyingType;
                                if (tmp != null)
                                {
                                    // Together the two constraints say: if Z is 1, tmp must be 0
                                    // and the P window sums to toIdleTime + 1; if Z is 0, the
                                    // window sum is toIdleTime - tmp, anywhere from 0 to
                                    // toIdleTime. With toIdleTime = 2, Z = 1 forces a sum of 3.
                                    cplex.AddEq(toIdleTime,
                                        cplex.Sum(tmp, cplex.Prod(-1, v.UnderlyingType), cplex.Sum(v2)));

                                    cplex.AddGe(toIdleTime,
                                        cplex.Sum(tmp, cplex.Prod(toIdleTime, v.UnderlyingType)));
                                }
                                else
                                {
                                    // With toIdleTime = 0 there is no slack, so Z equals the sum
                                    // of the P variables found in its window.
                                    cplex.AddEq(toIdleTime,
                                        cplex.Sum(cplex.Prod(-1, v.UnderlyingType), cplex.Sum(v2)));
                                }
                            }
                        }
                    }
                    //periods mapping to operations
                    for (int i = 1; i < transition.Length; i++)
                    {
                        int count = 0;
                        for (; count < transition.Length; count++)
                        {
                            int count1 = 0;
                            for (; count1 < transition[count].Length; count1++)
                            {
                                if (count == count1)
                                    continue;
                                transition[count][count1].F.Reset();
                                transition[count][count1].Z.Reset();
                            }
                        }
                        // ops are the operations of mode i, the target column i of the matrix.
                        // Every period of the horizon gets a constraint that ties those
                        // operations' B to the transitions into mode i.
                        Operation[] ops = ((Mode)modes[i - 1]).SetupGroup.GetOperations();
                        for (int i1 = 0; i1 < periods.Length; i1++)
                        {
                            periods[i1].Reset();
                            while (periods[i1].HasMoreElements)
                            {
                                periods[i1].Next();
                                IVariable v = null;
                                Period p = periods[i1].Current();
                                // With a limited workstation, operations that have an
                                // OperationTime are charged against period capacity. Operations
                                // without one only get an upper bound.
                                if (workstation.IsLimited)
                                {
                                    double quot = 0;
                                    ArrayList varArr = new ArrayList();
                                    ArrayList varCoef = new ArrayList();
                                    bool flag = false;
                                    for (int j = 0; j < ops.Length; j++)
                                    {
                                        IVariable[] ivArr = ops[j].B.GetVariablesStartingBetween(p, 0);
                                        if (ivArr == null || ivArr.Length == 0)
                                            continue;
                                        v = ivArr[0];
                                        // B here may be positive only if the Z values of the
                                        // transitions into mode i sum to more than 0. When they
                                        // sum to 1, B is capped at 200000.
                                        if(ops[j].OperationTime <= 0)
                                        {
                                            INumVar[] numExprArray1 = new INumVar[transition.Length - 1];
                                            int itr = 0;
                                            for (int j0 = 0; j0 < transition.Length; j0++)
                                            {
                                                if (j0 == i)
                                                    continue;
                                                numExprArray1[itr++] = transition[j0][i].Z.GetVariablesStartingBetween(p, 0)[0].UnderlyingType;
                                            }
                                            cplex.AddLe(v.UnderlyingType, cplex.Prod(200000, cplex.Sum(numExprArray1)));
                                        }
                                        else
                                        {
                                            flag = true;
                                            // quot is how much of the operation fits in p. A
                                            // period of length 8 with OperationTime 2, efficiency
                                            // 0.5 and capacity 3 gives 4 × 0.5 × 3 = 6, and
                                            // BaseQuantity 10 makes it 60, so B gets coefficient
                                            // 1/60.
                                            quot = ((double)p.EndTime - p.StartTime) / ops[j].OperationTime * workstation.GetEfficiency(p.StartTime) * capacity.GetValueForTime(p.StartTime);
                                            if (ops[j].BaseQuantity > 0)
                                                quot = quot * ops[j].BaseQuantity;
                                            // Nothing fits a period without efficiency or
                                            // capacity, so B is held at 0 there.
                                            if (quot == 0)
                                                cplex.AddEq(0, v.UnderlyingType);
                                            varArr.Add(v.UnderlyingType);
                                            varCoef.Add(quot == 0 ? 0 : 1 / quot);
                                        }
                                    }
                                    // flag is set only when some operation had a positive
                                    // OperationTime. Otherwise no capacity constraint is added for
                                    // p.
                                    if (flag)
                                    {
                                        for (int j = 0; j < transition[i].Length; j++)
                                        {
                                            if (i == j)
                                                continue;

                                            varArr.Add(transition[j][i].Z.GetVariablesStartingBetween(p, 0)[0].UnderlyingType);
                                            varCoef.Add(-1.0);

                                            Mode mode1 = (Mode)modes[i - 1];
                                            IMode mode2 = null;
                                            if (j != 0)
                                                mode2 = (Mode)modes[j - 1];
                                            else
                                                mode2 = idle;
                                            // For j = 0 this is idle.GetTransitionTime(mode1), the
                                            // time to change over from idle.
                                            double toIdleTime = mode2.GetTransitionTime(mode1);
                                            int time = (int)Math.Floor(toIdleTime);
                                            IVariable[] v0 = transition[j][i].F.GetVariablesStartingBetween(p, time);
                                            // The fractional part of the changeover is charged
                                            // only when exactly time + 1 F variables are found
                                            // from p onward.
                                            if (v0.Length == time + 1)
                                            {
                                                // With a changeover time of 2.5, TimeScale 4 and a
                                                // period of length 8: 0.5 × 4 / 8 = 0.25. The
                                                // coefficient is capped at 1, a full period.
                                                double coef = ((double)toIdleTime - time) * workstation.TimeScale / (p.EndTime - p.StartTime);
                                                if (coef > 1)
                                                    coef = 1;
                                                varArr.Add(v0[0].UnderlyingType);
                                                varCoef.Add(coef);
                                            }
                                        }
                                        INumVar[] vars = new INumVar[varArr.Count];
                                        varArr.CopyTo(vars);
                                        double[] coefs = new double[varCoef.Count];
                                        varCoef.CopyTo(coefs);
                                        // Read as: the sum of B/quot plus the sum of coef × F is
                                        // at most the sum of Z over the transitions into mode i.
                                        // The share of p used by production and a partial
                                        // changeover cannot exceed the share of time in mode i.
                                        cplex.AddGe(0, cplex.ScalProd(vars, coefs));
                                    }
                                }
                                else
                                {
                                    // Without a limit, every operation's B enters with coefficient
                                    // 1 and every Z into mode i with -200000.
                                    ArrayList varArr = new ArrayList();
                                    ArrayList varCoef = new ArrayList();
                                    for (int j = 0; j < ops.Length; j++)
                                    {
                                        IVariable[] ivArr = ops[j].B.GetVariablesStartingBetween(p, 0);
                                        if (ivArr == null || ivArr.Length == 0)
                                            continue;
                                        v = ivArr[0];
                                        varArr.Add(v.UnderlyingType);
                                        varCoef.Add(1.0);
                                    }
                                    for (int j = 0; j < transition[i].Length; j++)
                                    {
                                        if (i == j)
                                            continue;
                                        varArr.Add(transition[j][i].Z.GetVariablesStartingBetween(p, 0)[0].UnderlyingType);
                                        varCoef.Add(-200000.0);
                                    }


                                    INumVar[] vars = new INumVar[varArr.Count];
                                    varArr.CopyTo(vars);
                                    double[] coefs = new double[varCoef.Count];
                                    varCoef.CopyTo(coefs);
                                    // Read as: the sum of B is at most 200000 times the sum of Z
                                    // into mode i, so production in p needs some transition into
                                    // mode i to be active there.
                                    cplex.AddGe(0, cplex.ScalProd(vars, coefs));
                                }
                            }
                        }
                    }
                    // For every entry transition[i2][i1], the P values of all entries are rewound
                    // and then stepped together.
                    for (int i1 = 0; i1 < transition.Length; i1++)
                    {
                        for (int i2 = 0; i2 < transition[i1].Length; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            for (int j1 = 0; j1 < transition.Length; j1++)
                            {
                                for (int j2 = 0; j2 < transition[j1].Length; j2++)
                                {
                                    if (j1 == j2)
                                        continue;
                                    transition[j1][j2].P.Reset();
                                }
                            }
                            transition[i2][i1].P.FirstVariable();
                            while (transition[i2][i1].P.HasMoreElements)
                            {
                                ArrayList varArr = new ArrayList();
                                ArrayList varCoef = new ArrayList();
                                varArr.Add(transition[i2][i1].P.CurrentVariable().UnderlyingType);
                                varCoef.Add(1.0);
                                varArr.Add(transition[i2][i1].P.NextVariable().UnderlyingType);
                                varCoef.Add(-1.0);
                                for (int i3 = 0; i3 < transition.Length; i3++)
                                {
                                    if (i3 == i2)
                                        continue;
                                    varArr.Add(transition[i3][i2].P.NextVariable().UnderlyingType);
                                    varCoef.Add(1.0);
                                }
                                INumVar[] vars = new INumVar[varArr.Count];
                                varArr.CopyTo(vars);
                                double[] coefs = new double[varCoef.Count];
                                varCoef.CopyTo(coefs);
                                // Read as: next P of transition[i2][i1] ≤ its current P + the sum
                                // of the next P of every entry transition[i3][i2], with i3 ≠ i2.
                                // The entry can turn on only together with an entry whose second
                                // index is i2.
                                cplex.AddLe(0, cplex.ScalProd(vars, coefs));
                            }
                        }
                    }
                    // In the first period, every idle-to-mode entry must have F ≥ P.
                    for(int i = 1; i < transition[0].Length; i++)
                        cplex.AddGe(transition[0][i].F.FirstVariable().UnderlyingType, transition[0][i].P.FirstVariable().UnderlyingType);
                    // Of the mode-to-idle entries, only the first mode's gets the same
                    // first-period rule. That is the entry Construct fixes to 1 when current is
                    // idle.
                    cplex.AddGe(transition[1][0].F.FirstVariable().UnderlyingType, transition[1][0].P.FirstVariable().UnderlyingType);
                    
                    //to constrain changeover time only in one period
                    for (int i = 0; i < transition.Length; i++)
                    {
                        for (int i1 = 0; i1 < transition[i].Length; i1++)
                        {
                            if (i == i1)
                                continue;
                            for (int j = 0; j < transition.Length; j++)
                            {
                                for (int j1 = 0; j1 < transition[j].Length; j1++)
                                {
                                    if (j == j1)
                                        continue;
                                    transition[j][j1].F.Reset();
                                    transition[j][j1].P.Reset();
                                }
                            }
                            // F is forced up where P turns on. A step from P = 0 to P = 1 gives F
                            // ≥ 1; steps 1 to 1, 0 to 0 or 1 to 0 give F ≥ 0 or less, leaving F
                            // free.
                            transition[i][i1].F.FirstVariable();
                            transition[i][i1].P.FirstVariable();
                            IVariable v = transition[i][i1].P.CurrentVariable();
                            while (transition[i][i1].F.HasMoreElements)
                            {
                                IVariable v1 = transition[i][i1].P.NextVariable();
                                IVariable v2 = transition[i][i1].F.NextVariable();
                                cplex.AddGe(v2.UnderlyingType,
                                    cplex.Sum(v1.UnderlyingType, cplex.Prod(-1, v.UnderlyingType)));
                                v = transition[i][i1].P.CurrentVariable();
                            }
                        }
                    }

                    //Changeover cannot follow changeover immediately unless leave to idle
                    for (int i1 = 0; i1 < transition.Length; i1++)
                    {
                        for (int i2 = 0; i2 < transition[i1].Length; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            double value = 0;
                            Mode fromMode = null, toMode = null;
                            if (i1 == 0)
                            {
                                toMode = (Mode)modes[i2 - 1];
                                value = toMode.SetupGroup.ToIdle;
                            }
                            else if (i2 == 0)
                            {
                                fromMode = (Mode)modes[i1 - 1];
                                value = idle.GetTransitionTime(fromMode);
                            }
                            else
                            {
                                fromMode = (Mode)modes[i1 - 1];
                                toMode = (Mode)modes[i2 - 1];
                                value = toMode.GetTransitionTime(fromMode);
                            }
                            // value uses the same swapped lookup as the Z loop above, so it
                            // belongs to transition[i2][i1]. Flooring 2.7 gives 2.
                            int toIdleTime = (int)(Math.Floor(value));
                            
                            transition[i2][i1].P.Reset();
                            while(transition[i2][i1].P.HasMoreElements)
                            {
                                IVariable v = transition[i2][i1].P.NextVariable();
                                Period p = transition[i2][i1].P.CurrentTimePeriod();
                                // Periods exactly one TimeScale long are left out of this rule.
                                if( (p.EndTime - p.StartTime) == workstation.TimeScale)
                                    continue;
                                // Changeovers shorter than one whole step add no constraint.
                                if(toIdleTime < 1)
                                    continue;
                                // With toIdleTime 3, this gathers the entry's F variables starting
                                // within 2 steps of p.
                                IVariable[] v2 = transition[i2][i1].F.GetVariablesStartingBetween(p, toIdleTime - 1);
                                INumVar[] var = new INumVar[v2.Length + 1];
                                var[0] = v.UnderlyingType;
                                for (int j = 0; j < v2.Length; j++)
                                    var[j + 1] = v2[j].UnderlyingType;
                                // Read as: the entry's P in p plus those F values is at most 1, so
                                // the entry cannot be active in p and also start again within that
                                // window.
                                cplex.AddGe(1, cplex.Sum(var));
                            }
                        }
                    }

                    // F ≤ P in every period, so a changeover start can only be flagged while its
                    // entry is active.
                    for (int i1 = 0; i1 < transition.Length; i1++)
                    {
                        for (int i2 = 0; i2 < transition.Length; i2++)
                        {
                            if (i1 == i2)
                                continue;
                            transition[i1][i2].P.Reset();
                            transition[i1][i2].F.Reset();
                            while (transition[i1][i2].P.HasMoreElements)
                            {
                                IVariable p = transition[i1][i2].P.NextVariable();
                                IVariable f = transition[i1][i2].F.NextVariable();
                                cplex.AddLe(f.UnderlyingType, p.UnderlyingType);
                            }
                        }
                    }
                }
                else
                {
                    // Per-mode layout: idle and every mode have their own P and F, and all P
                    // variables are stepped together.
                    for (int i1 = 0; i1 < allModes.Length; i1++)
                        allModes[i1].P.Reset();
                    INumVar[] vars1 = new INumVar[allModes.Length];
                    if (allModes.Length <= 0)
                        OptimizationException.Throw(OptimizationErrorType.DataIntegrity,
                            "Workbench: " + ID + " does not have any modes defined for the planning period");
                    // In each period exactly one of the modes, idle included, has P = 1.
                    while (allModes[0].P.HasMoreElements)
                    {
                        for (int i1 = 0; i1 < allModes.Length; i1++)
                            vars1[i1] = allModes[i1].P.NextVariable().UnderlyingType;
                        cplex.AddEq(1, cplex.Sum(vars1));
                    }
                    // Fixes the first F from the current mode: the matching mode gets 1 and every
                    // other mode gets 0.
                    if (current == idle)
                        cplex.AddEq(1, allModes[0].F.FirstVariable().UnderlyingType);
                    else
                    {
                        cplex.AddEq(0, allModes[0].F.FirstVariable().UnderlyingType);
                        for (int i = 0; i < modes.Count; i++)
                        {
                            // A reference comparison, so only the very Mode object stored in modes
                            // matches current.
                            if (current == (IdleMode)modes[i])
                                cplex.AddEq(1, allModes[i + 1].F.FirstVariable().UnderlyingType);
                            else
                                cplex.AddEq(0, allModes[i + 1].F.FirstVariable().UnderlyingType);
                        }
                    }
                    // In periods that have capacity just before their start, F ≥ previous P minus
                    // current P, so F is forced to 1 when a mode that was active stops being
                    // active.
                    for (int i1 = 0; i1 < allModes.Length; i1++)
                    {
                        IVariable pvar = allModes[i1].P.FirstVariable();
                        allModes[i1].F.FirstVariable();
                        while (allModes[i1].F.HasMoreElements)
                        {
                            IVariable pvarp = pvar;
                            pvar = allModes[i1].P.NextVariable();
                            IVariable fvar = allModes[i1].F.NextVariable();
                            // Capacity is read one time point before the F period's start, the
                            // same way as in the pairwise layout.
                            if(capacity.GetValueForTime(allModes[i1].F.CurrentTimePeriod().StartTime - 1) > 0)
                            {
                                cplex.AddGe(fvar.UnderlyingType,
                                    cplex.Sum(pvarp.UnderlyingType, cplex.Prod(-1, pvar.UnderlyingType))
                                    );
                            }
                            else
                            {
                                // Without that capacity, idle's F is fixed to 1 and every other
                                // mode's F to 0.
                                if (i1 == 0)
                                    cplex.AddEq(1, fvar.UnderlyingType);
                                else
                                    cplex.AddEq(0, fvar.UnderlyingType);
                            }
                        }
                    }

                    // For each real mode, ties its operations' B to its own P in every period.
                    for (int i = 1; i < allModes.Length; i++)
                    {
                        allModes[i].P.Reset();
                        Operation[] ops = allModes[i].SetupGroup.GetOperations();
                        while (allModes[i].P.HasMoreElements)
                        {
                            ArrayList varArr = new ArrayList();
                            ArrayList varCoef = new ArrayList();
                            ArrayList varArr2 = new ArrayList();
                            ArrayList varCoef2 = new ArrayList();
                            bool flag = false;
                            // varArr collects P and production shares for the first constraint.
                            // varArr2 collects changeover shares and the same production shares
                            // for the second.
                            if (WorkStation.IsLimited)
                            {
                                varArr.Add(allModes[i].P.NextVariable().UnderlyingType);
                                varCoef.Add(-1.0);
                                for (int j = 0; j < allModes.Length; j++)
                                {
                                    if (i == j)
                                        continue;
                                    // Takes the F of every other mode in this period. Its
                                    // coefficient is the changeover time into mode i as a share of
                                    // the period: 0.5 × TimeScale 4 / length 8 gives 0.25, capped
                                    // at 1.
                                    varArr2.Add(allModes[j].F.GetVariablesStartingBetween(allModes[i].P.CurrentTimePeriod(), 0)[0].UnderlyingType);
                                    double value = allModes[j].GetTransitionTime(allModes[i]);
                                    double coef = value * WorkStation.TimeScale / allModes[i].P.CurrentTimePeriod().Length;
                                    if (coef > 1)
                                        coef = 1;
                                    varCoef2.Add(coef);
                                }
                                for (int j = 0; j < ops.Length; j++)
                                {
                                    IVariable[] ivArr = ops[j].B.GetVariablesStartingBetween(allModes[i].P.CurrentTimePeriod(), 0);
                                    IVariable v = null;
                                    if (ivArr != null && ivArr.Length > 0)
                                        v = ivArr[0];
                                    else
                                        continue;
                                    double quot = 0;
                                    // B may be positive only when this mode's P is positive. With
                                    // P = 1 it is capped at 200000.
                                    if (ops[j].OperationTime <= 0)
                                        cplex.AddLe(v.UnderlyingType, cplex.Prod(200000, allModes[i].P.CurrentVariable().UnderlyingType));
                                    else
                                    {
                                        flag = true;
                                        //compute operation quantity of this mode
                                        varArr.Add(v.UnderlyingType);
                                        varArr2.Add(v.UnderlyingType);
                                        // Uses the same formula as the pairwise branch: period
                                        // length / OperationTime × efficiency × capacity, times
                                        // BaseQuantity when that is positive. A zero result fixes
                                        // B at 0.
                                        quot = (allModes[i].P.CurrentTimePeriod().Length / ops[j].OperationTime)
                                            * workstation.GetEfficiency(allModes[i].P.CurrentTimePeriod().StartTime) *
                                                capacity.GetValueForTime(allModes[i].P.CurrentTimePeriod().StartTime);
                                        if (ops[j].BaseQuantity > 0)
                                            quot = quot * ops[j].BaseQuantity;
                                        // Nothing fits a period without efficiency or capacity,
                                        // so B is held at 0 there.
                                        if (quot == 0)
                                            cplex.AddEq(0, v.UnderlyingType);
                                        varCoef.Add(quot == 0 ? 0 : 1 / quot);
                                        varCoef2.Add(quot == 0 ? 0 : 1 / quot);
                                    }
                                }
                            }
                            else
                            {
                                // Without a limit, the sum of B is at most 200000 × P. flag is
                                // always set here, so this constraint is always added.
                                flag = true;
                                varArr.Add(allModes[i].P.NextVariable().UnderlyingType);
                                varCoef.Add(-200000.0);
                                for (int j = 0; j < ops.Length; j++)
                                {
                                    IVariable[] ivArr = ops[j].B.GetVariablesStartingBetween(allModes[i].P.CurrentTimePeriod(), 0);
                                    IVariable v = null;
                                    if (ivArr != null && ivArr.Length > 0)
                                        v = ivArr[0];
                                    else
                                        continue;
                                    varArr.Add(v.UnderlyingType);
                                    varCoef.Add(1.0);
                                }
                            }
                            if (flag)
                            {
                                vars1 = new INumVar[varArr.Count];
                                varArr.CopyTo(vars1);
                                double[] coefs = new double[varCoef.Count];
                                varCoef.CopyTo(coefs);
                                // Read as: the sum of B/quot is at most P, so production fits in
                                // the part of p spent in this mode.
                                cplex.AddGe(0, cplex.ScalProd(vars1, coefs));
                                if (varArr2.Count > 0)
                                {
                                    vars1 = new INumVar[varArr2.Count];
                                    varArr2.CopyTo(vars1);
                                    coefs = new double[varCoef2.Count];
                                    varCoef2.CopyTo(coefs);
                                    // Read as: the changeover shares plus the production shares of
                                    // mode i together fit within one period.
                                    cplex.AddGe(1, cplex.ScalProd(vars1, coefs));
                                }
                            }
                        }
                    }
                    //to constrain changeover time only in one period
                    for (int i = 0; i < allModes.Length; i++)
                    {
                        // In every period that is not exactly one TimeScale long, a mode's P and
                        // the F of any mode whose changeover into it is longer than the period
                        // cannot both be 1.
                        allModes[i].P.Reset();
                        while (allModes[i].P.HasMoreElements)
                        {
                            allModes[i].P.NextVariable();
                            if (allModes[i].P.CurrentTimePeriod().Length == WorkStation.TimeScale)
                                continue;
                            ArrayList varArr = new ArrayList();
                            for (int k = 0; k < allModes.Length; k++)
                            {
                                if (i == k)
                                    continue;
                                double value = 0;
                                // For idle the time is the other mode's ToIdle; otherwise it is
                                // that mode's GetTransitionTime into mode i. With TimeScale 4 and
                                // a time of 1, value is 4, so a period of length 2 is too short.
                                if (i == 0)
                                    value = WorkStation.TimeScale * allModes[k].SetupGroup.ToIdle;
                                else 
                                    value = WorkStation.TimeScale * allModes[k].GetTransitionTime(allModes[i]);
                                if (allModes[i].P.CurrentTimePeriod().Length < value)
                                {
                                    varArr.Add(allModes[k].F.GetVariablesStartingBetween(
                                        allModes[i].P.CurrentTimePeriod(), 0)[0].UnderlyingType);
                                }
                            }
                            // Read as: P of mode i plus the collected F values is at most 1.
                            if (varArr.Count > 0)
                            {
                                varArr.Add(allModes[i].P.CurrentVariable().UnderlyingType);
                                vars1 = new INumVar[varArr.Count];
                                varArr.CopyTo(vars1);
                                cplex.AddGe(1, cplex.Sum(vars1));
                            }
                        }
                    }
                }
            }
        }
    }
}
