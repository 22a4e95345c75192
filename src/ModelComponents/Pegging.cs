using System;
using System.Collections;
using System.Linq;

namespace MideVio.Neo.Optimization.ModelComponents {
	/// <summary>
	/// Distributes the planned quantities of each material across the customer orders they serve.
	/// Orders are collected through AddOrder. DoPegging then splits variables per order, keyed
	/// "CustomerId#OrderId", and solves one model over all materials. It then solves further models
	/// that link replenishers to consumers of "~Dummy-" materials through transfer variables.
	/// </summary>
	public class Pegging {
		private Hashtable materials;
		private Hashtable variableDecomposition;
		private Hashtable transferVariables;
		private Hashtable transferVariablePeriods;
		private Hashtable orderInfo;
		private bool canRun = false;
		private Bridge.Converter.GraphComponents.ProductionGraph graph;

		private Bridge.Converter.Optimizer optimizer;
		private Hashtable productionOrderDecomposition;
		private Hashtable purchaseOrderDecomposition;
		private DateTime planStartDate;

		public Pegging(Hashtable materials, Bridge.Converter.GraphComponents.ProductionGraph graph, Bridge.Converter.Optimizer optimizer) {
			this.materials = materials;
			this.graph = graph;
			variableDecomposition = new Hashtable();
			transferVariables = new Hashtable();
			transferVariablePeriods = new Hashtable();
			orderInfo = new Hashtable();
			purchaseOrderDecomposition = new Hashtable();
			productionOrderDecomposition = new Hashtable();
			this.optimizer = optimizer;
			this.planStartDate = optimizer.GetModel().PlanStartDate;
		}

		public bool CanRun { get { return canRun; } }

		/// <summary>
		/// Entries are grouped under "customerId#orderId", so a demand, its purchases and its fixed
		/// orders share one list.
		/// </summary>
		private void AddOrder(string orderId, string customerId, Material material, double quantity, Neo.Optimization.Common.OrderInformationSource type, string id, DateTime orderDate) {
			OrderInfo oi = new OrderInfo(type);

			oi.OrderId = orderId;
			oi.CustomerId = customerId;
			oi.Material = material;
			oi.Quantity = quantity;
			oi.Id = id;
			oi.OrderDate = orderDate;
			ArrayList l = (ArrayList)orderInfo[customerId + "#" + orderId];
			if (l == null) {
				l = new ArrayList();
				l.Add(oi);
				orderInfo.Add(customerId + "#" + orderId, l);
			} else {
				l.Add(oi);
			}
		}

		/// <summary>
		/// Only demands and safety stock set CanRun; purchases and fixed orders alone leave it
		/// false.
		/// </summary>
		public void AddOrder(MideVio.Neo.ModelData.Demand d) {
			this.canRun = true;
			AddOrder(d.OrderId, d.CustomerId, (Material)materials[d.MaterialId], d.Quantity, Neo.Optimization.Common.OrderInformationSource.Demand, null, d.ShipDate);
		}

		/// <summary>
		/// An unknown material is rejected here, whereas a fixed order for one is skipped silently.
		/// </summary>
		public void AddOrder(MideVio.Neo.ModelData.ExpectedPurchase ep, string materialId) {
			Material m = (Material)materials[materialId];

			if (m == null) {
				throw new ArgumentException("Material " + materialId + " does not exist among modelable materials");
			}
			AddOrder(ep.CustomerOrderId, ep.CustomerId, m, ep.ExpectedQuantity, Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase, ep.PurchaseOrderId, ep.ExpectedDate);
		}

		public void AddOrder(ModelData.PlannedProductionOrder order, string materialId) {
			Material m = (Material)materials[materialId];

			// Fixed orders for materials that are not modelable are ignored. OperationEndTime is
			// in seconds from plan start.
			if (m == null) {
				return;
			}
			AddOrder(order.CustomerOrderId, order.CustomerId, m, order.Quantity, Neo.Optimization.Common.OrderInformationSource.FixedOrder, order.WorkOrderId, this.planStartDate.AddSeconds(order.OperationEndTime));
		}

		public void AddOrder(ModelData.Material material, double quantity) {
			this.canRun = true;
			Material m = optimizer.GetModelableMaterial(material.MaterialId);

			if (m != null) {
				// Safety stock is booked on customer "0" under the make-to-stock order id, dated
				// at the end of the detailed schedule.
				AddOrder(optimizer.GetModel().OrderIdForMakeToStock, "0", m, quantity, Neo.Optimization.Common.OrderInformationSource.SafetyStock,
						null, this.planStartDate.AddSeconds(optimizer.GetModel().DetailedScheduleDuration));
			}
		}

		/// <summary>
		/// Returns null when var was never split. The array order follows the hashtable and is not
		/// defined.
		/// </summary>
		public IOrderDecomposition[] GetOrderDecomposition(Variables.TimeBasedVariable var) {
			Hashtable ht = (Hashtable)variableDecomposition[var];

			if (ht == null) {
				return null;
			}
			IOrderDecomposition[] oda = new IOrderDecomposition[ht.Count];
			ht.Values.CopyTo(oda, 0);
			return oda;
		}

		public IOrderDecomposition[] GetPurchaseOrderDecomposition(string purchaseId) {
			ArrayList list = (ArrayList)purchaseOrderDecomposition[purchaseId];
			if (list == null) {
				return null;
			}
			IOrderDecomposition[] oda = new IOrderDecomposition[list.Count];
			list.CopyTo(oda);
			return oda;
		}

		public IOrderDecomposition[] GetProductionOrderDecomposition(string workorderId) {
			ArrayList list = (ArrayList)productionOrderDecomposition[workorderId];
			if (list == null) {
				return null;
			}
			IOrderDecomposition[] oda = new IOrderDecomposition[list.Count];
			list.CopyTo(oda);
			return oda;
		}

		/// <summary>
		/// consumer must be a key of transferVariables, or a NullReferenceException is thrown. An
		/// unknown replenisher gives null.
		/// </summary>
		public Variables.IVariable GetTransferVariable(Variables.IVariable consumer, Variables.IVariable replenisher) {
			return (Variables.IVariable)((Hashtable)transferVariables[consumer])[replenisher];
		}

		public Variables.IVariable[] GetConsumingRouteVariables() {
			Variables.IVariable[] arr = new Variables.IVariable[transferVariables.Keys.Count];
			int counter = 0;

			foreach (Variables.IVariable v in transferVariables.Keys) {
				arr[counter] = v;
				counter++;
			}
			return arr;
		}

		/// <summary>
		/// consumer must be a key of transferVariables, as for GetTransferVariable.
		/// </summary>
		public Variables.IVariable[] GetReplenishingRouteVariables(Variables.IVariable consumer) {
			Hashtable h = (Hashtable)transferVariables[consumer];
			Variables.IVariable[] arr = new Variables.IVariable[h.Keys.Count];
			int counter = 0;

			foreach (Variables.IVariable v in h.Keys) {
				arr[counter] = v;
				counter++;
			}
			return arr;
		}

		/// <summary>
		/// var must have a recorded period; only variables passed through CreateTransferVariables
		/// have one.
		/// </summary>
		public int GetRouteVariablePeriodStart(Variables.IVariable var) {
			return ((Variables.Period)this.transferVariablePeriods[var]).StartTime;
		}

