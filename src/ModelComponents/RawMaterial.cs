/*
 * Builds the solver model for one raw material and reads its solved flows back. Construct derives
 * the supply periods from the suppliers' schedules shifted by their lead times, or from the
 * consumers' periods under the order-quantity policy. It gives inventory one extra period past the
 * plan end. It then adds shipment, pack or lot, supplier-share, inventory-balance,
 * no-negative-stock and stock-level constraints to the shared Cplex instance from
 * OptimizerFactory. Soft limits use penalty variables, collected with their coefficients in two
 * parallel lists and added to the optimizer's objective at the end. GetNetInventoryFlowForPeriod
 * and CopyAssignedValuesToVariables read solved values, so Construct must have run and the model
 * must be solved first.
 */
using System;
using System.Collections;
using ILOG.Concert;
using ILOG.CPLEX;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Bridge;
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	public class RawMaterial:PurchasableMaterial
	{
		/// <summary>
		/// Values of zero or below, including the default -1, mean no value: the lot size and the
		/// maximum stock level use it only when it is above zero.
		/// </summary>
		private double policyValue=-1;
		private RawMaterialStockPolicy policy;
		private TimeBasedVariable supplyVariable;

		public double StockPolicyValue
		{
			get {return policyValue;}
			set {policyValue=value;}
		}

		public RawMaterialStockPolicy StockPolicy
		{
			get {return policy;}
		}

		public RawMaterial(string id, SupplierPreferenceType type) : base(id,type)
		{
			policy=RawMaterialStockPolicy.None;
			policyValue=-1;
		}

		public RawMaterial(string id, SupplierPreferenceType type, DiscreteParameter expected):base(id,type,expected)
		{
			policy=RawMaterialStockPolicy.None;
			policyValue=-1;
		}

		/// <summary>
		/// policyValue keeps its field default of -1 here.
		/// </summary>
		public RawMaterial(string id, SupplierPreferenceType type, RawMaterialStockPolicy policy):base(id,type)
		{
			this.policy=policy;
		}

		public RawMaterial(string id, SupplierPreferenceType type, DiscreteParameter expected, RawMaterialStockPolicy policy):base(id,type,expected)
		{
			this.policy=policy;
		}


		public void AddDemand(Customer customer, DiscreteParameter demand)
		{
			base.AddDemand(customer,demand);
		}

		public void AddDemand(Customer customer, int time, double quantity)
		{
			base.AddDemand(customer,time,quantity);
		}

		public Demand[] GetDemands()
		{
			return base.GetDemands();
		}

		public Demand GetCustomerDemand(Customer c)
		{
			return base.GetCustomerDemand(c);
		}


		public TimeBasedVariable GetSupplyVariable()
		{
			return supplyVariable;
		}

		/// <summary>
		/// Net stock change in a solved period: stock arriving in (StartTime, EndTime], minus each
		/// consumer's solved quantity starting in the period times its rate, plus what arrives from
		/// supply.
		/// </summary>
		public double GetNetInventoryFlowForPeriod(Period p)
		{
			Cplex cplex = OptimizerFactory.Cplex;
			if (policy== RawMaterialStockPolicy.MaxStockLevel || policy== RawMaterialStockPolicy.None)
			{
				double quantity=TotalStockBetween(p.StartTime+1 , p.EndTime);
				VariableDependency[] vd=GetConsumingVariables();
				MaterialSupplier[] sups=GetSuppliers();
				for (int i=0; i < vd.Length; i++)
				{
					IVariable[] vars = vd[i].Variable.GetVariablesStartingBetween(p.StartTime, p.EndTime);
					for (int j=0; j < vars.Length; j++) quantity-= cplex.GetValue(vars[j].UnderlyingType) * vd[i].Rate;
				}

				if(SupplierPreference == SupplierPreferenceType.Quota)
				{
					for (int i=0; i < sups.Length; i++)
					{
						// Supplier orders are matched by start time shifted back by the lead time.
						// With lead time 3 and a period from 10 to 20, orders starting between 8
						// and 18 count.
						IVariable[] vars=sups[i].Variable.GetVariablesStartingBetween(p.StartTime - sups[i].LeadTime+1  , p.EndTime - sups[i].LeadTime+1);
						for (int j=0; j < vars.Length; j++) quantity += cplex.GetValue(vars[j].UnderlyingType);
					}
				}
				else
				{
					IVariable cv=null;
					try
					{
						// The first supply variable starting at the period is used. If the lookup
						// throws for any reason, including an empty result, the supplier orders
						// are summed instead, as in the quota branch.
						cv=this.GetSupplyVariable().GetVariablesStartingBetween(p,0)[0];
						quantity+=cplex.GetValue(cv.UnderlyingType);
					}
					catch
					{
						for (int i=0; i < sups.Length; i++)
						{
							IVariable[] vars=sups[i].Variable.GetVariablesStartingBetween(p.StartTime-sups[i].LeadTime+1  , p.EndTime-sups[i].LeadTime+1);
							for (int j=0; j < vars.Length; j++) quantity += cplex.GetValue(vars[j].UnderlyingType);
						}
					}
				}

				return quantity;
			}
			else throw new InvalidOperationException("Material " + this.ID + " is planned on order quantity policy");
		}

		/// <summary>
		/// Needs Construct to have run, because the supply variable is created there. Supplier
		/// variables are skipped under the order-quantity policy, matching Construct, which links
		/// no suppliers to supply for that policy.
		/// </summary>
		public override void CopyAssignedValuesToVariables()
		{
			base.CopyAssignedValuesToVariables ();
			if (policy != RawMaterialStockPolicy.OrderQuantity) foreach (MaterialSupplier ms in GetSuppliers()) ms.Variable.CopyAssignedValues();
			GetSupplyVariable().CopyAssignedValues();
			Demand[] ds=GetDemands();
			if (ds!=null) for (int i=0; i<ds.Length; i++) ds[i].Customer.GetMaterialShipmentVar(this).CopyAssignedValues();
		}

		public override void Construct()
		{
			// Only these three policies build anything; any other policy leaves the material
			// without variables.
			if (policy==RawMaterialStockPolicy.None || policy == RawMaterialStockPolicy.MaxStockLevel || policy == RawMaterialStockPolicy.OrderQuantity)
			{
				// Zero cost and zero scale are replaced by 1, since ScaleFactor is the divisor of
				// every scaled constant below.
				if (this.InventoryCost == 0) this.InventoryCost = 1;
				if (this.ScaleFactor == 0) this.ScaleFactor = 1;
				Cplex cplex =  OptimizerFactory.Cplex;
				MaterialSupplier[] sups=GetSuppliers();
				VariableDependency[] de=GetConsumingVariables();
				TimePeriods etps=null;
				int[] timePoints=null;
				TimePattern etp=null;
				// Supply periods are the union of each supplier's periods, displaced by that
				// supplier's lead time. A lead time of 0 is raised to 1 on the supplier itself and
				// recorded in leadError. A supplier whose GetCombinedTimePeriods throws
				// InvalidOperationException is left out. With no usable supplier, the plan is one
				// period from 0 to PlanEndPoint.
				if (policy != RawMaterialStockPolicy.OrderQuantity)
				{
					bool flag=false;
					bool leadError=false;
					if(sups.Length > 0)
					{
						try
						{
							etps=sups[0].Variable.GetCombinedTimePeriods();
							if (sups[0].LeadTime == 0)
							{
								leadError = true;
								sups[0].LeadTime = 1;
							}
							etps.Displacement+=sups[0].LeadTime;
							flag=true;
						}
						catch (InvalidOperationException) {}
		
						for (int i=1; i<sups.Length; i++)
							try
							{
								TimePeriods neps=sups[i].Variable.GetCombinedTimePeriods();
								if (sups[i].LeadTime == 0)
								{
									leadError = true;
									sups[i].LeadTime = 1;
								}
								neps.Displacement+=sups[i].LeadTime;
								etps=etps==null ? neps : etps.Combine(neps);
								flag=true;
							}
							catch (InvalidOperationException) {}
					}

					if (!flag)
					{
						int[] tps={0, Bridge.Converter.Optimizer.PlanEndPoint};
						etps=new TimePeriods(new TimePattern(tps),0);
					}

					ArrayList tpl=new ArrayList();
					// If supply already starts at 0 and a lead time was raised, -1 is added as the
					// first point, giving a period before time 0. If supply starts later, a period
					// from 0 to the first point is added so the horizon begins at 0. For example,
					// displaced points 5, 15, 25 become 0, 5, 15, 25.
					if (etps.FirstTimePoint == 0 && leadError != false) tpl.Add (-1);
					else
						if  (etps.FirstTimePoint > 0)
					{
						int[] ntp={0, etps.FirstTimePoint};
						TimePattern ntpr=new TimePattern(ntp);
						etps=etps.Combine(new TimePeriods(ntpr,0));
					}
					// Start times at or after PlanEndPoint are dropped, and PlanEndPoint closes
					// the last period, so supply never reaches past the plan.
					etps.Reset();
					while (etps.HasMoreElements)
					{
						Period p=etps.Next();
						if (p.StartTime < Bridge.Converter.Optimizer.PlanEndPoint) tpl.Add(p.StartTime);
						else break;
					}
					timePoints=new int[tpl.Count+1];
					tpl.CopyTo(timePoints,0);
					timePoints[timePoints.Length-1]= Bridge.Converter.Optimizer.PlanEndPoint;
					etp=new TimePattern(timePoints);
					etps=new TimePeriods(etp,0);
				}
				else
				{
					// Under the order-quantity policy, supply follows the consumers' periods plus
					// a period from -1 to 0.
					int[] tp={-1, 0};
					etps=new TimePeriods(new TimePattern(tp),0);
					if (de!=null)
						for (int i=0; i<de.Length; i++) etps=etps.Combine(de[i].Variable.GetCombinedTimePeriods());
				}
				TimePeriods[] rpt=new TimePeriods[1];
				rpt[0]=etps;

				//Define supply variable
				this.supplyVariable=new TimeBasedVariable(rpt,VariableType.Continuous);
				//finish supplyVariable

				timePoints=new int[2];
				// Inventory gets one more period than supply, from PlanEndPoint to PlanEndPoint+1,
				// so there is a closing stock after the last supply period.
				timePoints[0]= Bridge.Converter.Optimizer.PlanEndPoint;
				timePoints[1]= Bridge.Converter.Optimizer.PlanEndPoint+1;
				etp=new TimePattern(timePoints);
				etps=etps.Combine(new TimePeriods(etp,0));
				rpt[0]=etps;

				//Define inventory variable
				this.InventoryVariable=new TimeBasedVariable(rpt,VariableType.Continuous);
				//finish inventoryVariable

				ArrayList obj=new ArrayList();
				ArrayList obj2=new ArrayList();

				//Customer Definition
				Demand[] demands = this.GetDemands();
				if (demands!=null)
				{
					TimePeriods stp=supplyVariable.GetCombinedTimePeriods();
					for (int j=0; j<demands.Length; j++)
					{
						TimeBasedVariable shipment=demands[j].Customer.GetMaterialShipmentVar(this);
						shipment.Reset();
						while (shipment.HasMoreElements)
						{
							shipment.NextVariable();
							// Shipments are fixed to the demand posted in the period, and to zero
							// before the first supply period has ended.
							if (stp.First().EndTime <= shipment.CurrentTimePeriod().StartTime)
								cplex.AddEq(demands[j].DemandParameter.GetSumValueBetween(shipment.CurrentTimePeriod().StartTime,shipment.CurrentTimePeriod().EndTime-1), shipment.CurrentVariable().UnderlyingType);
							else
								cplex.AddEq(0.0, shipment.CurrentVariable().UnderlyingType);
						}
					}
				}

				sups=GetSuppliers();
				//Check supplierPreferenceTypes
				if(this.StockPolicy!=RawMaterialStockPolicy.OrderQuantity)
				{
					// Outside quota mode, each order from a supplier with a positive PackQty must
					// be a whole number of packs. A MaxOrder above zero caps the pack count:
					// MaxOrder 250 and PackQty 100 allow 0 to 2 packs. In quota mode the loop
					// still walks the variables but adds nothing.
					for (int i=0; i<sups.Length; i++)
					{
						if(sups[i].PackQty<=0) continue;
						sups[i].Variable.Reset();
						while (sups[i].Variable.HasMoreElements)
						{
							sups[i].Variable.NextVariable();
							IVariable packs=null;
							if(this.SupplierPreference!=SupplierPreferenceType.Quota)
							{
								if(sups[i].MaxOrder>0)
									packs=new IntVariable(0,(int)Math.Floor(sups[i].MaxOrder/sups[i].PackQty));
								else
									packs=new IntVariable();
								
								cplex.AddEq(cplex.Prod(sups[i].PackQty,packs.UnderlyingType),sups[i].Variable.CurrentVariable().UnderlyingType);
							}
						}
					}
				}
				else
				{
					supplyVariable.Reset();
					// The lot size is StockPolicyValue if above zero, else SafetyStock if above
					// zero, else 1. Each supply quantity must be a whole number of lots.
					double lsStock=(this.StockPolicyValue>0)?this.StockPolicyValue:this.SafetyStock;
					lsStock=(lsStock>0)?lsStock:1;
					while (supplyVariable.HasMoreElements)
					{
						supplyVariable.NextVariable();
						IntVariable	lots=new IntVariable();
						cplex.AddEq(cplex.Prod(lsStock,lots.UnderlyingType),supplyVariable.CurrentVariable().UnderlyingType);
					}
				}



				//Supplier Definition
				if(this.StockPolicy!=RawMaterialStockPolicy.OrderQuantity)
					if(this.SupplierPreference==SupplierPreferenceType.Quota)
					{
						// In quota mode, each supplier order equals PreferenceValue times the
						// supply in the periods ending within the order's period shifted forward
						// by lead time minus 1. Each supplier thus takes a fixed share of supply.
						for (int i=0; i < sups.Length; i++)
						{
							supplyVariable.Reset();
							sups[i].Variable.Reset();
							while (sups[i].Variable.HasMoreElements)
							{
								IVariable xt=sups[i].Variable.NextVariable();
								Period p=sups[i].Variable.CurrentTimePeriod();
								IVariable[] xt_l=null;
								xt_l=supplyVariable.GetVariablesEndingBetween(p.StartTime + sups[i].LeadTime -1 , p.EndTime + sups[i].LeadTime - 1);
								INumVar[] ea=new INumVar[xt_l.Length+1];
								double[] f=new double[xt_l.Length+1];
								ea[0]=xt.UnderlyingType;
								f[0]=1;
								for (int j=0; j < xt_l.Length; j++)
								{
									ea[j+1]=xt_l[j].UnderlyingType;
									f[j+1]=-sups[i].PreferenceValue;
								}
								cplex.AddEq(0, cplex.ScalProd(ea,f));		
							}
						}
					}
					else
					{
						// Otherwise, supply in a period equals the supplier orders arriving in it
						// plus idSupplyFlag. idSupplyFlag is a non-negative slack covering supply
						// that no supplier delivers, and it costs 15 per unit in the objective.
						supplyVariable.Reset();
						while (supplyVariable.HasMoreElements)
						{
						
							ArrayList ea=new ArrayList();
							ArrayList f=new ArrayList();
						
							ea.Add(supplyVariable.NextVariable().UnderlyingType);
							f.Add(1.0);
							IVariable idSupplyFlag=new ContinuousVariable(0,CplexI.Infinity);
							ea.Add(idSupplyFlag.UnderlyingType);
							f.Add(-1.0);
							obj.Add(idSupplyFlag);
							obj2.Add(15.0);
							for (int l = 0; l < sups.Length; l++)
							{
								Period ct=supplyVariable.CurrentTimePeriod();
								IVariable[] idVars= sups[l].Variable.GetVariablesStartingBetween(ct.StartTime-sups[l].LeadTime+1, ct.EndTime-sups[l].LeadTime+1);
								for (int j = 0; j < idVars.Length; j++)
								{
									ea.Add(idVars[j].UnderlyingType);
									f.Add(-1.0);
								}
							}
							INumVar[] eas =new INumVar[ea.Count];
							ea.CopyTo(eas);
							double[] fs=new double[f.Count];
							f.CopyTo(fs);
							cplex.AddEq(0,cplex.ScalProd(eas,fs));
						}
					}
				//finish supplier

				supplyVariable.FirstVariable();
				ArrayList patArr=new ArrayList();
				InventoryVariable.Reset();
				while (InventoryVariable.HasMoreElements)
				{
					InventoryVariable.NextVariable();
					if (InventoryVariable.CurrentTimePeriod().StartTime >= 0)
						if (InventoryVariable.CurrentTimePeriod().StartTime < supplyVariable.CurrentTimePeriod().EndTime) patArr.Add(InventoryVariable.CurrentTimePeriod().StartTime);
						else
						{
							patArr.Add(InventoryVariable.CurrentTimePeriod().StartTime);
							break;
						}
				}

				if(patArr.Count>=2)
				{
					timePoints=new int[patArr.Count];
					patArr.CopyTo(timePoints);
					etp=new TimePattern(timePoints);
					etps=new TimePeriods(etp,0);
					rpt[0]=etps;
					AllowanceVariable = new TimeBasedVariable(rpt,VariableType.Continuous);

					AllowanceVariable.Reset();
					while (AllowanceVariable.HasMoreElements)
					{
						AllowanceVariable.NextVariable();
						obj.Add(AllowanceVariable.CurrentVariable());
						// Each allowance unit carries a large penalty: with MaximumInventoryCost 5
						// it is (200 × 40 + 10000) × 2.5 = 45000.
						obj2.Add((200.0 * (Material.MaximumInventoryCost + 35) + 10000.0) * 2.5);
					}
				}

				//Definition of yt constraint for each time period 
				for (int o = 0; o < de.Length; o++) de[o].Variable.Reset();
				// The consumer and supply cursors are reset so the balance loop below can advance
				// them together with the inventory cursor.
				supplyVariable.Reset();
				// Opening inventory equals the stock at time 0 divided by ScaleFactor, plus the
				// allowance starting in the first inventory period if there is one.
				IVariable ot = InventoryVariable.FirstVariable();
				IVariable[] ot_l=null;
				if(this.AllowanceVariable!=null)
					ot_l=this.AllowanceVariable.GetVariablesStartingBetween(InventoryVariable.CurrentTimePeriod(),0);
				if(ot_l==null || ot_l.Length==0)
					cplex.AddEq((this.TotalStockBetween(0 , 0) / this.ScaleFactor), ot.UnderlyingType);
				else
					cplex.AddEq(cplex.Sum((this.TotalStockBetween(0 , 0) / this.ScaleFactor),ot_l[0].UnderlyingType), ot.UnderlyingType);

				// Each pass links the opening stock uo of period pt to the closing stock ot. The
				// balance is ot = uo + stock arriving in (start, end] / ScaleFactor + allowance
				// starting in ot's period + supply / ScaleFactor − consumption × rate /
				// ScaleFactor. Supply advances once per pass and has one variable fewer than
				// inventory, so the check for more supply guards the last pass.
				while (InventoryVariable.HasMoreElements)
				{
					ArrayList consumingList = new ArrayList();
					ArrayList rates=new ArrayList();
					IVariable uo=ot;
					Period pt=InventoryVariable.CurrentTimePeriod();
					ot=InventoryVariable.NextVariable();
					for (int a = 0; a < de.Length; a++)
					{
						IVariable[] consuming= de[a].Variable.GetVariablesStartingBetween(pt.StartTime, pt.EndTime);
						for (int b = 0; b < consuming.Length; b++)
						{
							consumingList.Add(consuming[b].UnderlyingType);
							rates.Add((double)de[a].Rate / this.ScaleFactor);
						}
					}
					INumVar[] consumingVars = new INumVar[consumingList.Count];
					consumingList.CopyTo(consumingVars);
					double[] rateArray = new double[rates.Count];
					rates.CopyTo(rateArray);
					ot_l= null;
					if(this.AllowanceVariable!=null)
						ot_l = this.AllowanceVariable.GetVariablesStartingBetween(InventoryVariable.CurrentTimePeriod(), 0);
					// The period before time 0 has no stock arrivals or allowance; it carries only
					// supply and consumption.
					if (pt.StartTime >= 0)
						if(ot_l==null || ot_l.Length==0)
						{
							if(supplyVariable.HasMoreElements)
								cplex.AddEq(this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) / this.ScaleFactor,
									cplex.Sum(ot.UnderlyingType, cplex.Prod(-1, uo.UnderlyingType),cplex.Prod(-1/ScaleFactor,supplyVariable.NextVariable().UnderlyingType), cplex.ScalProd(consumingVars,rateArray)));						
							else								
								cplex.AddEq(this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) / this.ScaleFactor,
									cplex.Sum(ot.UnderlyingType, cplex.Prod(-1, uo.UnderlyingType),  cplex.ScalProd(consumingVars,rateArray)));						
						}
						else
						{
							if(supplyVariable.HasMoreElements)
								cplex.AddEq(cplex.Sum(this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) / this.ScaleFactor,ot_l[0].UnderlyingType),
									cplex.Sum(ot.UnderlyingType, cplex.Prod(-1, uo.UnderlyingType),cplex.Prod(-1/ScaleFactor,supplyVariable.NextVariable().UnderlyingType), cplex.ScalProd(consumingVars,rateArray)));
							else
								cplex.AddEq(cplex.Sum(this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) / this.ScaleFactor,ot_l[0].UnderlyingType),
									cplex.Sum(ot.UnderlyingType, cplex.Prod(-1, uo.UnderlyingType),  cplex.ScalProd(consumingVars,rateArray)));
						}
					else
					{
						cplex.AddEq(0, cplex.Sum(ot.UnderlyingType, cplex.Prod(-1, uo.UnderlyingType),
							cplex.Prod(-1/ScaleFactor,supplyVariable.NextVariable().UnderlyingType), cplex.ScalProd(consumingVars,rateArray)));
					}

					// With both safety stock and a maximum level, closing stock plus shortfall ia1
					// minus excess ib must lie between the two in scaled units. Each slack costs
					// (35 + MaximumInventoryCost) × period length / 3600, e.g. 40 × 7200 / 3600 =
					// 80 with cost 5.
					if (this.SafetyStock > 0 && policy == RawMaterialStockPolicy.MaxStockLevel && policyValue > 0 )
					{
						IVariable ia1=new ContinuousVariable(0.0,SafetyStock);
						obj.Add(ia1);
						obj2.Add((35.0 + Material.MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);

						IVariable ib=new ContinuousVariable();
						obj.Add(ib);
						obj2.Add((35.0 + Material.MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);
						cplex.AddRange(SafetyStock / this.ScaleFactor,cplex.Sum(ia1.UnderlyingType, ot.UnderlyingType, cplex.Prod(-1, ib.UnderlyingType)), this.policyValue / this.ScaleFactor);
					}
					else if (this.SafetyStock > 0)
					{
						// With only safety stock, a shortfall ib of up to SafetyStock may make up
						// the minimum, at the same per-unit cost.
						IVariable ib=new ContinuousVariable(0.0,SafetyStock);
						obj.Add(ib);
						obj2.Add((35.0 + Material.MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);

						cplex.AddLe(SafetyStock / this.ScaleFactor,cplex.Sum(ib.UnderlyingType, ot.UnderlyingType));
					}
					else if (policy == RawMaterialStockPolicy.MaxStockLevel && policyValue > 0)
					{
						// With only a maximum level, an excess ib over it is allowed at the same
						// per-unit cost.
						IVariable ib=new ContinuousVariable();
						obj.Add(ib);
						obj2.Add((35.0 + Material.MaximumInventoryCost) * InventoryVariable.CurrentTimePeriod().Length / 3600);

						cplex.AddLe(cplex.Sum(ot.UnderlyingType, cplex.Prod(-1,ib.UnderlyingType)),this.policyValue / this.ScaleFactor);
					}

					// Negative stock is not permitted
					if (rateArray.Length > 0 )
					{
						// Consumption in pt, plus any stock withdrawn by negative arrivals, must
						// not exceed the opening stock uo less pt's allowance, so stock cannot go
						// negative within the period.
						ot_l=null;
						if(this.AllowanceVariable!=null)
							ot_l = AllowanceVariable.GetVariablesStartingBetween(pt, 0);

						if(this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) >= 0)
							if(ot_l==null || ot_l.Length==0)											
								cplex.AddLe(cplex.ScalProd(consumingVars,rateArray), uo.UnderlyingType);
							else
								cplex.AddLe(cplex.Sum(cplex.ScalProd(consumingVars,rateArray),ot_l[0].UnderlyingType), uo.UnderlyingType);
						else
							if(ot_l==null || ot_l.Length==0)															
								cplex.AddLe(cplex.Sum(cplex.ScalProd(consumingVars,rateArray), -this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) / this.ScaleFactor), uo.UnderlyingType);
							else
								cplex.AddLe(cplex.Sum(cplex.ScalProd(consumingVars,rateArray), -this.TotalStockBetween(pt.StartTime + 1 , pt.EndTime) / this.ScaleFactor),
									cplex.Sum(uo.UnderlyingType,cplex.Prod(-1,ot_l[0].UnderlyingType)));
						
					}
				}
				//finish yt constraint defintion

				//finish yt constraints
				if (obj.Count > 0)
				{
					// The two lists grow in pairs, so variable i takes coefficient i.
					IVariable[] objVars=new IVariable[obj.Count];
					obj.CopyTo(objVars);
					double[] objCoef=new double[obj2.Count];
					obj2.CopyTo(objCoef);
					
					Objective objFunction = Bridge.Converter.Optimizer.ObjectiveFunction;
					objFunction.AddArrayTerms(objVars, objCoef);
				}
				// The flag is false under the order-quantity policy, where no supplier orders were
				// linked to supply above.
				GenerateSupplierConstraints(this.StockPolicy != RawMaterialStockPolicy.OrderQuantity);
			}
		}
	}
}
