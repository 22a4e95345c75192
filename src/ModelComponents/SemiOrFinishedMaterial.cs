/*
 * Builds the model part for a produced material. Construct merges the time periods of every
 * registered replenishing and consuming variable into one timeline and creates a continuous
 * inventory variable and allowance variable per period. It then adds to the shared CPLEX model a
 * whole-horizon stock bound, a period-by-period stock balance, optional safety-stock and
 * maximum-stock limits, and a per-period consumption limit. Cost terms for inventory, allowance,
 * slack and replenishment variables are gathered in parallel lists and appended to the shared
 * objective at the end. Replenishing and consuming variables must be registered through the base
 * class before Construct runs, because it reads and rewinds their iterators.
 */
using System;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Common;
using ILOG.Concert;
using ILOG.CPLEX;
using MideVio.Neo.Optimization.Bridge;
using System.Collections;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Adds scrap, lot-size and maximum-stock parameters to the base material and implements
	/// Construct for it.
	/// </summary>
	public class SemiOrFinishedMaterial: Material
	{
        #region Parameters
        private double minLotSize = -1;
        /// <summary>
        /// A value of zero or below, including the default -1, leaves the per-period upper stock
        /// limit out of the model.
        /// </summary>
        private double maxStockLevel = -1;
        /// <summary>
        /// Fraction of each replenished quantity that is lost; Construct multiplies replenishment
        /// by one minus this rate, so the default 0 counts the full quantity.
        /// </summary>
        private double scrapRate = 0.0;
        #endregion

		public SemiOrFinishedMaterial(string id) : base(id)
		{
		}
		public SemiOrFinishedMaterial(string id, DiscreteParameter expected) : base(id, expected)
		{
		}

        public double ScrapRate
        {
            get { return scrapRate; }
            set { scrapRate = value; }
        }

        public double MinLotSize
        {
            get { return minLotSize; }
            set { minLotSize = value; }
        }

        public double MaxStockLevel
        {
            get { return maxStockLevel; }
            set { maxStockLevel = value; }
        }


        /// <summary>
        /// Only forwards to the base, which dereferences the inventory variable without a null
        /// check, so call it only after Construct has created that variable.
        /// </summary>
        public override void CopyAssignedValuesToVariables()
        {
            base.CopyAssignedValuesToVariables();
        }

        /// <summary>
        /// This constructs a semi or finished material.
        /// It calculates the computation tree and adds the required
        /// variables for each node. In this case the nodes are the 
        /// begin and end times of each variable which consumes or replenishes this material.
        /// 
        /// It sets the required constraints for avoiding negative stocks, enforcing safety stock
        /// if it is set. The user can also set MaxStockLevel which forces the production to move
        /// to future periods.
        /// 
        /// A single plant shutdown can be represented by just externally setting the demand of this
        /// material high enough so that the production will move towards this time instance.
        /// </summary>
        public override void Construct()
        {
            // A zero cost or scale factor is reset to 1 before use; ScaleFactor divides every
            // stock quantity below, so a zero would divide by zero.
            if (InventoryCost == 0)
                InventoryCost = 1;
            if (ScaleFactor == 0)
                ScaleFactor = 1;

            Cplex cplex = OptimizerFactory.Cplex;

            VariableDependency[] replenishers = GetReplenishingVariables();
            VariableDependency[] consumers = GetConsumingVariables();
            TimePeriods basePeriods = null;
            // With no linked variables the timeline is a single period from 0 to the plan end;
            // otherwise it is the union of the period boundaries of all replenishers, then all
            // consumers.
            if (replenishers.Length < 1 && consumers.Length < 1)
                basePeriods = new TimePeriods(new TimePattern(new int[] { 0, Bridge.Converter.Optimizer.PlanEndPoint }), 0);
            else {

                if (replenishers.Length >= 1) 
                {
                    basePeriods = replenishers[0].Variable.GetCombinedTimePeriods();
                    for (int j = 1; j < replenishers.Length; j++)
                        basePeriods = basePeriods.Combine(replenishers[j].Variable.GetCombinedTimePeriods());
                }
		
                if (consumers.Length >= 1) 
                {
                    if (basePeriods != null)
                        basePeriods = basePeriods.Combine(consumers[0].Variable.GetCombinedTimePeriods());
                    else
                        basePeriods = consumers[0].Variable.GetCombinedTimePeriods();
                    for (int j = 1; j < consumers.Length; j++)
                        basePeriods = basePeriods.Combine(consumers[j].Variable.GetCombinedTimePeriods());
                }
            }

            // Makes the timeline start at time 0 so the first inventory variable can carry the
            // initial stock, e.g. a first point at 8 merges in the period 0 to 8.
            if (basePeriods.FirstTimePoint > 0) 
            {
                TimePattern pattern = new TimePattern(new int[] { 0, basePeriods.FirstTimePoint });
                TimePeriods start = new TimePeriods(pattern, 0);
                basePeriods = basePeriods.Combine(start);
            }
            // Add Infinity TimePeriod
            int[] ints = null;
            int tEnd = Bridge.Converter.Optimizer.PlanEndPoint;
            // Extends the timeline to the plan end and adds one extra period from tEnd to tEnd+1
            // past it; with last point 50 and tEnd 100 the pattern 50, 100, 101 is merged in.
            if (basePeriods.LastTimePoint < tEnd) 
            {
                ints = new int[3];
                ints[0] = basePeriods.LastTimePoint;
                ints[1] = tEnd;
                ints[2] = tEnd + 1;
            } 
            else 
            {
                ints = new int[2];
                ints[0] = tEnd;
                ints[1] = tEnd + 1; // Infinity
            }
            
            TimePattern infinity = new TimePattern(ints);
            TimePeriods infinityTimePeriods = new TimePeriods(infinity, 0);
            basePeriods = basePeriods.Combine(infinityTimePeriods);

            TimePeriods[] tp = new TimePeriods[1];
            tp[0] = basePeriods;
            // Both variables share the single combined timeline, so stepping them together in the
            // loop below keeps each inventory variable paired with the allowance variable of the
            // same period.
            InventoryVariable = new TimeBasedVariable(tp, VariableType.Continuous);
            AllowanceVariable = new TimeBasedVariable(tp, VariableType.Continuous);

            IVariable slackVariable;

            ArrayList initializerVariables = new ArrayList();
            ArrayList allowanceVariables = new ArrayList();
            ArrayList allowanceVariableFactors = new ArrayList();

            // Negative safety stock, including the base default of -1, counts as zero in the
            // whole-horizon bound.
            double safeStock;
            if (SafetyStock > 0)
                safeStock = SafetyStock;
            else
                safeStock = 0;

            // Flattens every replenishing variable into iVars and every consuming variable into
            // aVars, repeating the consumer's rate once per variable so aFactors lines up with
            // aVars.
            for (int i = 0; i < replenishers.Length; i++) 
            {
                replenishers[i].Variable.Reset();
                while (replenishers[i].Variable.HasMoreElements) 
                {
                    initializerVariables.Add(replenishers[i].Variable.NextVariable().UnderlyingType);
                }
            }
            for (int i = 0; i < consumers.Length; i++) 
            {
                consumers[i].Variable.Reset();
                while (consumers[i].Variable.HasMoreElements) 
                {
                    allowanceVariables.Add(consumers[i].Variable.NextVariable().UnderlyingType);
                    allowanceVariableFactors.Add(consumers[i].Rate);
                }
            }
            INumVar[] iVars = new INumVar[initializerVariables.Count];
            initializerVariables.CopyTo(iVars);
            initializerVariables = null;

            INumVar[] aVars = new INumVar[allowanceVariables.Count];
            allowanceVariables.CopyTo(aVars);
            allowanceVariables = null;
            
            double[] aFactors = new double[allowanceVariableFactors.Count];
            allowanceVariableFactors.CopyTo(aFactors);
            allowanceVariableFactors = null;
            // The whole-horizon bound reads constant <= sum(rate × consumption) − (1 − scrapRate)
            // × sum(replenishment), where the constant is initial stock minus safety stock minus
            // scrapRate, plus the expected stock of times 1 to the plan end only when that total
            // is negative.
            if(safeStock >= TotalStockBetween(0, 0))
                if (TotalStockBetween(1, Bridge.Converter.Optimizer.PlanEndPoint) >= 0 )
                    cplex.AddLe(-safeStock + TotalStockBetween(0, 0) - scrapRate, cplex.Sum(cplex.ScalProd(aFactors, aVars), cplex.Prod(-1 + scrapRate, cplex.Sum(iVars))));
                else
                    cplex.AddLe(-safeStock + TotalStockBetween(0, 0) + TotalStockBetween(1, Bridge.Converter.Optimizer.PlanEndPoint) - scrapRate, cplex.Sum(cplex.ScalProd(aFactors, aVars), cplex.Prod(-1 + scrapRate, cplex.Sum(iVars))));
            else
            {
                // When initial stock exceeds safety stock, a binary with a 100000 multiplier can
                // relax the bound; the second constraint then enforces (1 − scrapRate) ×
                // sum(replenishment) + 100000 × binary <= 100000, so choosing binary = 1 allows no
                // replenishment.
                BinaryVariable initialBinVar = new BinaryVariable();
                if (TotalStockBetween(1, Bridge.Converter.Optimizer.PlanEndPoint) >= 0)
                    cplex.AddLe(-safeStock + TotalStockBetween(0, 0) - scrapRate, cplex.Sum(cplex.ScalProd(aFactors, aVars), cplex.Prod(-1 + scrapRate, cplex.Sum(iVars)), cplex.Prod(100000, initialBinVar.UnderlyingType)));
                else
                    cplex.AddLe(-safeStock + TotalStockBetween(0, 0) + TotalStockBetween(1, Bridge.Converter.Optimizer.PlanEndPoint) - scrapRate, cplex.Sum(cplex.ScalProd(aFactors, aVars), cplex.Prod(-1 + scrapRate, cplex.Sum(iVars)), cplex.Prod(100000, initialBinVar.UnderlyingType)));

                // provides feasibility
                cplex.AddLe(-100000, cplex.Sum(cplex.Prod(-1 + scrapRate, cplex.Sum(iVars)), cplex.Prod(-100000, initialBinVar.UnderlyingType)));
            }

		    // The flattening loops above exhausted the iterators, and the balance loop and the
		    // final cost loop step through these variables again, so they are rewound here.
		    for (int i = 0; i < replenishers.Length; i++) 
                replenishers[i].Variable.Reset();
            for (int i = 0; i < consumers.Length; i++) 
                consumers[i].Variable.Reset();

            //initial constraint before adding the assigned values.
		    IVariable lastVarInv = InventoryVariable.FirstVariable();
            IVariable lastVarAll = AllowanceVariable.FirstVariable();
	
		    // First period: inventory equals the expected stock at time 0 divided by ScaleFactor
		    // plus the first allowance variable.
		    cplex.AddEq(cplex.Sum(TotalStockBetween(0, 0)/ScaleFactor, lastVarAll.UnderlyingType), lastVarInv.UnderlyingType);
            ArrayList variableList = new ArrayList();
            ArrayList costList = new ArrayList();
            variableList.Add(InventoryVariable.CurrentVariable());
            // Inventory cost is weighted by the period length divided by 3600, so a period of
            // length 7200 with cost 1 adds 2 per unit.
            costList.Add(InventoryCost * (InventoryVariable.CurrentTimePeriod().Length/3600.0));

            { // for initial time period contrib to objective fn added only once
                variableList.Add(AllowanceVariable.CurrentVariable());
                // Allowance variables get a large fixed weight; with MaximumInventoryCost 5 it is
                // (200 × 40 + 10000) × 2.5 = 45000 per unit.
                costList.Add((200*(MaximumInventoryCost+35)+10000)*2.5);

            }
            // Each pass links the previous period's variables (lastVI, lastVA) with the next
            // period's inventory variable.
            while (InventoryVariable.HasMoreElements)
            {
                IVariable lastVI = lastVarInv;
                IVariable lastVA = lastVarAll;
                // tt is the period of lastVI, read before advancing; replenishments ending and
                // consumptions starting inside it feed the balance.
                Period tt = InventoryVariable.CurrentTimePeriod();

                lastVarInv = InventoryVariable.NextVariable();
                lastVarAll = AllowanceVariable.NextVariable();

                variableList.Add(lastVarInv);
                costList.Add(InventoryCost * (InventoryVariable.CurrentTimePeriod().Length / 3600.0));
                variableList.Add(lastVarAll);
                costList.Add((200*(MaximumInventoryCost+35.0) + 10000)*2.5);

                ArrayList replenishmentVariables = new ArrayList();
                ArrayList replenishmentVariablesFactors = new ArrayList();
                ArrayList consumptionVariables = new ArrayList();
                ArrayList consumptionVariablesFactors = new ArrayList();

                for (int i = 0; i < replenishers.Length; i++) 
                {
                    IVariable[] vars = replenishers[i].Variable.GetVariablesEndingBetween(tt.StartTime, tt.EndTime);
                    for (int j = 0; j < vars.Length; ++j) 
                    {
                        replenishmentVariables.Add(vars[j].UnderlyingType);
                        // Negative factors because the balance below moves replenishment to the
                        // right-hand side; scrap removes its share, e.g. 5 units at scrap 0.2 and
                        // ScaleFactor 1 add 4 to stock.
                        replenishmentVariablesFactors.Add(-1 * (1 - scrapRate) / ScaleFactor);
                    }
                }
                for (int i = 0; i < consumers.Length; i++) 
                {
                    IVariable[] vars = consumers[i].Variable.GetVariablesStartingBetween(tt.StartTime, tt.EndTime);
                    for (int j = 0; j < vars.Length; ++j) 
                    {
                        consumptionVariables.Add(vars[j].UnderlyingType);
                        consumptionVariablesFactors.Add(consumers[i].Rate/ScaleFactor);
                    }
                }
                INumVar[] replVars = new INumVar[replenishmentVariables.Count];
                replenishmentVariables.CopyTo(replVars);
                replenishmentVariables = null;

                double[] replFactors = new double[replenishmentVariablesFactors.Count];
                replenishmentVariablesFactors.CopyTo(replFactors);
                replenishmentVariablesFactors = null;
		
                INumVar[] consVars = new INumVar[consumptionVariables.Count];
                consumptionVariables.CopyTo(consVars);
                consumptionVariables = null;

                double[] consFactors = new double[consumptionVariablesFactors.Count];
                consumptionVariablesFactors.CopyTo(consFactors);
                consumptionVariablesFactors = null;
		
                // Balance: new inventory = previous inventory + expected stock of tt excluding its
                // start point + previous allowance + net replenishment − rate × consumption, all
                // divided by ScaleFactor; e.g. 10 + 0 + 0 + 4 − 3 = 11.
                cplex.AddEq(cplex.Sum(TotalStockBetween(tt.StartTime+1, tt.EndTime)/ScaleFactor, lastVA.UnderlyingType), 
                    cplex.Sum(lastVarInv.UnderlyingType, 
                    cplex.Prod(-1, lastVI.UnderlyingType), 
                    cplex.ScalProd(replVars, replFactors),cplex.ScalProd(consVars, consFactors)));
                
				//NOTE: Adding 1 to start time might cause your inventory down to 0
				// with no safety stock IN SOME CASES (DEPENDING ON MODEL INPUTS)
				//BUT WE NEED TO ALLOW IT TO BE ABLE TO PERFORM THE SHUTDOWN OF ITEMS LEAVING INVENTORY
                if(SafetyStock > 0 && MaxStockLevel > 0)  //allow for extra output at safety stock level
                {
                    // With both limits set, SafetyStock/ScaleFactor <= slack + inventory −
                    // upperSlack <= MaxStockLevel/ScaleFactor; slack lies between 0 and
                    // SafetyStock, and both slacks are charged (35 + MaximumInventoryCost) per
                    // 3600 of period length.
                    slackVariable = new ContinuousVariable(0, SafetyStock);
                    variableList.Add(slackVariable);
                    costList.Add((35 + MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);

                    // allows for excess over upper inventory only in special case
                    IVariable upperSlackVariable = new ContinuousVariable();
                    variableList.Add(upperSlackVariable);
                    costList.Add((35 + MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);

                    // set the upper and lower limits on stock levels
                    cplex.AddRange(SafetyStock / ScaleFactor, cplex.Sum(slackVariable.UnderlyingType, lastVarInv.UnderlyingType, cplex.Prod(-1, upperSlackVariable.UnderlyingType)), MaxStockLevel / ScaleFactor);
                }
                else if(SafetyStock > 0) 
                {
                    // Safety stock alone: only the lower limit, softened by a charged slack of at
                    // most SafetyStock.
                    slackVariable = new ContinuousVariable(0, SafetyStock);
                    variableList.Add(slackVariable);
                    costList.Add((35 + MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);
                    cplex.AddLe(SafetyStock / ScaleFactor, cplex.Sum(slackVariable.UnderlyingType, lastVarInv.UnderlyingType));
                }
                else if (MaxStockLevel > 0)
                {
                    // Maximum stock alone: only the upper limit, which the charged upperSlack lets
                    // inventory exceed.
                    IVariable upperSlackVariable = new ContinuousVariable();
                    variableList.Add(upperSlackVariable);
                    costList.Add((35 + MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);
                    // set the upper and lower limits on stock levels
                    cplex.AddLe(cplex.Sum(lastVarInv.UnderlyingType, cplex.Prod(-1, upperSlackVariable.UnderlyingType)), MaxStockLevel / ScaleFactor);
                }

                // Only when something consumes in tt: rate × consumption starting in tt plus the
                // previous allowance may not exceed the previous inventory; when expected stock in
                // tt is negative, its magnitude is added to consumption and the allowance is
                // subtracted from inventory instead.
                if(consVars.Length > 0)
                    if (TotalStockBetween(tt.StartTime+1, tt.EndTime) < 0)				
                        cplex.AddLe(cplex.Sum(cplex.ScalProd(consVars, consFactors), -TotalStockBetween(tt.StartTime+1, tt.EndTime) / ScaleFactor), cplex.Sum(lastVI.UnderlyingType, cplex.Prod(-1, lastVA.UnderlyingType)));
				    else
                        cplex.AddLe(cplex.Sum(cplex.ScalProd(consVars, consFactors), lastVA.UnderlyingType), lastVI.UnderlyingType);
            }

            // Replenishing variables are charged InventoryCost/ScaleFactor per 3600 of their own
            // period length.
            for (int i = 0; i < replenishers.Length; i++) 
            {
                replenishers[i].Variable.Reset();
                while (replenishers[i].Variable.HasMoreElements) 
                {
                    variableList.Add(replenishers[i].Variable.NextVariable());
                    costList.Add(InventoryCost/ScaleFactor * replenishers[i].Variable.CurrentTimePeriod().Length/3600);
                }
            }

            IVariable[] vars2 = new IVariable[variableList.Count];
            variableList.CopyTo(vars2);
            double[] costs = new double[costList.Count];
            costList.CopyTo(costs);

            // All collected terms go into the objective shared through the bridge, one cost per
            // variable in matching order.
            Objective obj = Bridge.Converter.Optimizer.ObjectiveFunction;
            obj.AddArrayTerms(vars2, costs);
        }
    }
}
