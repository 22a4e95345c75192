/*
 * Builds the CPLEX planning model for a material that customers demand. Construct turns each
 * customer's shipment variable into demand equalities with penalized shortfall variables. It
 * merges one set of time periods from every replenishing and consuming variable, creates inventory
 * and allowance variables over those periods, and ties them together with stock-balance,
 * safety-stock and coverage constraints. Each penalized variable is paired with a cost in two
 * parallel lists that go to the shared objective at the end. CopyAssignedValuesToVariables reads
 * solver results back into the shipment variables after solving.
 */
using System;
using System.Collections;
using ILOG.Concert;
using ILOG.CPLEX;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Bridge.Converter;

namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Summary description for DemandableMaterial.
	/// </summary>
	public class DemandableMaterial:SemiOrFinishedMaterial
	{
		Hashtable demand;

		public DemandableMaterial(String id):base(id)
		{
			demand=new Hashtable();
			Pegging=true;
		}

		public DemandableMaterial(String id,DiscreteParameter expected):base(id,expected)
		{
			demand=new Hashtable();
			Pegging=true;
		}

		/// <summary>
		/// These members hide the base ones with new and only forward to them.
		/// </summary>
		public new void AddDemand(Customer customer,DiscreteParameter demand)
		{
			base.AddDemand(customer,demand);
		}

		public new void AddDemand(Customer customer,int time,double quantity)
		{
			base.AddDemand(customer,time,quantity);
		}

		public new Demand[] GetDemands()
		{
			return base.GetDemands();
		}

		public new Demand GetCustomerDemand(Customer c)
		{
			return base.GetCustomerDemand(c);
		}

		/// <summary>
		/// After the base copy, pulls solver values into each demanding customer's shipment
		/// variable for this material; with no demands nothing more is read.
		/// </summary>
		public override void CopyAssignedValuesToVariables()
		{
			base.CopyAssignedValuesToVariables ();
			
			Demand[] allDemands=GetDemands();
			if(allDemands!=null)
				for(int i=0;i<allDemands.Length;i++)
					allDemands[i].Customer.GetMaterialShipmentVar(this).CopyAssignedValues();
		}

		public override void Construct()
		{
			// A zero inventory cost or scale factor is replaced by 1.0; ScaleFactor divides many
			// coefficients below, so a zero would give infinite or NaN coefficients.
			if(InventoryCost==0.0)
				InventoryCost=1.0;
			if(ScaleFactor==0.0)
				ScaleFactor=1.0;

			Cplex planningModel=OptimizerFactory.Cplex;

			//obtain demand dependency

			ArrayList unfulfilled=new ArrayList();
			// unfulfilled and penalty are parallel: the entry at each index of penalty is the
			// objective coefficient of the variable at the same index of unfulfilled, so every Add
			// to one must be matched by an Add to the other.
			ArrayList penalty=new ArrayList();
			Demand[] allDemands=GetDemands();

			if(allDemands!=null)
				for(int i=0;i<allDemands.Length;i++)					//for each demand for this DemandableMaterial
				{
					TimeBasedVariable shij=allDemands[i].Customer.GetMaterialShipmentVar(this);
					// Rewinds the shipment variable's iterator so the loop starts at its first
					// period.
					shij.Reset();

					DiscreteParameter demandParameter=allDemands[i].DemandParameter;

					while(shij.HasMoreElements)										//get every timeperiod for that demand
					{
						shij.NextVariable();
						Period per=shij.CurrentTimePeriod();
						// Demand posted anywhere in the period [start, end) counts. Entries at 0
						// and 5 with a period from 0 to 10 give both.
						double demandQty=demandParameter.GetSumValueBetween(per.StartTime,per.EndTime-1);

						// var is the part of the period's demand that is not shipped: the equality
						// below forces shipment plus var to equal demandQty, and var is bounded by
						// 0 and demandQty.
						ContinuousVariable var=new ContinuousVariable(0.0,demandQty);
						planningModel.AddEq(demandQty,planningModel.Sum(shij.CurrentVariable().UnderlyingType,var.UnderlyingType));

						unfulfilled.Add(var);														
						// Shortfall cost is the customer's priority plus a fixed surcharge; for a
						// priority of 10 and a MaximumInventoryCost of 5 it is 10 + 200*(5+35) +
						// 5000 = 13010.
						penalty.Add(allDemands[i].Customer.PriorityValue+200.0 *(Material.MaximumInventoryCost+35) + 5000);
					}
				}

			VariableDependency[] consumptions=GetConsumingVariables();
			VariableDependency[] replenishments=GetReplenishingVariables();
			
			TimePeriods tempPeriods=null;
			// With nothing producing or consuming the material, a single period from 0 to
			// PlanEndPoint is used; otherwise at least one list is non-empty, so one of the two
			// blocks below sets tempPeriods before it is read.
			if(consumptions.Length<1 && replenishments.Length<1)
				tempPeriods=new TimePeriods(new TimePattern(new int[] {0,Bridge.Converter.Optimizer.PlanEndPoint}),0);
			else
			{
				if(replenishments.Length>=1)
				{
					tempPeriods=replenishments[0].Variable.GetCombinedTimePeriods();
					
					for(int i=1;i<replenishments.Length;i++)
						tempPeriods=tempPeriods.Combine(replenishments[i].Variable.GetCombinedTimePeriods());
				}

				if(consumptions.Length>=1)
				{
					if(tempPeriods!=null)
						tempPeriods=tempPeriods.Combine(consumptions[0].Variable.GetCombinedTimePeriods());
					else
						tempPeriods=consumptions[0].Variable.GetCombinedTimePeriods();
					for(int i=1;i<consumptions.Length;i++)
						tempPeriods=tempPeriods.Combine(consumptions[i].Variable.GetCombinedTimePeriods());
				}
			}

			// Adds a leading period from 0 when the combined periods start later, so inventory is
			// tracked from time 0.
			if(tempPeriods.FirstTimePoint>0)
			{
				TimePattern pattern=new TimePattern(new int[] {0,tempPeriods.FirstTimePoint});
				TimePeriods ofirst=new TimePeriods(pattern,0);
				tempPeriods=tempPeriods.Combine(ofirst);
			}
			
			int[] points=null;
			int simEnd=Bridge.Converter.Optimizer.PlanEndPoint;

			// Closes the horizon with a one-unit period at PlanEndPoint: for a last point of 80
			// and a PlanEndPoint of 100 the points are 80, 100 and 101, and if the periods already
			// reach 100 only 100 and 101 are added.
			if(tempPeriods.LastTimePoint<simEnd)
			{
				points=new int[]{tempPeriods.LastTimePoint,simEnd,simEnd+1};
			}
			else
			{
				points=new int[]{simEnd,simEnd+1};
			}
			
			TimePattern temp=new TimePattern(points);
			tempPeriods=tempPeriods.Combine(new TimePeriods(temp,0));

			TimePeriods[] lvars=new TimePeriods[]{tempPeriods};

			// Inventory and allowance share the same periods, so advancing both with NextVariable
			// keeps them on matching periods in the loop below.
			InventoryVariable=new TimeBasedVariable(lvars,VariableType.Continuous);
			AllowanceVariable=new TimeBasedVariable(lvars,VariableType.Continuous);

			// A negative safety stock counts as zero.
			double safetyStockAmount=(SafetyStock>0)?SafetyStock:0;
			
			// These lists flatten every period's replenishment and consumption variables; each
			// consumption variable gets its owner's rate, so the rate array lines up with the
			// variable array.
			ArrayList allReplenishmentVariables=new ArrayList();
			ArrayList allConsumptionVariables=new ArrayList();
			ArrayList allConsumptionRates=new ArrayList();

			for(int i=0;i<replenishments.Length;i++)
			{
				replenishments[i].Variable.Reset();
				while(replenishments[i].Variable.HasMoreElements)
				{
					allReplenishmentVariables.Add(replenishments[i].Variable.NextVariable().UnderlyingType);
				}
			}
			
			for(int i=0;i<consumptions.Length;i++)
			{
				consumptions[i].Variable.Reset();
				while(consumptions[i].Variable.HasMoreElements)
				{
					allConsumptionVariables.Add(consumptions[i].Variable.NextVariable().UnderlyingType);
					allConsumptionRates.Add(consumptions[i].Rate);
				}
			}

			INumVar[] allReplenishmentVarsArray=new INumVar[allReplenishmentVariables.Count];
			allReplenishmentVariables.CopyTo(allReplenishmentVarsArray);
			allReplenishmentVariables=null;

			INumVar[] allConsumptionVarsArray=new INumVar[allConsumptionVariables.Count];
			allConsumptionVariables.CopyTo(allConsumptionVarsArray);
			allConsumptionVariables=null;

			double[] allConsumptionRatesArray=new double[allConsumptionRates.Count];
			allConsumptionRates.CopyTo(allConsumptionRatesArray);
			allConsumptionRates=null;

			// When safety stock is at least the stock at time 0, one horizon-wide constraint
			// reads: -safetyStock + stock at 0 - ScrapRate, plus the stock change over
			// 1..PlanEndPoint when that is negative, <= rated consumption - (1-ScrapRate) * total
			// replenishment.
			if(safetyStockAmount>=TotalStockBetween(0,0))
				if(TotalStockBetween(1,Bridge.Converter.Optimizer.PlanEndPoint)>=0.0)
					planningModel.AddLe(-safetyStockAmount+TotalStockBetween(0,0)-ScrapRate,planningModel.Sum(planningModel.ScalProd(allConsumptionVarsArray,allConsumptionRatesArray),planningModel.Prod(-1+ScrapRate,planningModel.Sum(allReplenishmentVarsArray))));
				else
					planningModel.AddLe(-safetyStockAmount+TotalStockBetween(0,0)+TotalStockBetween(1,Bridge.Converter.Optimizer.PlanEndPoint)-ScrapRate,planningModel.Sum(planningModel.ScalProd(allConsumptionVarsArray,allConsumptionRatesArray),planningModel.Prod(-1+ScrapRate,planningModel.Sum(allReplenishmentVarsArray))));
			else
			{
				// When stock at time 0 exceeds safety stock, the same inequality gets a 100000*b
				// term that relaxes it if the binary b is 1. The second constraint below reduces
				// to (1-ScrapRate)*sum(replenishments) <= 100000*(1-b), so choosing b = 1 forces
				// replenishment to zero.
				BinaryVariable shortageBinary=new BinaryVariable();

				if(TotalStockBetween(1,Bridge.Converter.Optimizer.PlanEndPoint)>=0.0)
					planningModel.AddLe(-safetyStockAmount+TotalStockBetween(0,0)-ScrapRate,planningModel.Sum(planningModel.ScalProd(allConsumptionVarsArray,allConsumptionRatesArray),planningModel.Prod(-1+ScrapRate,planningModel.Sum(allReplenishmentVarsArray)),planningModel.Prod(100000,shortageBinary.UnderlyingType)));
				else
					planningModel.AddLe(-safetyStockAmount+TotalStockBetween(0,0)+TotalStockBetween(1,Bridge.Converter.Optimizer.PlanEndPoint)-ScrapRate,planningModel.Sum(planningModel.ScalProd(allConsumptionVarsArray,allConsumptionRatesArray),planningModel.Prod(-1+ScrapRate,planningModel.Sum(allReplenishmentVarsArray)),planningModel.Prod(100000,shortageBinary.UnderlyingType)));
				planningModel.AddLe(-100000,planningModel.Sum(planningModel.Prod(-1+ScrapRate,planningModel.Sum(allReplenishmentVarsArray)),planningModel.Prod(-100000,shortageBinary.UnderlyingType)));				

			}

			// Rewinds every iterator, which the flattening loops left at their end.
			for (int i = 0; i < consumptions.Length; i++)
			{
				consumptions[i].Variable.Reset();
			}
			
			for (int i = 0; i < replenishments.Length; i++)
			{
				replenishments[i].Variable.Reset();
			}

			// The first inventory level equals the stock at time 0 divided by ScaleFactor, plus
			// the first allowance variable.
			IVariable prevVariable=InventoryVariable.FirstVariable();
			IVariable prevSafetyVariable=AllowanceVariable.FirstVariable();

			planningModel.AddEq(planningModel.Sum((TotalStockBetween(0,0)/ScaleFactor),prevSafetyVariable.UnderlyingType),prevVariable.UnderlyingType);

			unfulfilled.Add(InventoryVariable.CurrentVariable());
			// Inventory cost scales with period length divided by 3600: a cost of 1 over a period
			// of length 7200 gives 2.0.
			penalty.Add(InventoryCost*InventoryVariable.CurrentTimePeriod().Length/3600.0);

			unfulfilled.Add(AllowanceVariable.CurrentVariable());
			// Allowance carries the highest fixed cost here: with a MaximumInventoryCost of 5 it
			// is (200*40 + 10000)*2.5 = 45000 per unit. That is above a demand shortfall's 13000
			// plus priority, unless the priority exceeds 32000.
			penalty.Add(((200*(Material.MaximumInventoryCost+35)) + 10000)*2.5);

			while(InventoryVariable.HasMoreElements)
			{
				// Before advancing, keep the previous levels and the period of the previous level;
				// the flows in that period link it to the next level.
				IVariable prevVariableT_1=prevVariable;
				IVariable prevSafetyVariableT_1=prevSafetyVariable;
				Period currentPeriod=InventoryVariable.CurrentTimePeriod();
				prevVariable=InventoryVariable.NextVariable();
				prevSafetyVariable=AllowanceVariable.NextVariable();

				unfulfilled.Add(prevVariable);														//inventory levels are unfulfilled demands
				penalty.Add(InventoryCost*InventoryVariable.CurrentTimePeriod().Length/3600.0);	//so has penalty cost over its own period

				unfulfilled.Add(prevSafetyVariable);
				penalty.Add(((200*(Material.MaximumInventoryCost+35)) + 10000)*2.5);

				//obtain variable lists

				ArrayList varList=new ArrayList();
				ArrayList varCoef=new ArrayList();

				ArrayList invVarList=new ArrayList();
				ArrayList invVarCoef=new ArrayList();

				for(int i=0;i<replenishments.Length;i++)
				{
					// Replenishments ending in the period add to stock after scrap, so they get a
					// negative coefficient on the same side as the consumptions.
					IVariable[] list=replenishments[i].Variable.GetVariablesEndingBetween(currentPeriod.StartTime,currentPeriod.EndTime);
					for(int j=0;j<list.Length;j++)
					{
						invVarList.Add(list[j].UnderlyingType);
						invVarCoef.Add(-1*(1-ScrapRate)/ScaleFactor);
					}
				}

				for(int i=0;i<consumptions.Length;i++)
				{
					IVariable[] list=consumptions[i].Variable.GetVariablesStartingBetween(currentPeriod.StartTime,currentPeriod.EndTime);
					for(int j=0;j<list.Length;j++)
					{
						varList.Add(list[j].UnderlyingType);
						varCoef.Add(consumptions[i].Rate/ScaleFactor);
					}
				}

				// The four arrays feed the balance below, which in full reads I(t) = I(t-1) +
				// (1-ScrapRate)*replenishments/ScaleFactor - rated consumptions/ScaleFactor +
				// TotalStockBetween(start+1,end)/ScaleFactor + A(t).
				INumVar[] list1=new INumVar[varList.Count];
				varList.CopyTo(list1);
				double[] list2=new double[varCoef.Count];
				varCoef.CopyTo(list2);

				INumVar[] list3=new INumVar[invVarList.Count];
				invVarList.CopyTo(list3);
				double[] list4=new double[invVarCoef.Count];
				invVarCoef.CopyTo(list4);

				//add equality constraint:
				// I(t)=I(t-1)+sum(replenishments)*(1-scraprate)-sum(consumptions)

				planningModel.AddEq(planningModel.Sum(((TotalStockBetween(currentPeriod.StartTime+1,currentPeriod.EndTime))/ScaleFactor),prevSafetyVariable.UnderlyingType),planningModel.Sum(prevVariable.UnderlyingType,planningModel.Prod(-1.0,prevVariableT_1.UnderlyingType),planningModel.ScalProd(list1,list2),planningModel.ScalProd(list3,list4)));

				// Soft bounds on each new level: a deficiency variable capped at SafetyStock and
				// an excess variable let the level leave the band. Each unit of either costs
				// (35+MaximumInventoryCost) times the period length over 3600.
				if(SafetyStock > 0 && MaxStockLevel > 0)
				{
					ContinuousVariable stockDeficiency=new ContinuousVariable(0.0,SafetyStock);
					unfulfilled.Add(stockDeficiency);
					penalty.Add((35+Material.MaximumInventoryCost)*InventoryVariable.CurrentTimePeriod().Length/3600.0);
				
					ContinuousVariable stockExcess=new ContinuousVariable();
					unfulfilled.Add(stockExcess);
					penalty.Add((35+Material.MaximumInventoryCost)*InventoryVariable.CurrentTimePeriod().Length/3600.0);

					//safety stock constraint:
					// ss<I(t)<maxStockLevel
					planningModel.AddRange(SafetyStock/ScaleFactor,planningModel.Sum(stockDeficiency.UnderlyingType,prevVariable.UnderlyingType,planningModel.Prod(-1.0,stockExcess.UnderlyingType)),MaxStockLevel/ScaleFactor);
				}
				else if(SafetyStock > 0 && ! (MaxStockLevel > 0))
				{
					ContinuousVariable stockDeficiency=new ContinuousVariable(0.0,SafetyStock);
					unfulfilled.Add(stockDeficiency);
					penalty.Add((35+Material.MaximumInventoryCost)*InventoryVariable.CurrentTimePeriod().Length/3600.0);
				
					//safety stock constraint:
					// ss<I(t)
					planningModel.AddLe(SafetyStock/ScaleFactor,planningModel.Sum(stockDeficiency.UnderlyingType,prevVariable.UnderlyingType));
				}
				else if(! (SafetyStock > 0) && MaxStockLevel > 0)
				{
					ContinuousVariable stockExcess=new ContinuousVariable();
					unfulfilled.Add(stockExcess);
					penalty.Add((35+Material.MaximumInventoryCost)*InventoryVariable.CurrentTimePeriod().Length/3600.0);
				
					//I(t)<maxStockLevel
					planningModel.AddLe(planningModel.Sum(prevVariable.UnderlyingType,planningModel.Prod(-1.0,stockExcess.UnderlyingType)),MaxStockLevel/ScaleFactor);
				}
				//else no constraints

				if (list1.Length > 0)
				{
					// Consumption starting in the period must be covered by the previous level
					// less its allowance, so allowance stock cannot be consumed; a negative stock
					// change in the period is charged against that level as well.
					if (TotalStockBetween(currentPeriod.StartTime+1,currentPeriod.EndTime) < 0)
						planningModel.AddLe(planningModel.Sum(planningModel.ScalProd(list1,list2),-TotalStockBetween(currentPeriod.StartTime+1,currentPeriod.EndTime)/ScaleFactor),planningModel.Sum(prevVariableT_1.UnderlyingType,planningModel.Prod(-1.0,prevSafetyVariableT_1.UnderlyingType)));
					else
						planningModel.AddLe(planningModel.Sum(planningModel.ScalProd(list1,list2),prevSafetyVariableT_1.UnderlyingType),prevVariableT_1.UnderlyingType);
				}
			}
			
			// Each replenishment variable is also charged InventoryCost for each 3600 units of its
			// period's length.
			for(int i=0;i<replenishments.Length;i++)
			{
				replenishments[i].Variable.Reset();
				while(replenishments[i].Variable.HasMoreElements)
				{
					unfulfilled.Add(replenishments[i].Variable.NextVariable());
					penalty.Add(InventoryCost*replenishments[i].Variable.CurrentTimePeriod().Length/3600.0);
				}
			}

			IVariable[] unfulfilledVector =new IVariable[unfulfilled.Count];
			unfulfilled.CopyTo(unfulfilledVector);
			
			double[] penaltyVector =new double[penalty.Count];
			penalty.CopyTo(penaltyVector);

			// Terms go to the shared objective, which adds coefficients together when a variable
			// is already present.
			Objective oFunction=Bridge.Converter.Optimizer.ObjectiveFunction;
			oFunction.AddArrayTerms(unfulfilledVector,penaltyVector);
		}
	}
}