		/// <summary>
		/// Builds and solves all pegging models and must follow every AddOrder call. A second call
		/// throws, because Hashtable.Add meets keys that are already present.
		/// </summary>
		public void DoPegging() {
			CreateOrderDecompositions();
			ILOG.CPLEX.Cplex cplex = Bridge.OptimizerFactory.Cplex;
			Objective o = Bridge.Converter.Optimizer.ObjectiveFunction;
			string companyCode = optimizer.GetModel().CompanyCode;
			string makeToStock = optimizer.GetModel().OrderIdForMakeToStock;
			Hashtable ht = new Hashtable();
			Hashtable htCustomer = new Hashtable();
			Hashtable htRoute = new Hashtable();
			Hashtable htMemOrder = new Hashtable();
			Hashtable tmpHt = new Hashtable();
			DateTime demandStart = optimizer.GetModel().PlanStartDate;
			DateTime demandEnd = optimizer.GetModel().PlanStartDate.AddSeconds(optimizer.GetModel().DetailedScheduleDuration);

			foreach (ArrayList list in orderInfo.Values) {
				for (int i = 0; i < list.Count; i++) {
					OrderInfo oi = (OrderInfo)list[i];

					// Safety-stock entries are left out of tmpHt. Only orders dated after plan
					// start and no later than the detailed schedule end are kept, grouped by
					// material.
					if (oi.Source == Neo.Optimization.Common.OrderInformationSource.SafetyStock) {
						continue;
					}
					if (oi.OrderDate.CompareTo(demandStart) > 0 && oi.OrderDate.CompareTo(demandEnd) <= 0) {
						ArrayList amaterial = null;

						if (tmpHt.ContainsKey(oi.Material)) {
							amaterial = (ArrayList)tmpHt[oi.Material];
						} else {
							amaterial = new ArrayList();
							tmpHt.Add(oi.Material, amaterial);
						}
						amaterial.Add(oi);
					}
				}
			}

			// A fixed order's shares are made in the pass over its product and read in the passes
			// over its inputs, so products go first: demanded goods, then other made goods, then
			// raw materials.
			foreach (Material m in materials.Values.Cast<Material>().OrderBy(x => x is DemandableMaterial ? 0 : x is RawMaterial ? 2 : 1)) {
				VariableDependency[] orders = m.GetReplenishingVariables();
				VariableDependency[] demands = m.GetConsumingVariables();

				ILOG.Concert.INumVar[] prime1;
				IOrderDecomposition[] odita = null;
				Hashtable nmr = new Hashtable();

				// Collects each distinct customer/order pair that has a split on any replenishing
				// or consuming variable of m. nmr maps CustomerId to its order ids.
				if (orders != null) {
					for (int j = 0; j < orders.Length; j++) {
						odita = GetOrderDecomposition(orders[j].Variable);
						if (odita == null) {
							continue;
						}
						for (int k = 0; k < odita.Length; k++) {
							ArrayList l = null;

							if (nmr.ContainsKey(odita[k].CustomerId)) {
								l = (ArrayList)nmr[odita[k].CustomerId];
							} else {
								l = new ArrayList();
								nmr.Add(odita[k].CustomerId, l);
							}
							if (l.Contains(odita[k].OrderId)) {
								continue;
							}
							l.Add(odita[k].OrderId);
						}
					}
				}
				if (demands != null) {
					for (int q = 0; q < demands.Length; q++) {
						odita = GetOrderDecomposition(demands[q].Variable);
						if (odita == null) {
							continue;
						}
						for (int k = 0; k < odita.Length; k++) {
							ArrayList l = null;

							if (nmr.ContainsKey(odita[k].CustomerId)) {
								l = (ArrayList)nmr[odita[k].CustomerId];
							} else {
								l = new ArrayList();
								nmr.Add(odita[k].CustomerId, l);
							}
							if (l.Contains(odita[k].OrderId)) {
								continue;
							}
							l.Add(odita[k].OrderId);
						}
					}
				}
				// This check runs only after both loops, which accept null arrays.
				if ((demands == null || demands.Length == 0) && (orders == null || orders.Length == 0)) {
					throw new InvalidOperationException("Cannot peg material " + m.ID + " because there are no consuming or replenishing variables");
				}
				odita = null;
				ArrayList amNr = new ArrayList();
				foreach (string k in nmr.Keys) {
					ArrayList l = (ArrayList)nmr[k];

					for (int j = 0; j < l.Count; j++) {
						string orderId = (string)l[j];

						// The window int.MinValue..int.MaxValue takes every period, so each order
						// gets an inventory share in all of them.
						amNr.Add(new OrderDecomposition(k, orderId, m.GetInventoryVariable().CreateNewVariableBetween(int.MinValue, int.MaxValue)));
					}
				}
				// A material that no order touches gets no inventory split and adds nothing to the
				// model.
				if (amNr.Count == 0) {
					continue;
				}
				OrderDecomposition[] odal = new OrderDecomposition[amNr.Count];
				amNr.CopyTo(odal);
				Hashtable amM = new Hashtable();

				// Hashtable.Add throws if this inventory variable was already split.
				variableDecomposition.Add(m.GetInventoryVariable(), amM);
				for (int j = 0; j < odal.Length; j++) {
					amM.Add(odal[j].CustomerId + "#" + odal[j].OrderId, odal[j]);
				}
				if (m is RawMaterial) {
					RawMaterial rm = (RawMaterial)m;
					Variables.TimeBasedVariable supply = rm.GetSupplyVariable();

					nmr = new Hashtable();
					odita = null;
					for (int j = 0; j < orders.Length; j++) {
						odita = GetOrderDecomposition(orders[j].Variable);
						if (odita == null) {
							continue;
						}
						for (int k = 0; k < odita.Length; k++) {
							ArrayList l = null;

							if (nmr.ContainsKey(odita[k].CustomerId)) {
								l = (ArrayList)nmr[odita[k].CustomerId];
							} else {
								l = new ArrayList();
								nmr.Add(odita[k].CustomerId, l);
							}
							if (l.Contains(odita[k].OrderId)) {
								continue;
							}
							l.Add(odita[k].OrderId);
						}
					}
					Hashtable SupM = new Hashtable();

					foreach (string k in nmr.Keys) {
						ArrayList l = (ArrayList)nmr[k];

						for (int j = 0; j < l.Count; j++) {
							string orderId = (string)l[j];

							SupM.Add(k + "#" + orderId, new OrderDecomposition(k, orderId, supply.CreateNewVariableBetween(-1, int.MaxValue)));
						}
					}
					variableDecomposition.Add(supply, SupM);
					IOrderDecomposition[] Suppliers = GetOrderDecomposition(supply);

					supply.Reset();
					while (supply.HasMoreElements) {
						supply.NextVariable();
						ILOG.Concert.INumVar[] prime3 = new ILOG.Concert.INumVar[Suppliers.Length];

						for (int j = 0; j < prime3.Length; j++) {
							prime3[j] = (ILOG.Concert.INumVar)Suppliers[j].Bi.GetVariablesStartingBetween(supply.CurrentTimePeriod(), 0)[0].UnderlyingType;
						}
						// The supply total is the value the variable already holds; here it is
						// only split across orders. The orders' Bi variables starting in each
						// supply period must add up to it. Every order needs a Bi variable
						// starting in every supply period, or the [0] index throws.
						cplex.AddEq((double)supply.CurrentVariable().GetValue(), cplex.Sum(prime3));
					}

					if (rm.SupplierPreference != Neo.Optimization.Common.SupplierPreferenceType.Quota && rm.StockPolicy != Neo.Optimization.Common.RawMaterialStockPolicy.OrderQuantity) {
						for (int j = 0; j < orders.Length; j++) {
							supply = orders[j].Variable;
							odita = GetOrderDecomposition(supply);
							if (odita == null) {
								continue;
							}
							supply.Reset();
							while (supply.HasMoreElements) {
								supply.NextVariable();
								ArrayList bst = new ArrayList();
								Variables.IVariable[] bstv;

								for (int k = 0; k < odita.Length; k++) {
									if (odita[k] == null) {
										continue;
									}
									bstv = odita[k].Bi.GetVariablesStartingBetween(supply.CurrentTimePeriod(), 0);
									if (bstv != null && bstv.Length > 0) {
										bst.Add(bstv[0].UnderlyingType);
									}
								}
								ILOG.Concert.INumVar[] bst2 = new ILOG.Concert.INumVar[bst.Count];
								bst.CopyTo(bst2);
								cplex.AddEq((double)supply.CurrentVariable().GetValue(), cplex.Sum(bst2));
							}
						}
						supply = rm.GetSupplyVariable();
						odita = GetOrderDecomposition(supply);
						MaterialSupplier[] ps = rm.GetSuppliers();

						for (int j = 0; j < odita.Length; j++) {
							supply = odita[j].Bi;
							supply.Reset();
							while (supply.HasMoreElements) {
								supply.NextVariable();
								ArrayList sum1 = new ArrayList();

								for (int k = 0; k < ps.Length; k++) {
									// Each order's supply share in a period must be at least what
									// that order takes from all suppliers, shifted back by each
									// supplier's LeadTime. Example: a period of 3600–7200 with
									// LeadTime 1800 sums the order's supplier variables starting
									// between 1801 and 5401. The lookup expects every supplier
									// variable to be split for the same customer order.
									Variables.TimeBasedVariable bast = ((IOrderDecomposition)((Hashtable)variableDecomposition[ps[k].Variable])[odita[j].CustomerId + "#" + odita[j].OrderId]).Bi;
									Variables.IVariable[] bsta = bast.GetVariablesStartingBetween(supply.CurrentTimePeriod().StartTime -
																 ps[k].LeadTime + 1, supply.CurrentTimePeriod().EndTime - ps[k].LeadTime + 1);
									if (bsta != null) {
										for (int l = 0; l < bsta.Length; l++) {
											sum1.Add(bsta[l].UnderlyingType);
										}
									}
								}
								ILOG.Concert.INumVar[] sum2 = new ILOG.Concert.INumVar[sum1.Count];
								sum1.CopyTo(sum2);
								cplex.AddGe(supply.CurrentVariable().UnderlyingType, cplex.Sum(sum2));
							}
						}
					} else {
						// With quota preference or the order-quantity stock policy, the per-order
						// replenishing splits are deleted from the solver and dropped, leaving
						// only the supply split. SaveOrderDecompositionVariables skips them under
						// the same test, so the two conditions must stay in step.
						for (int j = 0; j < orders.Length; j++) {
							supply = orders[j].Variable;
							odita = GetOrderDecomposition(supply);
							if (odita != null) {
								for (int q = 0; q < odita.Length; q++) {
									odita[q].Bi.Reset();
									while (odita[q].Bi.HasMoreElements) {
										cplex.Delete((ILOG.Concert.ICopyable)odita[q].Bi.NextVariable().UnderlyingType);
									}
								}
								variableDecomposition.Remove(supply);
							}
						}
					}
				} else {
					// For other materials, each replenishing value per period is split exactly
					// across the orders' Bi variables starting in that period. Orders with no
					// variable there are left out of the sum.
					for (int j = 0; j < orders.Length; j++) {
						Variables.TimeBasedVariable supply = orders[j].Variable;
						IOrderDecomposition[] Suppliers = GetOrderDecomposition(supply);

						if (Suppliers == null) {
							continue;
						}
						supply.Reset();
						while (supply.HasMoreElements) {
							supply.NextVariable();
							ArrayList sum1 = new ArrayList();

							for (int k = 0; k < Suppliers.Length; k++) {
								if (Suppliers[k] == null) {
									continue;
								}
								Variables.IVariable[] sabst = Suppliers[k].Bi.GetVariablesStartingBetween(supply.CurrentTimePeriod(), 0);
								if (sabst != null && sabst.Length > 0) {
									sum1.Add(sabst[0].UnderlyingType);
								}
							}
							ILOG.Concert.INumVar[] sum2 = new ILOG.Concert.INumVar[sum1.Count];
							sum1.CopyTo(sum2);
							cplex.AddEq((double)supply.CurrentVariable().GetValue(), cplex.Sum(sum2));
						}
					}
				}
				Variables.TimeBasedVariable allowance = m.GetAllowanceVariable();
				IOrderDecomposition[] allowances = null;

				if (allowance != null) {
					Hashtable am = new Hashtable();

					for (int k = 0; k < odal.Length; k++) {
						am.Add(odal[k].CustomerId + "#" + odal[k].OrderId, new OrderDecomposition(odal[k].CustomerId, odal[k].OrderId,
													allowance.CreateNewVariableBetween(-1, int.MaxValue)));
					}
					variableDecomposition.Add(allowance, am);
					allowances = GetOrderDecomposition(allowance);
					allowance.Reset();
					while (allowance.HasMoreElements) {
						allowance.NextVariable();
						for (int k = 0; k < allowances.Length; k++) {
							// Allowance shares weigh far above inventory cost. With
							// MaximumInventoryCost 10 the weight is (200 × 45 + 5000) × 1.5 =
							// 21000 per unit.
							o.AddTerm(allowances[k].Bi.GetVariablesStartingBetween(allowance.CurrentTimePeriod(), 0)[0], (200d * (Material.MaximumInventoryCost + 35d) + 5000d) * 1.5);
						}
					}
				}
				ArrayList bw = (ArrayList)tmpHt[m];

				if (bw != null) {
					// Gives every fixed or purchase order of m one share per customer order of m,
					// before those shares are constrained below.
					DecomposeOrders(bw, odal);
					for (int k = 0; k < bw.Count; k++) {
						OrderInfo oi = (OrderInfo)bw[k];

						if (oi.Source != Neo.Optimization.Common.OrderInformationSource.FixedOrder && oi.Source != Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
							continue;
						}
						odita = null;
						if (oi.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
							odita = GetProductionOrderDecomposition(oi.Id);
						} else {
							odita = GetPurchaseOrderDecomposition(oi.Id);
						}
						ArrayList prv = new ArrayList();

						for (int j = 0; j < odita.Length; j++) {
							prv.Add(odita[j].Bi.FirstVariable().UnderlyingType);
						}
						prime1 = new ILOG.Concert.INumVar[prv.Count];
						double[] nmd = null;
						prv.CopyTo(prime1);
						// The order's quantity is split exactly across the customer orders of this
						// material.
						cplex.AddEq(oi.Quantity, cplex.Sum(prime1));
						prv.Clear();
						// Shares given to any other order are charged InventoryCost each. For a
						// make-to-stock order only shares of other customers are charged, and none
						// at all when the customer is the company itself.
						if (string.Equals(oi.OrderId, makeToStock)) {
							if (!oi.CustomerId.Equals(companyCode)) {
								for (int j = 0; j < odita.Length; j++) {
									if (odita[j].CustomerId.Equals(oi.CustomerId)) {
										continue;
									}
									prv.Add(odita[j].Bi.FirstVariable());
								}
							}
						} else {
							for (int j = 0; j < odita.Length; j++) {
								if (odita[j].CustomerId.Equals(oi.CustomerId) && odita[j].OrderId.Equals(oi.OrderId)) {
									continue;
								}
								prv.Add(odita[j].Bi.FirstVariable());
							}
						}
						if (prv.Count > 0) {
							nmd = new double[prv.Count];

							Variables.IVariable[] bapsc = new Variables.IVariable[prv.Count];
							prv.CopyTo(bapsc);
							for (int j = 0; j < nmd.Length; j++) {
								nmd[j] = m.InventoryCost;
							}
							o.AddArrayTerms(bapsc, nmd);
						}
					}
				}
				if (m is DemandableMaterial || m is RawMaterial) {
					Demand[] demandArr = m is DemandableMaterial ?
						((DemandableMaterial)m).GetDemands() : ((RawMaterial)m).GetDemands();

					if (demandArr != null) {
						for (int j = 0; j < demandArr.Length; j++) {
							Variables.TimeBasedVariable npsc = demandArr[j].Customer.GetMaterialShipmentVar(m);

							odita = GetOrderDecomposition(npsc);
							npsc.Reset();
							while (npsc.HasMoreElements) {
								npsc.NextVariable();
								DateTime st = planStartDate.AddSeconds(npsc.CurrentTimePeriod().StartTime);
								DateTime et = planStartDate.AddSeconds(npsc.CurrentTimePeriod().EndTime);
								ArrayList nmbsav = new ArrayList();
								for (int k = 0; k < bw.Count; k++) {
									OrderInfo oi = (OrderInfo)bw[k];

									// A demand belongs to a shipment period when st ≤ OrderDate <
									// et and its customer is the shipping customer. Its share is
									// capped at its quantity, and the shares of all such demands
									// must add up to the shipment value.
									if (oi.Source != Neo.Optimization.Common.OrderInformationSource.Demand ||
										 st.CompareTo(oi.OrderDate) > 0 || et.CompareTo(oi.OrderDate) <= 0 ||
										 !oi.CustomerId.Equals(demandArr[j].Customer.ID)) {
										continue;
									}
									for (int l = 0; l < odita.Length; l++) {
										if (!odita[l].OrderId.Equals(oi.OrderId) || !odita[l].CustomerId.Equals(oi.CustomerId)) {
											continue;
										}
										Variables.IVariable nsav = odita[l].Bi.GetVariablesStartingBetween(npsc.CurrentTimePeriod(), 0)[0];
										cplex.AddLe(nsav.UnderlyingType, oi.Quantity);
										nmbsav.Add(nsav.UnderlyingType);
									}
								}
								if (nmbsav.Count > 0) {
									ILOG.Concert.INumVar[] nmbsav2 = new ILOG.Concert.INumVar[nmbsav.Count];
									nmbsav.CopyTo(nmbsav2);
									cplex.AddEq(npsc.CurrentVariable().GetValue(), cplex.Sum(nmbsav2));
								}
							}
						}
					}
				}
				// ndhs holds, per order, the replenishing Bi variables at rate 1: the supply split
				// for raw materials, otherwise every replenishing split.
				Hashtable ndhs = new Hashtable();

				if (m is RawMaterial) {
					odita = GetOrderDecomposition(((RawMaterial)m).GetSupplyVariable());
					for (int j = 0; j < odita.Length; j++) {
						ArrayList ned = new ArrayList();

						ned.Add(new VariableDependency(1, odita[j].Bi));
						ndhs.Add(odita[j].CustomerId + "#" + odita[j].OrderId, ned);
					}
				} else {
					for (int j = 0; j < orders.Length; j++) {
						odita = GetOrderDecomposition(orders[j].Variable);
						if (odita == null) {
							continue;
						}
						for (int k = 0; k < odita.Length; k++) {
							if (odita[k] == null) {
								continue;
							}
							if (ndhs.ContainsKey(odita[k].CustomerId + "#" + odita[k].OrderId)) {
								ArrayList avc = (ArrayList)ndhs[odita[k].CustomerId + "#" + odita[k].OrderId];
								avc.Add(new VariableDependency(1, odita[k].Bi));
							} else {
								ArrayList avc = new ArrayList();
								avc.Add(new VariableDependency(1, odita[k].Bi));
								ndhs.Add(odita[k].CustomerId + "#" + odita[k].OrderId, avc);
							}
						}
					}
				}
				// lmh holds, per order, the consuming Bi variables with each dependency's Rate.
				Hashtable lmh = new Hashtable();

				for (int j = 0; j < demands.Length; j++) {
					odita = GetOrderDecomposition(demands[j].Variable);
					if (odita == null) {
						continue;
					}
					for (int k = 0; k < odita.Length; k++) {
						if (odita[k] == null) {
							continue;
						}
						if (lmh.ContainsKey(odita[k].CustomerId + "#" + odita[k].OrderId)) {
							ArrayList nsa = (ArrayList)lmh[odita[k].CustomerId + "#" + odita[k].OrderId];
							nsa.Add(new VariableDependency(demands[j].Rate, odita[k].Bi));
						} else {
							ArrayList nsa = new ArrayList();
							nsa.Add(new VariableDependency(demands[j].Rate, odita[k].Bi));
							lmh.Add(odita[k].CustomerId + "#" + odita[k].OrderId, nsa);
						}
					}
				}
				Hashtable rmh = null;

				if (allowance != null) {
					allowances = GetOrderDecomposition(allowance);
					rmh = new Hashtable();
					for (int j = 0; j < allowances.Length; j++) {
						rmh.Add(allowances[j].CustomerId + "#" + allowances[j].OrderId, allowances[j].Bi);
					}
				}
				Hashtable cmh = new Hashtable();
				for (int j = 0; j < odal.Length; j++) {
					if (odal[j] == null) {
						continue;
					}
					cmh.Add(odal[j].CustomerId + "#" + odal[j].OrderId, new Variables.ContinuousVariable());
				}
				if (cmh.Values.Count > 0) {
					Variables.IVariable[] pdc = new Variables.IVariable[cmh.Values.Count];
					cmh.Values.CopyTo(pdc, 0);
					ILOG.Concert.INumVar[] pdc1 = new ILOG.Concert.INumVar[pdc.Length];
					for (int j = 0; j < pdc1.Length; j++) {
						pdc1[j] = pdc[j].UnderlyingType;
					}
					// Opening stock is split across orders through one free variable per order.
					// Below, each is tied to that order's first inventory share, plus its
					// allowance share in that period when one exists.
					cplex.AddEq(m.TotalStockBetween(0, 0), cplex.Sum(pdc1));
				}
				ArrayList aarr1 = (ArrayList)tmpHt[m];
				ArrayList aarr1Tmp = new ArrayList();

				if (aarr1 != null) {
					for (int j = 0; j < aarr1.Count; j++) {
						OrderInfo oi = (OrderInfo)aarr1[j];

						if (oi.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder || oi.Source == Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
							aarr1Tmp.Add(oi);
						}
					}
				}
				// Consuming fixed orders count only when dated after plan start and no later than
				// the detailed schedule end.
				OrderInfo[] aarr2 = GetFixedOrdersConsumingMaterial(m);
				ArrayList deviation = new ArrayList();

				if (aarr2 != null) {
					for (int j = 0; j < aarr2.Length; j++) {
						OrderInfo oi = aarr2[j];

						if (oi.Source != Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
							continue;
						}
						if (oi.OrderDate.CompareTo(demandStart) <= 0) {
							continue;
						}
						if (oi.OrderDate.CompareTo(demandEnd) > 0) {
							continue;
						}
						deviation.Add(oi);
					}
				}
				ArrayList inv = new ArrayList();
				ArrayList barr = new ArrayList();
				OrderInfo[] OIM = null;
				OrderInfo[] FixedArray2 = null;
				Hashtable bmmp = null;
				Hashtable invm = null;
				Hashtable historicalAmount = null;

				// For "~Dummy-" materials the per-order dependencies, allowance share and fixed
				// orders are kept, so the second phase can rebuild transfers after the solver is
				// replaced.
				if (m.ID.IndexOf("~Dummy-") != -1) {
					bmmp = new Hashtable();
					ht.Add(m, bmmp);
					invm = new Hashtable();
					htCustomer.Add(m, invm);
					historicalAmount = new Hashtable();
					OIM = new OrderInfo[aarr1Tmp.Count];
					aarr1Tmp.CopyTo(OIM);
					htRoute.Add(m, OIM);
					FixedArray2 = new OrderInfo[deviation.Count];
					deviation.CopyTo(FixedArray2);
					htMemOrder.Add(m, FixedArray2);
				}
				for (int j = 0; j < odal.Length; j++) {
					if (odal[j] == null) {
						continue;
					}
					ArrayList amnp = new ArrayList();
					amnp.AddRange(aarr1Tmp);
					ArrayList devD = new ArrayList();
					devD.AddRange(deviation);
					Variables.TimeBasedVariable nmn = odal[j].Bi;
					Variables.TimeBasedVariable R = null;
					if (rmh != null) {
						R = (Variables.TimeBasedVariable)rmh[odal[j].CustomerId + "#" + odal[j].OrderId];
					}
					ArrayList bmd1 = (ArrayList)ndhs[odal[j].CustomerId + "#" + odal[j].OrderId];
					VariableDependency[] bmd2 = null;
					if (bmd1 != null) {
						bmd2 = new VariableDependency[bmd1.Count];
						bmd1.CopyTo(bmd2);
					}
					bmd1 = (ArrayList)lmh[odal[j].CustomerId + "#" + odal[j].OrderId];
					VariableDependency[] bmd3 = null;
					if (bmd1 != null) {
						bmd3 = new VariableDependency[bmd1.Count];
						bmd1.CopyTo(bmd3);
					}
					nmn.FirstVariable();
					if (R != null) {
						Variables.IVariable[] Allows = R.GetVariablesStartingBetween(nmn.CurrentTimePeriod(), 0);
						Variables.IVariable Alloc = (Variables.IVariable)cmh[odal[j].CustomerId + "#" + odal[j].OrderId];

						if (Allows != null && Allows.Length > 0) {
							cplex.AddEq(cplex.Sum(Alloc.UnderlyingType, Allows[0].UnderlyingType),
										   nmn.CurrentVariable().UnderlyingType);
						} else {
							cplex.AddEq(Alloc.UnderlyingType, nmn.CurrentVariable().UnderlyingType);
						}
					} else {
						Variables.IVariable Alloc = (Variables.IVariable)cmh[odal[j].CustomerId + "#" + odal[j].OrderId];

						cplex.AddEq(Alloc.UnderlyingType, nmn.CurrentVariable().UnderlyingType);
					}
					if (m.ID.IndexOf("~Dummy-") != -1) {
						bmmp.Add(odal[j].CustomerId + "#" + odal[j].OrderId, bmd2);
						invm.Add(odal[j].CustomerId + "#" + odal[j].OrderId, bmd3);
						historicalAmount.Add(odal[j].CustomerId + "#" + odal[j].OrderId, R);
					}

					// The company's make-to-stock order carries no holding cost. Other shares cost
					// InventoryCost per hour held; for example, cost 2 over a 7200 s period gives
					// a weight of 4.
					if (!odal[j].CustomerId.Equals(companyCode) || !odal[j].OrderId.Equals(makeToStock)) {
						inv.Add(nmn.CurrentVariable());
						barr.Add(m.InventoryCost * nmn.CurrentTimePeriod().Length / 3600d);
					}
					// Per-order inventory balance for each step from cv1 to cv2: cv2 = cv1 +
					// inflows − outflows + the allowance share of the period, or + 0 when there is
					// none. Inflows are replenishments ending in cvp, net of ScrapRate for
					// SemiOrFinishedMaterial, plus fixed and purchase order shares that complete
					// in cvp. Outflows are consumption starting in cvp times its rate, plus fixed
					// orders consuming in cvp. Every term is divided by ScaleFactor. For example,
					// 100 units arriving at scrap 0.05 with ScaleFactor 10 add 9.5.
					while (nmn.HasMoreElements) {
						Variables.IVariable cv1 = nmn.CurrentVariable();
						Variables.Period cvp = nmn.CurrentTimePeriod();
						Variables.IVariable cv2 = nmn.NextVariable();

						if (!odal[j].CustomerId.Equals(companyCode) || !odal[j].OrderId.Equals(makeToStock)) {
							inv.Add(cv2);
							barr.Add(m.InventoryCost * cvp.Length / 3600d);
						}
						ArrayList prv1 = new ArrayList();
						ArrayList prv2 = new ArrayList();
						ArrayList cmm = new ArrayList();
						ArrayList bif = new ArrayList();
						ArrayList aarTmp = new ArrayList();
						ArrayList ce = new ArrayList();
						ArrayList nmre = new ArrayList();
						ArrayList amh = new ArrayList();
						if (bmd2 != null) {
							for (int k = 0; k < bmd2.Length; k++) {
								Variables.IVariable[] be = bmd2[k].Variable.GetVariablesEndingBetween(cvp.StartTime, cvp.EndTime);

								if (be == null)
									continue;
								for (int l = 0; l < be.Length; l++) {

									prv1.Add(be[l].UnderlyingType);
									if (m is SemiOrFinishedMaterial) {
										prv2.Add(-1d * (1d - ((SemiOrFinishedMaterial)m).ScrapRate) / m.ScaleFactor);
									} else {
										prv2.Add(-1d / m.ScaleFactor);
									}
								}
							}
						}
						for (int l = 0; l < amnp.Count;) {
							OrderInfo Fixed = (OrderInfo)amnp[l];
							IOrderDecomposition[] Fixed1 = null;
							DateTime orderTime = new DateTime();
							if (Fixed.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
								ModelData.PlannedProductionOrder array3 = optimizer.GetPlannedOrder(Fixed.Id);
								orderTime = planStartDate.AddSeconds(array3.OperationEndTime);
							} else if (Fixed.Source == Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
								orderTime = Fixed.OrderDate;
							}
							DateTime cst = planStartDate.AddSeconds(cvp.StartTime + 1);
							DateTime Cet = planStartDate.AddSeconds(cvp.EndTime);
							if (orderTime.CompareTo(cst) >= 0 && orderTime.CompareTo(Cet) <= 0) {
								Fixed1 = null;
								if (Fixed.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
									Fixed1 = GetProductionOrderDecomposition(Fixed.Id);
								} else {
									Fixed1 = GetPurchaseOrderDecomposition(Fixed.Id);
								}
								for (int k = 0; k < Fixed1.Length; k++) {
									if (Fixed1[k].OrderId.Equals(odal[j].OrderId) && Fixed1[k].CustomerId.Equals(odal[j].CustomerId)) {
										cmm.Add(Fixed1[k].Bi.FirstVariable().UnderlyingType);
										bif.Add(-1 / (double)m.ScaleFactor);
									}
								}
								// Each fixed or purchase order is counted in exactly one period,
								// because it is removed once matched. l is not advanced after the
								// removal, since the next entry shifts into slot l. An order
								// matches from one second after the period start up to the period
								// end.
								amnp.Remove(Fixed);
								continue;
							}
							l++;
						}
						if (bmd3 != null) {
							for (int l = 0; l < bmd3.Length; l++) {
								Variables.IVariable[] Fixed1 = bmd3[l].Variable.GetVariablesStartingBetween(cvp.StartTime, cvp.EndTime);
								if (Fixed1 == null) {
									continue;
								}
								for (int q = 0; q < Fixed1.Length; q++) {
									ce.Add(Fixed1[q].UnderlyingType);
									nmre.Add(bmd3[l].Rate / (double)m.ScaleFactor);
								}
							}
						}

						for (int l = 0; l < devD.Count;) {
							OrderInfo nmnr = (OrderInfo)devD[l];
							ModelData.PlannedProductionOrder Fixed = optimizer.GetPlannedOrder(nmnr.Id);
							DateTime cst = planStartDate.AddSeconds(cvp.StartTime);
							DateTime Cet = planStartDate.AddSeconds(cvp.EndTime - 1);
							DateTime ost = planStartDate.AddSeconds(Fixed.OperationStartTime);
							if (ost.CompareTo(cst) < 0 || nmnr.OrderDate.CompareTo(Cet) > 0) {
								l++;
							} else {
								IOrderDecomposition[] Fixed1 = GetProductionOrderDecomposition(nmnr.Id);
								double tR = 1;
								if (m.ID.IndexOf("~Dummy-") == -1) {
									// tR is the input quantity of m in the operation version valid
									// at the period start. It stays 1 for "~Dummy-" materials or
									// when no version matches. Versions with a negative
									// ValidityEndTime are ignored.
									ModelData.Operation[] Ops = optimizer.GetOperation(Fixed.OperationId);
									for (int k = 0; k < Ops.Length; k++) {
										if (Ops[k].ValidityEndTime < 0) {
											continue;
										}
										DateTime Vst = planStartDate.AddSeconds(Ops[k].ValidityStartTime);
										DateTime Vt = planStartDate.AddSeconds(Ops[k].ValidityEndTime);

										if (cst.CompareTo(Vst) >= 0 && cst.CompareTo(Vt) < 0) {
											for (int v = 0; v < Ops[k].OperationInputMaterials.Length; v++) {
												if (Ops[k].OperationInputMaterials[v].MaterialId.Equals(m.ID)) {
													tR = Ops[k].OperationInputMaterials[v].Quantity;
													break;
												}
											}
											break;
										}
									}
								}
								for (int k = 0; k < Fixed1.Length; k++) {
									if (Fixed1[k].OrderId.Equals(odal[j].OrderId) && Fixed1[k].CustomerId.Equals(odal[j].CustomerId)) {
										aarTmp.Add(Fixed1[k].Bi.FirstVariable().UnderlyingType);
										amh.Add(tR / (double)m.ScaleFactor);
									}
								}
								// Consuming fixed orders are likewise removed once counted. One
								// matches when its operation starts at or after the period start
								// and its order date is no later than one second before the period
								// end.
								devD.Remove(nmnr);
							}
						}
						ILOG.Concert.INumVar[] e1 = new ILOG.Concert.INumVar[prv1.Count + cmm.Count];
						prv1.CopyTo(e1);
						double[] dm = new double[prv2.Count + bif.Count];
						prv2.CopyTo(dm);
						cmm.CopyTo(e1, prv1.Count);
						bif.CopyTo(dm, prv2.Count);
						ILOG.Concert.INumVar[] e2 = new ILOG.Concert.INumVar[ce.Count + aarTmp.Count];
						ce.CopyTo(e2);
						double[] dm2 = new double[nmre.Count + amh.Count];
						nmre.CopyTo(dm2);
						aarTmp.CopyTo(e2, ce.Count);
						amh.CopyTo(dm2, nmre.Count);
						Variables.IVariable[] @bool = null;
						if (R != null) {
							@bool = R.GetVariablesStartingBetween(nmn.CurrentTimePeriod(), 0);
						}
						if (@bool != null && @bool.Length != 0) {
							cplex.AddEq(@bool[0].UnderlyingType, cplex.Sum(cv2.UnderlyingType, cplex.Prod(-1, cv1.UnderlyingType),
										  cplex.ScalProd(e1, dm), cplex.ScalProd(e2, dm2)));
						} else {
							cplex.AddEq(0, cplex.Sum(cv2.UnderlyingType, cplex.Prod(-1, cv1.UnderlyingType), cplex.ScalProd(e1, dm), cplex.ScalProd(e2, dm2)));
						}
						// Consumption placed in a period may not exceed the share carried into it,
						// less the allowance share when there is one. So stock arriving within the
						// same period cannot feed it.
						if (e2.Length > 0) {
							@bool = null;
							if (R != null) {
								@bool = R.GetVariablesStartingBetween(nmn.CurrentTimePeriod(), 0);
							}
							if (@bool == null || @bool.Length == 0) {
								cplex.AddLe(cplex.ScalProd(e2, dm2), cv1.UnderlyingType);
							} else {
								cplex.AddLe(cplex.ScalProd(e2, dm2), cplex.Sum(cv1.UnderlyingType,
												   cplex.Prod(-1, @bool[0].UnderlyingType)));
							}
						}
					}
				}
				Variables.IVariable[] mpdc = new Variables.IVariable[inv.Count];
				inv.CopyTo(mpdc);
				double[] nmnrs = new double[barr.Count];
				barr.CopyTo(nmnrs);
				o.AddArrayTerms(mpdc, nmnrs);
			}
			// First phase: one solve over every material. Values are copied out before the loop
			// below ends this solver.
			o.Construct();
			cplex.Solve();
			SaveOrderDecompositionVariables();
			Hashtable atm = new Hashtable();
			Hashtable id = new Hashtable();
			ArrayList nm = ConstructMaterialOperationTables(atm, id);
			// Second phase. Each pass takes one connected group of "~Dummy-" materials and solves
			// a fresh model for the transfers of that group. The head is always in the group, so
			// nm shrinks on every pass and the loop ends.
			while (nm.Count > 0) {
				SemiOrFinishedMaterial n = (SemiOrFinishedMaterial)nm[0];
				SemiOrFinishedMaterial[] nar = ExploreGraph(n, atm, id);
				for (int i = 0; i < nar.Length; i++) {
					if (nm.Contains(nar[i])) {
						nm.Remove(nar[i]);
					}
				}
				// The previous solver is ended here, so any value not already copied out is lost.
				// The local cplex must be read again because the old reference is ended.
				InitializeSolver();
				cplex = Bridge.OptimizerFactory.Cplex;
				Bridge.Converter.Optimizer.ObjectiveFunction = new Objective();
				o = Bridge.Converter.Optimizer.ObjectiveFunction;
				ArrayList arrv = new ArrayList();
				for (int i = 0; i < nar.Length; i++) {
					IOrderDecomposition[] jky = GetOrderDecomposition(nar[i].GetInventoryVariable());
					Hashtable hash = (Hashtable)ht[nar[i]];
					Hashtable v2 = (Hashtable)htCustomer[nar[i]];
					Hashtable np = new Hashtable();
					for (int j = 0; j < jky.Length; j++) {
						np.Add(jky[j].CustomerId + "#" + jky[j].OrderId, new OrderDecomposition(jky[j].CustomerId, jky[j].OrderId,
											 nar[i].GetAllowanceVariable().CreateNewVariableBetween(-1, int.MaxValue)));
					}
					// The entry is removed before adding, since Hashtable.Add throws on an
					// existing key. This replaces the first-phase allowance split.
					variableDecomposition.Remove(nar[i].GetAllowanceVariable());
					variableDecomposition.Add(nar[i].GetAllowanceVariable(), np);
					IOrderDecomposition[] nm1 = GetOrderDecomposition(nar[i].GetAllowanceVariable());
					nar[i].GetAllowanceVariable().Reset();
					while (nar[i].GetAllowanceVariable().HasMoreElements) {
						nar[i].GetAllowanceVariable().NextVariable();
						for (int j = 0; j < nm1.Length; j++) {
							Variables.IVariable ht0 = nm1[j].Bi.GetVariablesStartingBetween(nar[i].GetAllowanceVariable().CurrentTimePeriod(), 0)[0];

							// The second-phase allowance weight is higher than in the first phase.
							// With MaximumInventoryCost 10 it is (200 × 45 + 10000) × 2.5 = 47500
							// per unit.
							o.AddTerm(ht0, (200d * (Material.MaximumInventoryCost + 35d) + 10000d) * 2.5);
							arrv.Add(ht0);
						}
					}
					nm1 = null;
					OrderInfo[] fm1 = (OrderInfo[])htRoute[nar[i]];
					OrderInfo[] fm2 = (OrderInfo[])htMemOrder[nar[i]];
					for (int j = 0; j < jky.Length; j++) {
						VariableDependency[] bmds = (VariableDependency[])hash[jky[j].CustomerId + "#" + jky[j].OrderId];
						VariableDependency[] invs = (VariableDependency[])v2[jky[j].CustomerId + "#" + jky[j].OrderId];
						Variables.TimeBasedVariable nv = ((IOrderDecomposition)np[jky[j].CustomerId + "#" + jky[j].OrderId]).Bi;

						jky[j].Bi.FirstVariable();
						// Transfers start from the first inventory share whose period starts at or
						// after time 0.
						while (jky[j].Bi.CurrentTimePeriod().StartTime < 0) {
							jky[j].Bi.NextVariable();
						}
						// nic is inventory cost per second, and zero for the company make-to-stock
						// order. For example, InventoryCost 7.2 gives 0.002, so a 3600 s wait
						// costs 7.2 per unit.
						double inc = jky[j].CustomerId.Equals(companyCode) && jky[j].OrderId.Equals(makeToStock) ? 0 : nar[i].InventoryCost / 3600d;
						Hashtable bs = CreateTransferVariables(jky[j].CustomerId, jky[j].OrderId, jky[j].Bi.CurrentVariable(), jky[j].Bi.CurrentTimePeriod(), inc, bmds, invs, nv, o, fm1, fm2);
						foreach (Variables.IVariable vk in bs.Keys) {
							ArrayList qt = (ArrayList)bs[vk];
							arrv.AddRange(qt);
							ILOG.Concert.INumVar[] ar = new ILOG.Concert.INumVar[qt.Count];
							for (int k = 0; k < ar.Length; k++) {
								ar[k] = ((Variables.IVariable)qt[k]).UnderlyingType;
							}
							// The total leaving a replenisher across all its transfers cannot
							// exceed its amount. That amount is a constant when its value is
							// already assigned. Otherwise it is its own variable, which is
							// collected so its value gets copied after the solve.
							if (vk.IsValueAssigned) {
								cplex.AddGe(vk.GetValue(), cplex.Sum(ar));
							} else {
								cplex.AddGe(vk.UnderlyingType, cplex.Sum(ar));
								arrv.Add(vk);
							}
						}
						if (invs != null) {
							for (int k = 0; k < invs.Length; k++) {
								Variables.TimeBasedVariable q = invs[k].Variable;

								q.Reset();
								while (q.HasMoreElements) {
									q.NextVariable();
									// Every consumer that received transfers must be filled
									// exactly by them.
									if (!transferVariables.ContainsKey(q.CurrentVariable())) {
										continue;
									}
									bs = (Hashtable)transferVariables[q.CurrentVariable()];
									ArrayList bz = new ArrayList();
									foreach (Variables.IVariable vr in bs.Values) {
										bz.Add(vr);
									}
									ILOG.Concert.INumVar[] bs2 = new ILOG.Concert.INumVar[bz.Count];
									for (int l = 0; l < bs2.Length; l++) {
										bs2[l] = ((Variables.IVariable)bz[l]).UnderlyingType;
									}
									cplex.AddEq(q.CurrentVariable().GetValue(), cplex.Sum(bs2));
								}
							}
						}
					}
				}
				o.Construct();
				// If the solve under the 30 s limit fails, it is retried with an effectively
				// unlimited time limit, MIPEmphasis 0 and a relative gap of 0.99, so nearly any
				// feasible solution is accepted.
				if (!cplex.Solve()) {
					cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.TiLim, Math.Pow(10, 75));
					cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.MIPEmphasis, 0);
					cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.EpGap, 0.99);
					cplex.Solve();
				}
				// Values are copied out now because the next pass ends this solver.
				foreach (Variables.IVariable v in arrv) {
					v.CopyAssignedValue();
				}
			}
		}

		/// <summary>
		/// Ends the current solver and sets up a fresh one. It has a 30 s time limit and node files
		/// on disk, compressed when UseTempFileCompression is set. Memory, thread count and work
		/// directory come from CplexParameters, and display is off. Every variable and constraint
		/// of the old model is discarded.
		/// </summary>
		private void InitializeSolver() {
			int compression;

			Bridge.Converter.Optimizer.ObjectiveFunction = null;
			Bridge.OptimizerFactory.Cplex.End();
			Bridge.OptimizerFactory.Cplex = null;
			ILOG.CPLEX.Cplex cplex = Bridge.OptimizerFactory.Cplex;
			cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.TiLim, 30);
			compression = (optimizer.GetModel()).CplexParameters.UseTempFileCompression ? 3 : 2;
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.NodeFileInd, compression);
			cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.WorkMem, optimizer.GetModel().CplexParameters.MaxMemoryLimit);
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.Threads, optimizer.GetModel().CplexParameters.NumberOfCPUs);
			cplex.SetParam(ILOG.CPLEX.Cplex.StringParam.WorkDir, optimizer.GetModel().CplexParameters.TempFilePath);
			compression = 0;
			if (optimizer.GetModel().CplexParameters.MipEmphasis == Neo.SharedLibrary.Configuration.SolverEmphasis.Balanced) {
				compression = 0;
			} else if (optimizer.GetModel().CplexParameters.MipEmphasis == Neo.SharedLibrary.Configuration.SolverEmphasis.Feasibility) {
				compression = 1;
			} else {
				compression = 2;
			}
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.MIPEmphasis, compression);
			cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.EpInt, optimizer.GetModel().CplexParameters.IntegralityTolerance);
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.MIPDisplay, 0);
		}

		/// <summary>
		/// Copies solved values out of the solver for every split the first phase built, before the
		/// solver is ended. The tests mirror DoPegging. "~Dummy-" allowances are skipped because
		/// the second phase replaces them. Raw-material replenishing splits are copied only outside
		/// the quota and order-quantity case, the only case where DoPegging keeps them.
		/// </summary>
		private void SaveOrderDecompositionVariables() {
			Variables.TimeBasedVariable tbv;

			foreach (Material m in materials.Values) {
				tbv = m.GetInventoryVariable();
				IOrderDecomposition[] dct = GetOrderDecomposition(tbv);

				for (int j = 0; j < dct.Length; j++) {
					dct[j].Bi.CopyAssignedValues();
				}
				if (m.ID.IndexOf("~Dummy-") == -1) {
					tbv = m.GetAllowanceVariable();
					if (tbv != null) {
						IOrderDecomposition[] odt = GetOrderDecomposition(tbv);

						for (int j = 0; j < odt.Length; j++) {
							odt[j].Bi.CopyAssignedValues();
						}
					}
				}
				if (m is Neo.Optimization.ModelComponents.RawMaterial) {
					Neo.Optimization.ModelComponents.RawMaterial rMaterial = (Neo.Optimization.ModelComponents.RawMaterial)m;
					tbv = rMaterial.GetSupplyVariable();
					IOrderDecomposition[] odt = GetOrderDecomposition(tbv);

					for (int j = 0; j < odt.Length; j++) {
						odt[j].Bi.CopyAssignedValues();
					}
					if (rMaterial.SupplierPreference != Neo.Optimization.Common.SupplierPreferenceType.Quota && rMaterial.StockPolicy != Neo.Optimization.Common.RawMaterialStockPolicy.OrderQuantity) {
						VariableDependency[] yorder = rMaterial.GetReplenishingVariables();

						for (int j = 0; j < yorder.Length; j++) {
							odt = GetOrderDecomposition(yorder[j].Variable);
							for (int k = 0; k < odt.Length; k++) {
								odt[k].Bi.CopyAssignedValues();
							}
						}
					}
				} else {
					VariableDependency[] yorder = m.GetReplenishingVariables();

					for (int j = 0; j < yorder.Length; j++) {
						IOrderDecomposition[] odt = GetOrderDecomposition(yorder[j].Variable);

						for (int k = 0; k < odt.Length; k++) {
							odt[k].Bi.CopyAssignedValues();
						}
					}
				}
				if (m is Neo.Optimization.ModelComponents.RawMaterial || m is Neo.Optimization.ModelComponents.DemandableMaterial) {
					Demand[] demandArr = m is Neo.Optimization.ModelComponents.DemandableMaterial ? ((DemandableMaterial)m).GetDemands() : ((RawMaterial)m).GetDemands();

					if (demandArr != null) {
						for (int j = 0; j < demandArr.Length; j++) {
							tbv = demandArr[j].Customer.GetMaterialShipmentVar(m);

							IOrderDecomposition[] odt = GetOrderDecomposition(tbv);

							for (int k = 0; k < odt.Length; k++) {
								odt[k].Bi.CopyAssignedValues();
							}
						}
					}
				}
			}
			foreach (ArrayList al in productionOrderDecomposition.Values) {
				for (int i = 0; i < al.Count; i++) {
					OrderDecomposition od = (OrderDecomposition)al[i];

					od.Bi.CopyAssignedValues();
				}
			}
			foreach (ArrayList al in purchaseOrderDecomposition.Values) {
				for (int i = 0; i < al.Count; i++) {
					OrderDecomposition od = (OrderDecomposition)al[i];

					od.Bi.CopyAssignedValues();
				}
			}
		}

		/// <summary>
		/// Gathers each operation once across all modes of the modelable workbenches. For "~Dummy-"
		/// materials, inv maps each one to the operations producing it and um to those consuming
		/// it. Returns the distinct "~Dummy-" output materials, which seed the second phase.
		/// </summary>
		private ArrayList ConstructMaterialOperationTables(Hashtable um, Hashtable inv) {
			ArrayList a = new ArrayList();
			ArrayList bs = new ArrayList();

			foreach (Workbench w in optimizer.GetModelableWorkbenches()) {
				foreach (IMode m in w.GetModes()) {
					Operation[] asam = m.SetupGroup.GetOperations();
					for (int i = 0; i < asam.Length; i++) {
						if (!bs.Contains(asam[i])) {
							bs.Add(asam[i]);
						}
					}
				}
			}
			Operation[] arb = new Operation[bs.Count];
			bs.CopyTo(arb);
			for (int i = 0; i < arb.Length; i++) {
				if (arb[i].OutputMaterial.ID.IndexOf("~Dummy-") != -1) {
					if (!a.Contains(arb[i].OutputMaterial)) {
						a.Add(arb[i].OutputMaterial);
					}
					ArrayList k = null;

					if (inv.ContainsKey(arb[i].OutputMaterial)) {
						k = (ArrayList)inv[arb[i].OutputMaterial];
					} else {
						k = new ArrayList();
						inv.Add(arb[i].OutputMaterial, k);
					}
					k.Add(arb[i]);
				}
				MaterialInput[] m = arb[i].GetInputMaterials();

				for (int j = 0; j < m.Length; j++) {
					if (m[j].Material.ID.IndexOf("~Dummy-") != -1) {
						ArrayList k = null;
						if (um.ContainsKey(m[j].Material)) {
							k = (ArrayList)um[m[j].Material];
						} else {
							k = new ArrayList();
							um.Add(m[j].Material, k);
						}
						k.Add(arb[i]);
					}
				}
			}
			return a;
		}

		/// <summary>
		/// Returns head plus every "~Dummy-" material reachable through operations in either
		/// direction. Non-dummy materials end the walk.
		/// </summary>
		private SemiOrFinishedMaterial[] ExploreGraph(SemiOrFinishedMaterial head, Hashtable consuming, Hashtable replenishing) {
			ArrayList a = new ArrayList();

			a.Add(head);
			ExploreNode(head, a, consuming, replenishing);
			SemiOrFinishedMaterial[] arr = new SemiOrFinishedMaterial[a.Count];
			a.CopyTo(arr);
			return arr;
		}

		/// <summary>
		/// explored doubles as the visited set, so cycles in the operation graph still end the
		/// recursion.
		/// </summary>
		private void ExploreNode(SemiOrFinishedMaterial m, ArrayList explored, Hashtable um, Hashtable inv) {
			ArrayList arb = (ArrayList)um[m];
			ArrayList replenish = (ArrayList)inv[m];

			if (arb != null && m.ID.IndexOf("~Dummy-") != -1) {
				for (int i = 0; i < arb.Count; i++) {
					Operation Op = (Operation)arb[i];

					if (explored.Contains(Op.OutputMaterial)) {
						continue;
					}
					if (Op.OutputMaterial.ID.IndexOf("~Dummy-") == -1) {
						continue;
					}
					explored.Add(Op.OutputMaterial);
					ExploreNode((SemiOrFinishedMaterial)Op.OutputMaterial, explored, um, inv);
				}
			}
			if (replenish != null && m.ID.IndexOf("~Dummy-") != -1) {
				for (int i = 0; i < replenish.Count; i++) {
					Operation Op = (Operation)replenish[i];
					MaterialInput[] inputMaterial = Op.GetInputMaterials();

					for (int j = 0; j < inputMaterial.Length; j++) {
						if (explored.Contains(inputMaterial[j].Material)) {
							continue;
						}
						if (inputMaterial[j].Material.ID.IndexOf("~Dummy-") == -1) {
							continue;
						}
						explored.Add(inputMaterial[j].Material);
						ExploreNode((SemiOrFinishedMaterial)inputMaterial[j].Material, explored, um, inv);
					}
				}
			}
		}

		/// <summary>
		/// Returns the fixed orders whose operation version valid at the order's start time takes m
		/// as input at some point within the detailed schedule, or null when there are none. Only
		/// the first valid version is inspected, and the order date is not filtered here.
		/// </summary>
		private OrderInfo[] GetFixedOrdersConsumingMaterial(Material m) {
			IDictionaryEnumerator it = orderInfo.GetEnumerator();
			it.Reset();

			ArrayList v = new ArrayList();

			while (it.MoveNext()) {
				ArrayList alist = (ArrayList)it.Value;

				for (int i = 0; i < alist.Count; i++) {
					OrderInfo oi = (OrderInfo)alist[i];

					if (oi.Source != Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
						continue;
					}
					ModelData.PlannedProductionOrder po = optimizer.GetPlannedOrder(oi.Id);
					ModelData.Operation[] ops = optimizer.GetOperation(po.OperationId);

					for (int j = 0; j < ops.Length; j++) {
						if (ops[j].ValidityStartTime <= po.OperationStartTime && ops[j].ValidityEndTime >= po.OperationStartTime) {
							// The converter leaves null inputs on an operation whose only inputs
							// were "~Dummy-" materials.
							for (int k = 0; ops[j].OperationInputMaterials != null && k < ops[j].OperationInputMaterials.Length; k++) {
								if (m.ID.Equals(ops[j].OperationInputMaterials[k].MaterialId)) {
									Variables.Period p2 = new Variables.Period(ops[j].OperationInputMaterials[k].ValidityStartTime, ops[j].OperationInputMaterials[k].ValidityEndTime);

									// A null result means the input's validity lies wholly outside
									// the detailed schedule.
									p2 = p2.Intersection(new Variables.Period(0, optimizer.GetModel().DetailedScheduleDuration));
									if (p2 != null) {
										v.Add(oi);
										break;
									}
								}
							}
							break;
						}
					}
				}
			}
			if (0 == v.Count) {
				return null;
			}
			OrderInfo[] oii = new OrderInfo[v.Count];
			v.CopyTo(oii);
			return oii;
		}

		/// <summary>
		/// Builds the transfer variables for one customer order of a "~Dummy-" material. Each
		/// consumer with a positive value is linked to every earlier replenisher with a positive
		/// value. Consumers are the splits in cVar, then the consuming fixed orders. Replenishers
		/// are the opening share i0, replenishing splits ending by the consumer's start, the next
		/// allowance share, and fixed orders finishing by then. Each link costs nic times the wait
		/// in seconds. The result maps each replenisher to its transfer variables.
		/// transferVariables keeps the map from consumer to (replenisher → transfer).
		/// </summary>
		private Hashtable CreateTransferVariables(string customerId, string orderId, Variables.IVariable i0, Variables.Period i0Period, double nic,
												  VariableDependency[] rVar, VariableDependency[] cVar, Variables.TimeBasedVariable allowance, Objective o,
												  OrderInfo[] replenishingOrders, OrderInfo[] consumingOrders) {
			Hashtable ht = new Hashtable(), ht2;
			ArrayList ar = null;

			if (i0.GetValue() > 0) {
				ar = new ArrayList();
				ht.Add(i0, ar);
			}
			if (cVar != null) {
				for (int i = 0; i < cVar.Length; i++) {
					Variables.TimeBasedVariable tbv = cVar[i].Variable;

					tbv.Reset();
					while (tbv.HasMoreElements) {
						tbv.NextVariable();
						if (tbv.CurrentVariable().GetValue() <= 0) {
							continue;
						}
						if (!transferVariablePeriods.ContainsKey(tbv.CurrentVariable())) {
							transferVariablePeriods.Add(tbv.CurrentVariable(), tbv.CurrentTimePeriod());
						}
						if (transferVariables.ContainsKey(tbv.CurrentVariable())) {
							ht2 = (Hashtable)transferVariables[tbv.CurrentVariable()];
						} else {
							ht2 = new Hashtable();
							transferVariables.Add(tbv.CurrentVariable(), ht2);
						}
						if (i0.GetValue() > 0) {
							Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

							// i0 counts as available from time 0, so its wait is the consumer's
							// start time.
							o.AddTerm(cv, nic * tbv.CurrentTimePeriod().StartTime);
							ht2.Add(i0, cv);
							ar.Add(cv);
							if (!transferVariablePeriods.ContainsKey(i0)) {
								transferVariablePeriods.Add(i0, i0Period);
							}
						}
						if (rVar != null) {
							for (int j = 0; j < rVar.Length; j++) {
								Variables.TimeBasedVariable rTbv = rVar[j].Variable;

								rTbv.Reset();
								while (rTbv.HasMoreElements) {
									rTbv.NextVariable();
									// Zero-valued periods are passed over. The break below assumes
									// periods arrive in ascending order, so every later period is
									// skipped as well.
									if (rTbv.CurrentVariable().GetValue() <= 0) {
										continue;
									}
									//consumer period ends before replenishment period starts.
									if (rTbv.CurrentTimePeriod().EndTime > tbv.CurrentTimePeriod().StartTime) {
										break;
									}
									Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

									o.AddTerm(cv, nic * (tbv.CurrentTimePeriod().StartTime - rTbv.CurrentTimePeriod().EndTime));
									ht2.Add(rTbv.CurrentVariable(), cv);
									ArrayList ar2 = null;

									if (ht.ContainsKey(rTbv.CurrentVariable())) {
										ar2 = (ArrayList)ht[rTbv.CurrentVariable()];
									} else {
										ar2 = new ArrayList();
										ht.Add(rTbv.CurrentVariable(), ar2);
									}
									ar2.Add(cv);

									if (!transferVariablePeriods.ContainsKey(rTbv.CurrentVariable())) {
										transferVariablePeriods.Add(rTbv.CurrentVariable(), rTbv.CurrentTimePeriod());
									}
								}
							}
						}
						if (allowance != null) {
							allowance.Reset();
							while (allowance.HasMoreElements) {
								allowance.NextVariable();
								if (allowance.CurrentTimePeriod().StartTime <= tbv.CurrentTimePeriod().StartTime &&
									 allowance.CurrentTimePeriod().EndTime > tbv.CurrentTimePeriod().StartTime) {
									// The link goes to the allowance share of the period after the
									// one holding the consumer's start.
									allowance.NextVariable();
									Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

									ht2.Add(allowance.CurrentVariable(), cv);
									ArrayList ar2 = null;
									if (ht.ContainsKey(allowance.CurrentVariable())) {
										ar2 = (ArrayList)ht[allowance.CurrentVariable()];
									} else {
										ar2 = new ArrayList();
										ht.Add(allowance.CurrentVariable(), ar2);
									}
									ar2.Add(cv);
									if (!transferVariablePeriods.ContainsKey(allowance.CurrentVariable())) {
										transferVariablePeriods.Add(allowance.CurrentVariable(), allowance.CurrentTimePeriod());
									}
									break;
								}
							}
						}
						if (replenishingOrders != null) {
							for (int j = 0; j < replenishingOrders.Length; j++) {
								IOrderDecomposition[] ods = GetProductionOrderDecomposition(replenishingOrders[j].Id);

								for (int l = 0; l < ods.Length; l++) {
									if (ods[l].CustomerId.Equals(customerId) && ods[l].OrderId.Equals(orderId)) {
										if (ods[l].Bi.FirstVariable().GetValue() <= 0) {
											continue;
										}
										ModelData.PlannedProductionOrder order = optimizer.GetPlannedOrder(replenishingOrders[j].Id);

										if (order.OperationEndTime <= tbv.CurrentTimePeriod().StartTime) {
											Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

											o.AddTerm(cv, nic * (tbv.CurrentTimePeriod().StartTime - order.OperationEndTime));
											ht2.Add(ods[l].Bi.FirstVariable(), cv);
											ArrayList ar2 = null;
											if (ht.ContainsKey(ods[l].Bi.FirstVariable())) {
												ar2 = (ArrayList)ht[ods[l].Bi.FirstVariable()];
											} else {
												ar2 = new ArrayList();
												ht.Add(ods[l].Bi.FirstVariable(), ar2);
											}
											ar2.Add(cv);
											if (!transferVariablePeriods.ContainsKey(ods[l].Bi.FirstVariable())) {
												// The fixed order's period is clamped to start no
												// earlier than 0.
												transferVariablePeriods.Add(ods[l].Bi.FirstVariable(), new Variables.Period(order.OperationStartTime >= 0 ? order.OperationStartTime : 0, order.OperationEndTime));
											}
										}
										break;
									}
								}
							}
						}
					}
				}
			}
			if (consumingOrders != null) {
				for (int i = 0; i < consumingOrders.Length; i++) {
					IOrderDecomposition[] ods = GetProductionOrderDecomposition(consumingOrders[i].Id);
					ModelData.PlannedProductionOrder order = optimizer.GetPlannedOrder(consumingOrders[i].Id);

					for (int l = 0; l < ods.Length; l++) {
						if (ods[l].CustomerId.Equals(customerId) && ods[l].OrderId.Equals(orderId)) {
							if (ods[l].Bi.FirstVariable().GetValue() <= 0) {
								continue;
							}
							Hashtable ht3 = new Hashtable();
							transferVariables.Add(ods[l].Bi.FirstVariable(), ht3);
							if (!transferVariablePeriods.ContainsKey(ods[l].Bi.FirstVariable())) {
								transferVariablePeriods.Add(ods[l].Bi.FirstVariable(), new Variables.Period(order.OperationStartTime >= 0 ? order.OperationStartTime : 0, order.OperationEndTime));
							}
							if (i0.GetValue() > 0) {
								Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

								o.AddTerm(cv, nic * order.OperationStartTime);
								ht3.Add(i0, cv);
								ar.Add(cv);
							}
							if (rVar != null) {
								int j = 0;

								while (j < rVar.Length) {
									Variables.TimeBasedVariable rTbv = rVar[j].Variable;

									rTbv.Reset();
									while (rTbv.HasMoreElements) {
										rTbv.NextVariable();
										if (rTbv.CurrentVariable().GetValue() <= 0) {
											continue;
										}
										//consumer period ends before replenishment period starts.
										if (rTbv.CurrentTimePeriod().EndTime > order.OperationStartTime) {
											break;
										}
										Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

										o.AddTerm(cv, nic * (order.OperationStartTime - rTbv.CurrentTimePeriod().EndTime));
										ht3.Add(rTbv.CurrentVariable(), cv);
										ArrayList ar2 = null;
										if (ht.ContainsKey(rTbv.CurrentVariable())) {
											ar2 = (ArrayList)ht[rTbv.CurrentVariable()];
										} else {
											ar2 = new ArrayList();
											ht.Add(rTbv.CurrentVariable(), ar2);
										}
										ar2.Add(cv);
									}
									j++;
								}
							}
							if (allowance != null) {
								allowance.Reset();
								while (allowance.HasMoreElements) {
									allowance.NextVariable();
									if (allowance.CurrentTimePeriod().StartTime <= order.OperationStartTime &&
										 allowance.CurrentTimePeriod().EndTime > order.OperationStartTime) {
										allowance.NextVariable();
										Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

										ht3.Add(allowance.CurrentVariable(), cv);
										ArrayList ar2 = null;

										if (ht.ContainsKey(allowance.CurrentVariable())) {
											ar2 = (ArrayList)ht[allowance.CurrentVariable()];
										} else {
											ar2 = new ArrayList();
											ht.Add(allowance.CurrentVariable(), ar2);
										}
										ar2.Add(cv);
										break;
									}
								}
							}
							if (replenishingOrders != null) {
								for (int j = 0; j < replenishingOrders.Length; j++) {
									IOrderDecomposition[] ods2 = GetProductionOrderDecomposition(replenishingOrders[j].Id);

									for (int k = 0; k < ods2.Length; k++) {
										if (ods2[k].CustomerId.Equals(customerId) && ods2[k].OrderId.Equals(orderId)) {
											if (ods2[k].Bi.FirstVariable().GetValue() <= 0) {
												continue;
											}
											ModelData.PlannedProductionOrder order2 = optimizer.GetPlannedOrder(replenishingOrders[j].Id);

											if (order2.OperationEndTime <= order.OperationStartTime) {
												Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

												o.AddTerm(cv, nic * (order.OperationStartTime - order2.OperationEndTime));
												ht3.Add(ods2[k].Bi.FirstVariable(), cv);
												ArrayList ar2 = null;

												if (ht.ContainsKey(ods2[k].Bi.FirstVariable())) {
													ar2 = (ArrayList)ht[ods2[k].Bi.FirstVariable()];
												} else {
													ar2 = new ArrayList();
													ht.Add(ods2[k].Bi.FirstVariable(), ar2);
												}
												ar2.Add(cv);
											}
											break;
										}
									}
								}
							}
							break;
						}
					}
				}
			}
			return ht;
		}

		/// <summary>
		/// Each fixed or purchase order in list gets one share per entry of toDecomp. The share
		/// sits on a single one-second period at the order's offset from plan start; an order 2 h
		/// 30 s after plan start gets [9030, 9031]. All shares take the variable type of
		/// toDecomp[0]. Each Id can be decomposed only once, since Hashtable.Add throws on a
		/// repeat.
		/// </summary>
		private void DecomposeOrders(ArrayList list, IOrderDecomposition[] toDecomp) {
			for (int i = 0; i < list.Count; i++) {
				OrderInfo oi = (OrderInfo)list[i];

				if (oi.Source != Neo.Optimization.Common.OrderInformationSource.FixedOrder && oi.Source != Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
					continue;
				}
				ArrayList arr = new ArrayList();

				for (int j = 0; j < toDecomp.Length; j++) {
					int[] times = new int[2];
					TimeSpan ts = new TimeSpan(oi.OrderDate.Ticks - this.planStartDate.Ticks);
					times[0] = (int)Math.Floor(ts.TotalSeconds);
					times[1] = times[0] + 1;
					Variables.TimePeriods[] periods = new Variables.TimePeriods[1];

					periods[0] = new Variables.TimePeriods(new Variables.TimePattern(times), 0);
					arr.Add(new OrderDecomposition(toDecomp[j].CustomerId, toDecomp[j].OrderId, new Variables.TimeBasedVariable(periods, toDecomp[0].Bi.VariableType)));
				}
				if (oi.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
					productionOrderDecomposition.Add(oi.Id, arr);
				} else if (oi.Source == Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
					purchaseOrderDecomposition.Add(oi.Id, arr);
				}
			}
		}

		/// <summary>
		/// Splits the variables of the node's product and of the outputs along its route graph for
		/// order o, up to date, then does the same for the sub nodes. processed keys of the form
		/// "materialId#customerId#orderId" keep each material split once per order. Ids missing
		/// from materials are skipped.
		/// </summary>
		private void DecomposeVariables(Bridge.Converter.GraphComponents.IProductionNode node, OrderInfo o, DateTime date, Hashtable processed) {
			Hashtable hat = new Hashtable();
			hat.Add(node.ProductId, materials[node.ProductId]);

			if (node.RouteGraph != null && node.RouteGraph.Length > 0) {
				Stack s = new Stack();

				for (int i = 0; i < node.RouteGraph.Length; i++) {
					if (node.RouteGraph[i].Children != null && node.RouteGraph[i].Children.Length > 0) {
						s.Push(node.RouteGraph[i]);
					}
				}
				while (s.Count > 0) {
					Bridge.Converter.GraphComponents.Node nod = (Bridge.Converter.GraphComponents.Node)s.Pop();
					Bridge.Converter.GraphComponents.Node[] merMat = nod.Children;

					if (!hat.ContainsKey(merMat[0].Out)) {
						hat.Add(merMat[0].Out, materials[merMat[0].Out]);
					}
					for (int i = 0; i < merMat.Length; i++) {
						Bridge.Converter.GraphComponents.Node[] routeState = merMat[i].Children;

						if (routeState != null && routeState.Length > 0) {
							s.Push(merMat[i]);
						}
					}
				}
			}
			Material[] dirTB = new Material[hat.Count];
			hat.Values.CopyTo(dirTB, 0);
			for (int i = 0; i < dirTB.Length; i++) {
				if (dirTB[i] != null) {
					if (!processed.ContainsKey(dirTB[i].ID + "#" + o.CustomerId + "#" + o.OrderId)) {
						processed.Add(dirTB[i].ID + "#" + o.CustomerId + "#" + o.OrderId, null);
						ProcessMaterial(dirTB[i], date, o.CustomerId, o.OrderId);
					}
				}
			}
			if (node.SubNodes != null && node.SubNodes.Length > 0) {
				for (int j = 0; j < node.SubNodes.Length; j++) {
					DecomposeVariables(node.SubNodes[j], o, date, processed);
				}
			}
		}

		/// <summary>
		/// Adds a split of m's variables for one customer order, covering periods from -1 up to
		/// date. Company make-to-stock orders and demandable materials split both consuming and
		/// replenishing variables; all others split only replenishing ones. Variables already split
		/// for the order are left as they are. Nothing is added when CreateNewVariableBetween
		/// returns null.
		/// </summary>
		private void ProcessMaterial(Material m, DateTime date, string customerId, string orderId) {
			string mappedCompany = optimizer.GetModel().CompanyCode;
			string mappedMTS = optimizer.GetModel().OrderIdForMakeToStock;
			VariableDependency[] consume = m.GetConsumingVariables();
			VariableDependency[] replenish = m.GetReplenishingVariables();
			Variables.TimeBasedVariable[] var;

			if ((customerId.Equals(mappedCompany) && orderId.Equals(mappedMTS)) || m is DemandableMaterial) {
				var = new Variables.TimeBasedVariable[consume.Length + replenish.Length];
				for (int i = 0; i < consume.Length; i++) {
					var[i] = consume[i].Variable;
				}
				for (int i = 0; i < replenish.Length; i++) {
					var[consume.Length + i] = replenish[i].Variable;
				}
			} else {
				var = new Variables.TimeBasedVariable[replenish.Length];
				for (int i = 0; i < replenish.Length; i++) {
					var[i] = replenish[i].Variable;
				}
			}
			consume = null;
			replenish = null;
			for (int i = 0; i < var.Length; i++) {
				Hashtable h = (Hashtable)variableDecomposition[var[i]];

				if (h != null && h.ContainsKey(customerId + "#" + orderId)) {
					continue;
				}
				TimeSpan ts = date - this.planStartDate;
				// Whole seconds from plan start, with fractions dropped; 1 day 2 h 3 min 4 s gives
				// 93784.
				int durations = ts.Days * 24 * 3600 + ts.Hours * 3600 + ts.Minutes * 60 + ts.Seconds;
				Variables.TimeBasedVariable tbv = var[i].CreateNewVariableBetween(-1, durations);
				if (tbv != null) {
					if (h == null) {
						h = new Hashtable();
						variableDecomposition.Add(var[i], h);
					}
					OrderDecomposition od = new OrderDecomposition(customerId, orderId, tbv);
					h.Add(customerId + "#" + od.OrderId, od);
				}
			}
		}

		/// <summary>
		/// Every material first gets a make-to-stock split reaching one second past the detailed
		/// schedule end. For customer-based schedules each customer order is then split up to the
		/// latest date among its entries; a demand on day 3 and a purchase on day 5 both use day 5.
		/// Products found in graph are split along their route, and the rest only for themselves.
		/// </summary>
		private void CreateOrderDecompositions() {
			Hashtable ht = new Hashtable();
			IDictionaryEnumerator d = materials.GetEnumerator();

			d.Reset();
			while (d.MoveNext()) {
				Material m = (Material)d.Value;

				ht.Add(m.ID + "#0#" + optimizer.GetModel().OrderIdForMakeToStock, null);
				ProcessMaterial(m, this.optimizer.GetModel().PlanStartDate.AddSeconds(optimizer.GetModel().DetailedScheduleDuration + 1),
								"0",
								optimizer.GetModel().OrderIdForMakeToStock);
			}
			if (optimizer.GetModel().IsCustomerBasedSchedule) {
				IDictionaryEnumerator e = orderInfo.GetEnumerator();
				e.Reset();
				while (e.MoveNext()) {
					ArrayList al = (ArrayList)orderInfo[e.Key];
					OrderInfo[] array = new OrderInfo[al.Count];
					al.CopyTo(array);
					// array[0] exists because AddOrder never stores an empty list.
					DateTime maxx = array[0].OrderDate;
					for (int i = 0; i < array.Length; i++) {
						if (array[i].OrderDate.CompareTo(maxx) > 0) {
							maxx = array[i].OrderDate;
						}
					}
					for (int i = 0; i < array.Length; i++) {
						Bridge.Converter.GraphComponents.IProductionNode n = graph.FindNode(array[i].Material.ID);

						if (n != null) {
							DecomposeVariables(n, array[i], maxx, ht);
						} else {
							if (!ht.ContainsKey(array[i].Material.ID + "#" + array[i].CustomerId + "#" + array[i].OrderId)) {
								ht.Add(array[i].Material.ID + "#" + array[i].CustomerId + "#" + array[i].OrderId, null);
								ProcessMaterial(array[i].Material, maxx, array[i].CustomerId, array[i].OrderId);
							}
						}
					}
				}
			}
		}

		#region Helper Classes

		/// <summary>
		/// Plain holder for one AddOrder entry. Id is the purchase order or work order id, and null
		/// for demands and safety stock. Source is fixed at construction.
		/// </summary>
		private class OrderInfo {
			private Material material;
			private double qty;
			private string customerId, orderId, id;
			private Neo.Optimization.Common.OrderInformationSource source;
			private DateTime orderDate;

			public OrderInfo(Neo.Optimization.Common.OrderInformationSource source) { this.source = source; }

			public Material Material {
				get { return material; }
				set { material = value; }
			}
			public double Quantity {
				get { return qty; }
				set { qty = value; }
			}
			public string CustomerId {
				get { return customerId; }
				set { customerId = value; }
			}
			public string OrderId {
				get { return orderId; }
				set { orderId = value; }
			}
			public string Id {
				get { return id; }
				set { id = value; }
			}
			public DateTime OrderDate {
				get { return orderDate; }
				set { orderDate = value; }
			}
			public Neo.Optimization.Common.OrderInformationSource Source { get { return source; } }
		}

		/// <summary>
		/// Ties one customer order to its share variable Bi; all fields are set once in the
		/// constructor.
		/// </summary>
		private class OrderDecomposition : IOrderDecomposition {
			private string customerId, orderId;
			private Variables.TimeBasedVariable bi;
			public string CustomerId { get { return customerId; } }
			public string OrderId { get { return orderId; } }
			public Variables.TimeBasedVariable Bi { get { return bi; } }

			public OrderDecomposition(string customerId, string orderId, Variables.TimeBasedVariable tbv) {
				this.customerId = customerId;
				this.orderId = orderId;
				this.bi = tbv;
			}
		}

		#endregion Helper Classes
	}
}
