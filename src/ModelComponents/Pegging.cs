/*
 * Splits the plan's solved quantities among customer orders in two solver phases. Orders are
 * registered through the AddOrder overloads and grouped by "customerId#orderId". DoPegging calls
 * CreateOrderDecompositions to give each material's time-based variables per-order share
 * variables, then adds constraints so the shares add up to the solved totals and each order's own
 * inventory stays balanced period by period, and solves. A second phase takes connected groups of
 * "~Dummy-" materials and, with a fresh solver for each group, builds transfer variables that tie
 * each consuming period to earlier replenishing ones. The public getters read the tables that
 * DoPegging fills.
 */
using System;
using System.Collections;
using System.Linq;

namespace MideVio.Neo.Optimization.ModelComponents {
	public class Pegging {
		/// <summary>
		/// Modelable materials keyed by material id; every material in it gets split during
		/// CreateOrderDecompositions and visited by DoPegging.
		/// </summary>
		private Hashtable materials;
		/// <summary>
		/// Maps a TimeBasedVariable to a Hashtable keyed "customerId#orderId" whose values are the
		/// OrderDecomposition shares of that variable. ProcessMaterial and DoPegging add entries,
		/// and GetOrderDecomposition reads them.
		/// </summary>
		private Hashtable variableDecomposition;
		/// <summary>
		/// Maps a consumer variable to a Hashtable from source variable to the transfer variable
		/// between them; only CreateTransferVariables adds entries, during the second phase.
		/// </summary>
		private Hashtable transferVariables;
		/// <summary>
		/// Time period of each consumer or source variable that took part in a transfer, read by
		/// GetRouteVariablePeriodStart.
		/// </summary>
		private Hashtable transferVariablePeriods;
		/// <summary>
		/// Orders keyed "customerId#orderId"; entries from different sources with the same pair
		/// share one ArrayList.
		/// </summary>
		private Hashtable orderInfo;
		/// <summary>
		/// Set only by the Demand and ModelData.Material overloads, so registering only expected
		/// purchases or planned orders leaves CanRun false.
		/// </summary>
		private bool canRun = false;
		private Bridge.Converter.GraphComponents.ProductionGraph graph;

		private Bridge.Converter.Optimizer optimizer;
		/// <summary>
		/// Work order id (OrderInfo.Id of a fixed order) to the list of one-period share variables
		/// that DecomposeOrders creates for it.
		/// </summary>
		private Hashtable productionOrderDecomposition;
		/// <summary>
		/// Purchase order id to its list of share variables, filled by DecomposeOrders in the same
		/// way as production orders.
		/// </summary>
		private Hashtable purchaseOrderDecomposition;
		/// <summary>
		/// Base date for every offset in seconds used in this class; the times of periods and
		/// operations are seconds after it.
		/// </summary>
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
			// The model is read here, so the optimizer must already have one when pegging is
			// constructed.
			this.planStartDate = optimizer.GetModel().PlanStartDate;
		}

		public bool CanRun { get { return canRun; } }

		/// <summary>
		/// Adds one OrderInfo to the list under "customerId#orderId", creating the list on first
		/// use; for example customer "C1" and order "42" go under "C1#42". A second call with the
		/// same pair appends to that list rather than replacing it.
		/// </summary>
		private void AddOrder(string orderId, string customerId, Material material, double quantity, Neo.Optimization.Common.OrderInformationSource type, string id, DateTime orderDate) {
			OrderInfo oi = new OrderInfo(type);

			oi.OrderId = orderId;
			oi.CustomerId = customerId;
			oi.Material = material;
			oi.Quantity = quantity;
			oi.Id = id;
			oi.OrderDate = orderDate;
			// The Hashtable indexer returns null for a missing key, which is the signal to create
			// a new list.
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
		/// Registers a customer demand dated at its ship date. The material is looked up without a
		/// check, so an unknown id stores a null Material.
		/// </summary>
		public void AddOrder(MideVio.Neo.ModelData.Demand d) {
			this.canRun = true;
			AddOrder(d.OrderId, d.CustomerId, (Material)materials[d.MaterialId], d.Quantity, Neo.Optimization.Common.OrderInformationSource.Demand, null, d.ShipDate);
		}

		/// <summary>
		/// Registers an expected purchase as a replenishing order identified by its purchase order
		/// id and dated at the expected date.
		/// </summary>
		public void AddOrder(MideVio.Neo.ModelData.ExpectedPurchase ep, string materialId) {
			Material m = (Material)materials[materialId];

			if (m == null) {
				// Unlike the planned-order overload, an unknown material here is an error.
				throw new ArgumentException("Material " + materialId + " does not exist among modelable materials");
			}
			AddOrder(ep.CustomerOrderId, ep.CustomerId, m, ep.ExpectedQuantity, Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase, ep.PurchaseOrderId, ep.ExpectedDate);
		}

		/// <summary>
		/// Registers a planned production order as a fixed order identified by its work order id.
		/// The date is the operation end, which is plan start plus OperationEndTime seconds.
		/// </summary>
		public void AddOrder(ModelData.PlannedProductionOrder order, string materialId) {
			Material m = (Material)materials[materialId];

			if (m == null) {
				// Planned orders for materials that cannot be modeled are dropped without error.
				return;
			}
			AddOrder(order.CustomerOrderId, order.CustomerId, m, order.Quantity, Neo.Optimization.Common.OrderInformationSource.FixedOrder, order.WorkOrderId, this.planStartDate.AddSeconds(order.OperationEndTime));
		}

		/// <summary>
		/// Registers safety stock under customer "0" and the make-to-stock order id, dated at the
		/// end of the detailed schedule. CanRun turns true even when the material turns out not to
		/// be modelable and nothing is added.
		/// </summary>
		public void AddOrder(ModelData.Material material, double quantity) {
			this.canRun = true;
			Material m = optimizer.GetModelableMaterial(material.MaterialId);

			if (m != null) {
				AddOrder(optimizer.GetModel().OrderIdForMakeToStock, "0", m, quantity, Neo.Optimization.Common.OrderInformationSource.SafetyStock,
						null, this.planStartDate.AddSeconds(optimizer.GetModel().DetailedScheduleDuration));
			}
		}

		/// <summary>
		/// Returns the per-order shares of var, or null when var was never split. The order follows
		/// Hashtable enumeration, not the order in which shares were added.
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

		/// <summary>
		/// Returns the shares created by DecomposeOrders for this purchase order id, or null when
		/// there are none.
		/// </summary>
		public IOrderDecomposition[] GetPurchaseOrderDecomposition(string purchaseId) {
			ArrayList list = (ArrayList)purchaseOrderDecomposition[purchaseId];
			if (list == null) {
				return null;
			}
			IOrderDecomposition[] oda = new IOrderDecomposition[list.Count];
			list.CopyTo(oda);
			return oda;
		}

		/// <summary>
		/// Returns the shares created by DecomposeOrders for this work order id, or null when there
		/// are none.
		/// </summary>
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
		/// Looks up the transfer from replenisher to consumer in the two-level transferVariables
		/// table.
		/// </summary>
		public Variables.IVariable GetTransferVariable(Variables.IVariable consumer, Variables.IVariable replenisher) {
			return (Variables.IVariable)((Hashtable)transferVariables[consumer])[replenisher];
		}

		/// <summary>
		/// Lists every consumer variable that has an entry in transferVariables, in Hashtable key
		/// order.
		/// </summary>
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
		/// Lists the sources that feed consumer through transfer variables.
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
		/// Start time in seconds of the period recorded for var when its transfer was created.
		/// </summary>
		public int GetRouteVariablePeriodStart(Variables.IVariable var) {
			return ((Variables.Period)this.transferVariablePeriods[var]).StartTime;
		}

		/// <summary>
		/// Phase one builds and solves one model over every material's order shares. Phase two then
		/// works through each "~Dummy-" group. CreateOrderDecompositions must run first because
		/// every later step reads variableDecomposition.
		/// </summary>
		public void DoPegging() {
			CreateOrderDecompositions();
			ILOG.CPLEX.Cplex cplex = Bridge.OptimizerFactory.Cplex;
			Objective o = Bridge.Converter.Optimizer.ObjectiveFunction;
			string companyCode = optimizer.GetModel().CompanyCode;
			string makeToStock = optimizer.GetModel().OrderIdForMakeToStock;
			// The four ...ByMaterial tables are filled only for "~Dummy-" materials and read again
			// in phase two.
			Hashtable replenishersByMaterial = new Hashtable();
			Hashtable consumersByMaterial = new Hashtable();
			Hashtable replenishingOrdersByMaterial = new Hashtable();
			Hashtable consumingOrdersByMaterial = new Hashtable();
			Hashtable ordersByMaterial = new Hashtable();
			DateTime demandStart = optimizer.GetModel().PlanStartDate;
			// Orders are kept only in the window (demandStart, demandEnd], where demandEnd is the
			// plan start plus DetailedScheduleDuration seconds.
			DateTime demandEnd = optimizer.GetModel().PlanStartDate.AddSeconds(optimizer.GetModel().DetailedScheduleDuration);

			foreach (ArrayList list in orderInfo.Values) {
				for (int i = 0; i < list.Count; i++) {
					OrderInfo oi = (OrderInfo)list[i];

					// Safety-stock entries are left out of ordersByMaterial. Only orders dated after
					// plan start and no later than the detailed schedule end are kept, grouped by
					// material.
					if (oi.Source == Neo.Optimization.Common.OrderInformationSource.SafetyStock) {
						continue;
					}
					// The start is excluded and the end included, so an order dated exactly at
					// plan start is not grouped.
					if (oi.OrderDate.CompareTo(demandStart) > 0 && oi.OrderDate.CompareTo(demandEnd) <= 0) {
						ArrayList materialOrders = null;

						if (ordersByMaterial.ContainsKey(oi.Material)) {
							materialOrders = (ArrayList)ordersByMaterial[oi.Material];
						} else {
							materialOrders = new ArrayList();
							ordersByMaterial.Add(oi.Material, materialOrders);
						}
						materialOrders.Add(oi);
					}
				}
			}

			// A fixed order's shares are made in the pass over its product and read in the passes
			// over its inputs, so products go first: demanded goods, then other made goods, then
			// raw materials.
			foreach (Material m in materials.Values.Cast<Material>().OrderBy(x => x is DemandableMaterial ? 0 : x is RawMaterial ? 2 : 1)) {
				VariableDependency[] orders = m.GetReplenishingVariables();
				VariableDependency[] demands = m.GetConsumingVariables();

				ILOG.Concert.INumVar[] orderShares;
				IOrderDecomposition[] decompositions = null;
				// orderIdsByCustomer maps each CustomerId to the distinct order ids found on any
				// split variable of m.
				Hashtable orderIdsByCustomer = new Hashtable();

				// Collects each distinct customer/order pair that has a split on any replenishing
				// or consuming variable of m. orderIdsByCustomer maps CustomerId to its order
				// ids.
				if (orders != null) {
					for (int j = 0; j < orders.Length; j++) {
						decompositions = GetOrderDecomposition(orders[j].Variable);
						if (decompositions == null) {
							continue;
						}
						for (int k = 0; k < decompositions.Length; k++) {
							ArrayList l = null;

							if (orderIdsByCustomer.ContainsKey(decompositions[k].CustomerId)) {
								l = (ArrayList)orderIdsByCustomer[decompositions[k].CustomerId];
							} else {
								l = new ArrayList();
								orderIdsByCustomer.Add(decompositions[k].CustomerId, l);
							}
							if (l.Contains(decompositions[k].OrderId)) {
								continue;
							}
							l.Add(decompositions[k].OrderId);
						}
					}
				}
				if (demands != null) {
					for (int q = 0; q < demands.Length; q++) {
						decompositions = GetOrderDecomposition(demands[q].Variable);
						if (decompositions == null) {
							continue;
						}
						for (int k = 0; k < decompositions.Length; k++) {
							ArrayList l = null;

							if (orderIdsByCustomer.ContainsKey(decompositions[k].CustomerId)) {
								l = (ArrayList)orderIdsByCustomer[decompositions[k].CustomerId];
							} else {
								l = new ArrayList();
								orderIdsByCustomer.Add(decompositions[k].CustomerId, l);
							}
							if (l.Contains(decompositions[k].OrderId)) {
								continue;
							}
							l.Add(decompositions[k].OrderId);
						}
					}
				}
				if ((demands == null || demands.Length == 0) && (orders == null || orders.Length == 0)) {
					// A material with neither consuming nor replenishing variables aborts the
					// whole pegging run.
					throw new InvalidOperationException("Cannot peg material " + m.ID + " because there are no consuming or replenishing variables");
				}
				decompositions = null;
				// Each distinct pair gets its own inventory share, created over the full int range
				// of periods.
				ArrayList inventoryShareList = new ArrayList();
				foreach (string k in orderIdsByCustomer.Keys) {
					ArrayList l = (ArrayList)orderIdsByCustomer[k];

					for (int j = 0; j < l.Count; j++) {
						string orderId = (string)l[j];

						inventoryShareList.Add(new OrderDecomposition(k, orderId, m.GetInventoryVariable().CreateNewVariableBetween(int.MinValue, int.MaxValue)));
					}
				}
				// A material with no pegged order gets no constraints at all and does not add to
				// the objective.
				if (inventoryShareList.Count == 0) {
					continue;
				}
				OrderDecomposition[] inventoryShares = new OrderDecomposition[inventoryShareList.Count];
				inventoryShareList.CopyTo(inventoryShares);
				Hashtable inventorySplit = new Hashtable();

				// Registered so that later steps, SaveOrderDecompositionVariables and the second
				// phase can find the inventory shares of m.
				variableDecomposition.Add(m.GetInventoryVariable(), inventorySplit);
				for (int j = 0; j < inventoryShares.Length; j++) {
					inventorySplit.Add(inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId, inventoryShares[j]);
				}
				// Raw materials also get their supply variable split, using only the pairs found
				// on their replenishing variables.
				if (m is RawMaterial) {
					RawMaterial rm = (RawMaterial)m;
					Variables.TimeBasedVariable supply = rm.GetSupplyVariable();

					orderIdsByCustomer = new Hashtable();
					decompositions = null;
					for (int j = 0; j < orders.Length; j++) {
						decompositions = GetOrderDecomposition(orders[j].Variable);
						if (decompositions == null) {
							continue;
						}
						for (int k = 0; k < decompositions.Length; k++) {
							ArrayList l = null;

							if (orderIdsByCustomer.ContainsKey(decompositions[k].CustomerId)) {
								l = (ArrayList)orderIdsByCustomer[decompositions[k].CustomerId];
							} else {
								l = new ArrayList();
								orderIdsByCustomer.Add(decompositions[k].CustomerId, l);
							}
							if (l.Contains(decompositions[k].OrderId)) {
								continue;
							}
							l.Add(decompositions[k].OrderId);
						}
					}
					Hashtable supplySplit = new Hashtable();

					foreach (string k in orderIdsByCustomer.Keys) {
						ArrayList l = (ArrayList)orderIdsByCustomer[k];

						for (int j = 0; j < l.Count; j++) {
							string orderId = (string)l[j];

							// Each supply share is created with the bounds -1 and int.MaxValue,
							// the same bounds used for allowance shares below.
							supplySplit.Add(k + "#" + orderId, new OrderDecomposition(k, orderId, supply.CreateNewVariableBetween(-1, int.MaxValue)));
						}
					}
					variableDecomposition.Add(supply, supplySplit);
					IOrderDecomposition[] supplyShares = GetOrderDecomposition(supply);

					// For each supply period, the shares starting in that period must add up to
					// the solved supply value, which enters as a constant through GetValue.
					supply.Reset();
					while (supply.HasMoreElements) {
						supply.NextVariable();
						ILOG.Concert.INumVar[] periodShares = new ILOG.Concert.INumVar[supplyShares.Length];

						for (int j = 0; j < periodShares.Length; j++) {
							periodShares[j] = supplyShares[j].Bi.GetVariablesStartingBetween(supply.CurrentTimePeriod(), 0)[0].UnderlyingType;
						}
						cplex.AddEq((double)supply.CurrentVariable().GetValue(), cplex.Sum(periodShares));
					}

					// Unless the material uses quota supplier preference or the order-quantity
					// stock policy, replenishing shares are tied to their totals and supply shares
					// to the supplier shares. Otherwise the replenishing shares are deleted from
					// the model and their split is dropped.
					if (rm.SupplierPreference != Neo.Optimization.Common.SupplierPreferenceType.Quota && rm.StockPolicy != Neo.Optimization.Common.RawMaterialStockPolicy.OrderQuantity) {
						for (int j = 0; j < orders.Length; j++) {
							supply = orders[j].Variable;
							decompositions = GetOrderDecomposition(supply);
							if (decompositions == null) {
								continue;
							}
							supply.Reset();
							while (supply.HasMoreElements) {
								supply.NextVariable();
								ArrayList shareList = new ArrayList();
								Variables.IVariable[] startingShares;

								for (int k = 0; k < decompositions.Length; k++) {
									if (decompositions[k] == null) {
										continue;
									}
									startingShares = decompositions[k].Bi.GetVariablesStartingBetween(supply.CurrentTimePeriod(), 0);
									if (startingShares != null && startingShares.Length > 0) {
										shareList.Add(startingShares[0].UnderlyingType);
									}
								}
								ILOG.Concert.INumVar[] shareArray = new ILOG.Concert.INumVar[shareList.Count];
								shareList.CopyTo(shareArray);
								// Same rule as the supply split: for each replenishing period, the
								// solved total equals the sum of the per-order shares starting
								// then.
								cplex.AddEq((double)supply.CurrentVariable().GetValue(), cplex.Sum(shareArray));
							}
						}
						supply = rm.GetSupplyVariable();
						decompositions = GetOrderDecomposition(supply);
						MaterialSupplier[] suppliers = rm.GetSuppliers();

						// Each order's supply share in a period must be at least that order's
						// supplier shares that start inside the window shifted back by the
						// supplier's lead time.
						for (int j = 0; j < decompositions.Length; j++) {
							supply = decompositions[j].Bi;
							supply.Reset();
							while (supply.HasMoreElements) {
								supply.NextVariable();
								ArrayList sum1 = new ArrayList();

								for (int k = 0; k < suppliers.Length; k++) {
									Variables.TimeBasedVariable supplierShare = ((IOrderDecomposition)((Hashtable)variableDecomposition[suppliers[k].Variable])[decompositions[j].CustomerId + "#" + decompositions[j].OrderId]).Bi;
									// For a period 3600..7200 and a lead time of 600, the window
									// is 3001..6601.
									Variables.IVariable[] supplierSharesInWindow = supplierShare.GetVariablesStartingBetween(supply.CurrentTimePeriod().StartTime -
																 suppliers[k].LeadTime + 1, supply.CurrentTimePeriod().EndTime - suppliers[k].LeadTime + 1);
									if (supplierSharesInWindow != null) {
										for (int l = 0; l < supplierSharesInWindow.Length; l++) {
											sum1.Add(supplierSharesInWindow[l].UnderlyingType);
										}
									}
								}
								ILOG.Concert.INumVar[] sum2 = new ILOG.Concert.INumVar[sum1.Count];
								sum1.CopyTo(sum2);
								cplex.AddGe(supply.CurrentVariable().UnderlyingType, cplex.Sum(sum2));
							}
						}
					} else {
						// The split on replenishing variables is dropped here, so these variables
						// have no shares for the steps further down.
						for (int j = 0; j < orders.Length; j++) {
							supply = orders[j].Variable;
							decompositions = GetOrderDecomposition(supply);
							if (decompositions != null) {
								for (int q = 0; q < decompositions.Length; q++) {
									decompositions[q].Bi.Reset();
									while (decompositions[q].Bi.HasMoreElements) {
										cplex.Delete(decompositions[q].Bi.NextVariable().UnderlyingType);
									}
								}
								variableDecomposition.Remove(supply);
							}
						}
					}
				} else {
					// Made materials: each replenishing period's solved value equals the sum of
					// its per-order shares starting in that period; variables without a split are
					// skipped.
					for (int j = 0; j < orders.Length; j++) {
						Variables.TimeBasedVariable supply = orders[j].Variable;
						IOrderDecomposition[] supplyShares = GetOrderDecomposition(supply);

						if (supplyShares == null) {
							continue;
						}
						supply.Reset();
						while (supply.HasMoreElements) {
							supply.NextVariable();
							ArrayList sum1 = new ArrayList();

							for (int k = 0; k < supplyShares.Length; k++) {
								if (supplyShares[k] == null) {
									continue;
								}
								Variables.IVariable[] startingShares = supplyShares[k].Bi.GetVariablesStartingBetween(supply.CurrentTimePeriod(), 0);
								if (startingShares != null && startingShares.Length > 0) {
									sum1.Add(startingShares[0].UnderlyingType);
								}
							}
							ILOG.Concert.INumVar[] sum2 = new ILOG.Concert.INumVar[sum1.Count];
							sum1.CopyTo(sum2);
							cplex.AddEq((double)supply.CurrentVariable().GetValue(), cplex.Sum(sum2));
						}
					}
				}
				// When m has an allowance variable, each inventory pair gets an allowance share,
				// and every share in every period is added to the objective.
				Variables.TimeBasedVariable allowance = m.GetAllowanceVariable();
				IOrderDecomposition[] allowances = null;

				if (allowance != null) {
					Hashtable allowanceSplit = new Hashtable();

					for (int k = 0; k < inventoryShares.Length; k++) {
						allowanceSplit.Add(inventoryShares[k].CustomerId + "#" + inventoryShares[k].OrderId, new OrderDecomposition(inventoryShares[k].CustomerId, inventoryShares[k].OrderId,
													allowance.CreateNewVariableBetween(-1, int.MaxValue)));
					}
					variableDecomposition.Add(allowance, allowanceSplit);
					allowances = GetOrderDecomposition(allowance);
					allowance.Reset();
					while (allowance.HasMoreElements) {
						allowance.NextVariable();
						for (int k = 0; k < allowances.Length; k++) {
							// The coefficient is (200 * (MaximumInventoryCost + 35) + 5000) * 1.5;
							// with MaximumInventoryCost 10 that is (9000 + 5000) * 1.5 = 21000 per
							// unit.
							o.AddTerm(allowances[k].Bi.GetVariablesStartingBetween(allowance.CurrentTimePeriod(), 0)[0], (200d * (Material.MaximumInventoryCost + 35d) + 5000d) * 1.5);
						}
					}
				}
				// The orders grouped earlier for this material; null when none fell inside the
				// schedule window.
				ArrayList materialOrders = (ArrayList)ordersByMaterial[m];

				if (materialOrders != null) {
					// Creates one share per inventory pair for each fixed order and expected
					// purchase of m; the loop below reads these shares.
					DecomposeOrders(materialOrders, inventoryShares);
					for (int k = 0; k < materialOrders.Count; k++) {
						OrderInfo oi = (OrderInfo)materialOrders[k];

						if (oi.Source != Neo.Optimization.Common.OrderInformationSource.FixedOrder && oi.Source != Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
							// Only fixed orders and expected purchases have shares to constrain;
							// demand orders are handled with the shipments further down.
							continue;
						}
						decompositions = null;
						if (oi.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
							decompositions = GetProductionOrderDecomposition(oi.Id);
						} else {
							decompositions = GetPurchaseOrderDecomposition(oi.Id);
						}
						ArrayList otherShares = new ArrayList();

						for (int j = 0; j < decompositions.Length; j++) {
							otherShares.Add(decompositions[j].Bi.FirstVariable().UnderlyingType);
						}
						orderShares = new ILOG.Concert.INumVar[otherShares.Count];
						double[] costs = null;
						otherShares.CopyTo(orderShares);
						// The order's quantity must be spread exactly over its per-pair shares.
						cplex.AddEq(oi.Quantity, cplex.Sum(orderShares));
						otherShares.Clear();
						// Shares that go to other orders pay m.InventoryCost each. For a
						// make-to-stock order of another customer, shares of different customers
						// are charged; for the company's make-to-stock order nothing is charged;
						// for any other order every pair except its own is charged. For order
						// C1#42 with shares C1#42, C2#7 and 0#MTS, the last two are charged.
						if (string.Equals(oi.OrderId, makeToStock)) {
							if (!oi.CustomerId.Equals(companyCode)) {
								for (int j = 0; j < decompositions.Length; j++) {
									if (decompositions[j].CustomerId.Equals(oi.CustomerId)) {
										continue;
									}
									otherShares.Add(decompositions[j].Bi.FirstVariable());
								}
							}
						} else {
							for (int j = 0; j < decompositions.Length; j++) {
								if (decompositions[j].CustomerId.Equals(oi.CustomerId) && decompositions[j].OrderId.Equals(oi.OrderId)) {
									continue;
								}
								otherShares.Add(decompositions[j].Bi.FirstVariable());
							}
						}
						if (otherShares.Count > 0) {
							costs = new double[otherShares.Count];

							Variables.IVariable[] chargedShares = new Variables.IVariable[otherShares.Count];
							otherShares.CopyTo(chargedShares);
							for (int j = 0; j < costs.Length; j++) {
								costs[j] = m.InventoryCost;
							}
							o.AddArrayTerms(chargedShares, costs);
						}
					}
				}
				// Shipments of demanded and raw materials are split among the customer's demand
				// orders whose date lies in [period start, period end).
				if (m is DemandableMaterial || m is RawMaterial) {
					Demand[] demandArr = m is DemandableMaterial ?
						((DemandableMaterial)m).GetDemands() : ((RawMaterial)m).GetDemands();

					if (demandArr != null) {
						for (int j = 0; j < demandArr.Length; j++) {
							Variables.TimeBasedVariable shipment = demandArr[j].Customer.GetMaterialShipmentVar(m);

							decompositions = GetOrderDecomposition(shipment);
							shipment.Reset();
							while (shipment.HasMoreElements) {
								shipment.NextVariable();
								DateTime st = planStartDate.AddSeconds(shipment.CurrentTimePeriod().StartTime);
								DateTime et = planStartDate.AddSeconds(shipment.CurrentTimePeriod().EndTime);
								ArrayList demandShares = new ArrayList();
								// materialOrders is dereferenced without a null check here, so
								// this step assumes m has at least one order in the window.
								for (int k = 0; k < materialOrders.Count; k++) {
									OrderInfo oi = (OrderInfo)materialOrders[k];

									if (oi.Source != Neo.Optimization.Common.OrderInformationSource.Demand ||
										 st.CompareTo(oi.OrderDate) > 0 || et.CompareTo(oi.OrderDate) <= 0 ||
										 !oi.CustomerId.Equals(demandArr[j].Customer.ID)) {
										continue;
									}
									for (int l = 0; l < decompositions.Length; l++) {
										if (!decompositions[l].OrderId.Equals(oi.OrderId) || !decompositions[l].CustomerId.Equals(oi.CustomerId)) {
											continue;
										}
										Variables.IVariable demandShare = decompositions[l].Bi.GetVariablesStartingBetween(shipment.CurrentTimePeriod(), 0)[0];
										// Each demand share in a shipment period is capped by its
										// order's quantity.
										cplex.AddLe(demandShare.UnderlyingType, oi.Quantity);
										demandShares.Add(demandShare.UnderlyingType);
									}
								}
								if (demandShares.Count > 0) {
									ILOG.Concert.INumVar[] demandShareArray = new ILOG.Concert.INumVar[demandShares.Count];
									demandShares.CopyTo(demandShareArray);
									// The shares found for a period must add up to the solved
									// shipment in that period; periods with no matching order get
									// no constraint.
									cplex.AddEq(shipment.CurrentVariable().GetValue(), cplex.Sum(demandShareArray));
								}
							}
						}
					}
				}
				// replenishersByOrder holds, per order, the replenishing Bi variables at rate 1: the
				// supply split for raw materials, otherwise every replenishing split.
				Hashtable replenishersByOrder = new Hashtable();

				// Raw materials use their supply split, built above, as the only replenisher of
				// each order.
				if (m is RawMaterial) {
					decompositions = GetOrderDecomposition(((RawMaterial)m).GetSupplyVariable());
					for (int j = 0; j < decompositions.Length; j++) {
						ArrayList dependencies = new ArrayList();

						dependencies.Add(new VariableDependency(1, decompositions[j].Bi));
						replenishersByOrder.Add(decompositions[j].CustomerId + "#" + decompositions[j].OrderId, dependencies);
					}
				} else {
					for (int j = 0; j < orders.Length; j++) {
						decompositions = GetOrderDecomposition(orders[j].Variable);
						if (decompositions == null) {
							continue;
						}
						for (int k = 0; k < decompositions.Length; k++) {
							if (decompositions[k] == null) {
								continue;
							}
							if (replenishersByOrder.ContainsKey(decompositions[k].CustomerId + "#" + decompositions[k].OrderId)) {
								ArrayList dependencies = (ArrayList)replenishersByOrder[decompositions[k].CustomerId + "#" + decompositions[k].OrderId];
								dependencies.Add(new VariableDependency(1, decompositions[k].Bi));
							} else {
								ArrayList dependencies = new ArrayList();
								dependencies.Add(new VariableDependency(1, decompositions[k].Bi));
								replenishersByOrder.Add(decompositions[k].CustomerId + "#" + decompositions[k].OrderId, dependencies);
							}
						}
					}
				}
				// consumersByOrder holds, per order, the consuming Bi variables with each
				// dependency's Rate.
				Hashtable consumersByOrder = new Hashtable();

				// Rate is kept with each consumer so that outflows can be scaled by it in the
				// balance below.
				for (int j = 0; j < demands.Length; j++) {
					decompositions = GetOrderDecomposition(demands[j].Variable);
					if (decompositions == null) {
						continue;
					}
					for (int k = 0; k < decompositions.Length; k++) {
						if (decompositions[k] == null) {
							continue;
						}
						if (consumersByOrder.ContainsKey(decompositions[k].CustomerId + "#" + decompositions[k].OrderId)) {
							ArrayList dependencies = (ArrayList)consumersByOrder[decompositions[k].CustomerId + "#" + decompositions[k].OrderId];
							dependencies.Add(new VariableDependency(demands[j].Rate, decompositions[k].Bi));
						} else {
							ArrayList dependencies = new ArrayList();
							dependencies.Add(new VariableDependency(demands[j].Rate, decompositions[k].Bi));
							consumersByOrder.Add(decompositions[k].CustomerId + "#" + decompositions[k].OrderId, dependencies);
						}
					}
				}
				// Allowance shares keyed by pair so that each inventory share can find its own.
				Hashtable allowanceByOrder = null;

				if (allowance != null) {
					allowances = GetOrderDecomposition(allowance);
					allowanceByOrder = new Hashtable();
					for (int j = 0; j < allowances.Length; j++) {
						allowanceByOrder.Add(allowances[j].CustomerId + "#" + allowances[j].OrderId, allowances[j].Bi);
					}
				}
				// A fresh continuous variable per pair holds that order's part of the opening
				// stock; together they must equal TotalStockBetween(0, 0).
				Hashtable openingStockByOrder = new Hashtable();
				for (int j = 0; j < inventoryShares.Length; j++) {
					if (inventoryShares[j] == null) {
						continue;
					}
					openingStockByOrder.Add(inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId, new Variables.ContinuousVariable());
				}
				if (openingStockByOrder.Values.Count > 0) {
					Variables.IVariable[] openingStock = new Variables.IVariable[openingStockByOrder.Values.Count];
					openingStockByOrder.Values.CopyTo(openingStock, 0);
					ILOG.Concert.INumVar[] openingStockVars = new ILOG.Concert.INumVar[openingStock.Length];
					for (int j = 0; j < openingStockVars.Length; j++) {
						openingStockVars[j] = openingStock[j].UnderlyingType;
					}
					cplex.AddEq(m.TotalStockBetween(0, 0), cplex.Sum(openingStockVars));
				}
				// Fixed orders and expected purchases of m in the window; each one later adds a
				// single inflow to the period that contains it.
				ArrayList replenishingOrderList = new ArrayList();

				if (materialOrders != null) {
					for (int j = 0; j < materialOrders.Count; j++) {
						OrderInfo oi = (OrderInfo)materialOrders[j];

						if (oi.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder || oi.Source == Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
							replenishingOrderList.Add(oi);
						}
					}
				}
				// Fixed orders that use m as an input, narrowed to those with an order date in the
				// same (demandStart, demandEnd] window.
				OrderInfo[] consumingOrders = GetFixedOrdersConsumingMaterial(m);
				ArrayList consumingOrderList = new ArrayList();

				if (consumingOrders != null) {
					for (int j = 0; j < consumingOrders.Length; j++) {
						OrderInfo oi = consumingOrders[j];

						if (oi.Source != Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
							continue;
						}
						if (oi.OrderDate.CompareTo(demandStart) <= 0) {
							continue;
						}
						if (oi.OrderDate.CompareTo(demandEnd) > 0) {
							continue;
						}
						consumingOrderList.Add(oi);
					}
				}
				ArrayList inventoryTerms = new ArrayList();
				ArrayList inventoryCosts = new ArrayList();
				OrderInfo[] replenishingOrders = null;
				OrderInfo[] consumingOrderArray = null;
				Hashtable replenishersOfOrders = null;
				Hashtable consumersOfOrders = null;
				Hashtable allowancesOfOrders = null;

				// For "~Dummy-" materials the per-order replenishers, consumers, allowances and
				// orders are stored so that the second phase can build transfers from them.
				if (m.ID.IndexOf("~Dummy-") != -1) {
					replenishersOfOrders = new Hashtable();
					replenishersByMaterial.Add(m, replenishersOfOrders);
					consumersOfOrders = new Hashtable();
					consumersByMaterial.Add(m, consumersOfOrders);
					allowancesOfOrders = new Hashtable();
					replenishingOrders = new OrderInfo[replenishingOrderList.Count];
					replenishingOrderList.CopyTo(replenishingOrders);
					replenishingOrdersByMaterial.Add(m, replenishingOrders);
					consumingOrderArray = new OrderInfo[consumingOrderList.Count];
					consumingOrderList.CopyTo(consumingOrderArray);
					consumingOrdersByMaterial.Add(m, consumingOrderArray);
				}
				// Each pair gets its own inventory balance. The pending lists are copied per pair
				// so that removing an order for one pair leaves the others unaffected.
				for (int j = 0; j < inventoryShares.Length; j++) {
					if (inventoryShares[j] == null) {
						continue;
					}
					ArrayList pendingReplenishingOrders = new ArrayList();
					pendingReplenishingOrders.AddRange(replenishingOrderList);
					ArrayList pendingConsumingOrders = new ArrayList();
					pendingConsumingOrders.AddRange(consumingOrderList);
					Variables.TimeBasedVariable inventoryShare = inventoryShares[j].Bi;
					Variables.TimeBasedVariable allowanceShares = null;
					if (allowanceByOrder != null) {
						allowanceShares = (Variables.TimeBasedVariable)allowanceByOrder[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];
					}
					ArrayList dependencyList = (ArrayList)replenishersByOrder[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];
					VariableDependency[] replenishers = null;
					if (dependencyList != null) {
						replenishers = new VariableDependency[dependencyList.Count];
						dependencyList.CopyTo(replenishers);
					}
					dependencyList = (ArrayList)consumersByOrder[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];
					VariableDependency[] consumers = null;
					if (dependencyList != null) {
						consumers = new VariableDependency[dependencyList.Count];
						dependencyList.CopyTo(consumers);
					}
					// Moves the share to its first period; that period's inventory equals the
					// opening share, plus the allowance share when one starts there.
					inventoryShare.FirstVariable();
					if (allowanceShares != null) {
						Variables.IVariable[] allowanceStarting = allowanceShares.GetVariablesStartingBetween(inventoryShare.CurrentTimePeriod(), 0);
						Variables.IVariable openingShare = (Variables.IVariable)openingStockByOrder[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];

						if (allowanceStarting != null && allowanceStarting.Length > 0) {
							cplex.AddEq(cplex.Sum(openingShare.UnderlyingType, allowanceStarting[0].UnderlyingType),
										   inventoryShare.CurrentVariable().UnderlyingType);
						} else {
							cplex.AddEq(openingShare.UnderlyingType, inventoryShare.CurrentVariable().UnderlyingType);
						}
					} else {
						Variables.IVariable openingShare = (Variables.IVariable)openingStockByOrder[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];

						cplex.AddEq(openingShare.UnderlyingType, inventoryShare.CurrentVariable().UnderlyingType);
					}
					if (m.ID.IndexOf("~Dummy-") != -1) {
						replenishersOfOrders.Add(inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId, replenishers);
						consumersOfOrders.Add(inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId, consumers);
						allowancesOfOrders.Add(inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId, allowanceShares);
					}

					// Holding cost is charged for every pair except the company make-to-stock one,
					// at InventoryCost per hour of period length; with InventoryCost 7.2, an 1800
					// s period gives 3.6.
					if (!inventoryShares[j].CustomerId.Equals(companyCode) || !inventoryShares[j].OrderId.Equals(makeToStock)) {
						inventoryTerms.Add(inventoryShare.CurrentVariable());
						inventoryCosts.Add(m.InventoryCost * inventoryShare.CurrentTimePeriod().Length / 3600d);
					}
					// Each step links inventory cv1 at the start of period cvp to cv2 at its end:
					// cv2 = cv1 + inflows - outflows + allowance, written below with negative
					// inflow coefficients so the allowance equals the sum.
					while (inventoryShare.HasMoreElements) {
						Variables.IVariable cv1 = inventoryShare.CurrentVariable();
						Variables.Period cvp = inventoryShare.CurrentTimePeriod();
						Variables.IVariable cv2 = inventoryShare.NextVariable();

						if (!inventoryShares[j].CustomerId.Equals(companyCode) || !inventoryShares[j].OrderId.Equals(makeToStock)) {
							inventoryTerms.Add(cv2);
							inventoryCosts.Add(m.InventoryCost * cvp.Length / 3600d);
						}
						ArrayList inflowVars = new ArrayList();
						ArrayList inflowRates = new ArrayList();
						ArrayList orderInflowVars = new ArrayList();
						ArrayList orderInflowRates = new ArrayList();
						ArrayList orderOutflowVars = new ArrayList();
						ArrayList outflowVars = new ArrayList();
						ArrayList outflowRates = new ArrayList();
						ArrayList orderOutflowRates = new ArrayList();
						if (replenishers != null) {
							for (int k = 0; k < replenishers.Length; k++) {
								// Replenishers that end within the period add to stock. Made
								// materials lose the scrap share: with ScrapRate 0.1 and
								// ScaleFactor 1 the coefficient is -0.9.
								Variables.IVariable[] ending = replenishers[k].Variable.GetVariablesEndingBetween(cvp.StartTime, cvp.EndTime);

								if (ending == null)
									continue;
								for (int l = 0; l < ending.Length; l++) {

									inflowVars.Add(ending[l].UnderlyingType);
									if (m is SemiOrFinishedMaterial) {
										inflowRates.Add(-1d * (1d - ((SemiOrFinishedMaterial)m).ScrapRate) / m.ScaleFactor);
									} else {
										inflowRates.Add(-1d / m.ScaleFactor);
									}
								}
							}
						}
						// The index advances only when no order is removed, because Remove shifts
						// the next order into slot l.
						for (int l = 0; l < pendingReplenishingOrders.Count;) {
							OrderInfo order = (OrderInfo)pendingReplenishingOrders[l];
							IOrderDecomposition[] orderDecompositions = null;
							DateTime orderTime = new DateTime();
							if (order.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
								ModelData.PlannedProductionOrder plannedOrder = optimizer.GetPlannedOrder(order.Id);
								orderTime = planStartDate.AddSeconds(plannedOrder.OperationEndTime);
							} else if (order.Source == Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
								orderTime = order.OrderDate;
							}
							// The window is (start, end] in whole seconds; an order ending exactly
							// at a period's start is counted in the previous period.
							DateTime periodStart = planStartDate.AddSeconds(cvp.StartTime + 1);
							DateTime periodEnd = planStartDate.AddSeconds(cvp.EndTime);
							// A matching order adds its pair's share once, then leaves the pending
							// list so later periods skip it.
							if (orderTime.CompareTo(periodStart) >= 0 && orderTime.CompareTo(periodEnd) <= 0) {
								orderDecompositions = null;
								if (order.Source == Neo.Optimization.Common.OrderInformationSource.FixedOrder) {
									orderDecompositions = GetProductionOrderDecomposition(order.Id);
								} else {
									orderDecompositions = GetPurchaseOrderDecomposition(order.Id);
								}
								for (int k = 0; k < orderDecompositions.Length; k++) {
									if (orderDecompositions[k].OrderId.Equals(inventoryShares[j].OrderId) && orderDecompositions[k].CustomerId.Equals(inventoryShares[j].CustomerId)) {
										orderInflowVars.Add(orderDecompositions[k].Bi.FirstVariable().UnderlyingType);
										orderInflowRates.Add(-1 / (double)m.ScaleFactor);
									}
								}
								pendingReplenishingOrders.Remove(order);
								continue;
							}
							l++;
						}
						if (consumers != null) {
							for (int l = 0; l < consumers.Length; l++) {
								// Consumers that start within the period draw stock at their
								// dependency Rate divided by ScaleFactor.
								Variables.IVariable[] starting = consumers[l].Variable.GetVariablesStartingBetween(cvp.StartTime, cvp.EndTime);
								if (starting == null) {
									continue;
								}
								for (int q = 0; q < starting.Length; q++) {
									outflowVars.Add(starting[q].UnderlyingType);
									outflowRates.Add(consumers[l].Rate / (double)m.ScaleFactor);
								}
							}
						}

						// A consuming fixed order is counted in the first period whose start is no
						// later than the operation start and whose last second is no earlier than
						// the order date; as with replenishing orders, l advances only when
						// nothing is removed.
						for (int l = 0; l < pendingConsumingOrders.Count;) {
							OrderInfo consumingOrder = (OrderInfo)pendingConsumingOrders[l];
							ModelData.PlannedProductionOrder plannedOrder = optimizer.GetPlannedOrder(consumingOrder.Id);
							DateTime periodStart = planStartDate.AddSeconds(cvp.StartTime);
							DateTime periodEnd = planStartDate.AddSeconds(cvp.EndTime - 1);
							DateTime operationStart = planStartDate.AddSeconds(plannedOrder.OperationStartTime);
							if (operationStart.CompareTo(periodStart) < 0 || consumingOrder.OrderDate.CompareTo(periodEnd) > 0) {
								l++;
							} else {
								IOrderDecomposition[] orderDecompositions = GetProductionOrderDecomposition(consumingOrder.Id);
								double inputQuantity = 1;
								if (m.ID.IndexOf("~Dummy-") == -1) {
									// inputQuantity is the quantity of m in the operation version
									// valid at the period start. It stays 1 for "~Dummy-" materials or
									// when no version matches. Versions with a negative
									// ValidityEndTime are ignored.
									ModelData.Operation[] versions = optimizer.GetOperation(plannedOrder.OperationId);
									// Only the first version valid at the period start is
									// searched, and only for the first input matching m.
									for (int k = 0; k < versions.Length; k++) {
										if (versions[k].ValidityEndTime < 0) {
											continue;
										}
										DateTime validFrom = planStartDate.AddSeconds(versions[k].ValidityStartTime);
										DateTime validTo = planStartDate.AddSeconds(versions[k].ValidityEndTime);

										if (periodStart.CompareTo(validFrom) >= 0 && periodStart.CompareTo(validTo) < 0) {
											for (int v = 0; v < versions[k].OperationInputMaterials.Length; v++) {
												if (versions[k].OperationInputMaterials[v].MaterialId.Equals(m.ID)) {
													inputQuantity = versions[k].OperationInputMaterials[v].Quantity;
													break;
												}
											}
											break;
										}
									}
								}
								for (int k = 0; k < orderDecompositions.Length; k++) {
									if (orderDecompositions[k].OrderId.Equals(inventoryShares[j].OrderId) && orderDecompositions[k].CustomerId.Equals(inventoryShares[j].CustomerId)) {
										orderOutflowVars.Add(orderDecompositions[k].Bi.FirstVariable().UnderlyingType);
										// The order's share draws inputQuantity units per unit;
										// for example quantity 2.5 with ScaleFactor 10 gives 0.25.
										orderOutflowRates.Add(inputQuantity / (double)m.ScaleFactor);
									}
								}
								pendingConsumingOrders.Remove(consumingOrder);
							}
						}
						// Generic flows fill the front of each array, and the order flows follow
						// at the offset of their count, so variables and coefficients stay paired.
						ILOG.Concert.INumVar[] inflows = new ILOG.Concert.INumVar[inflowVars.Count + orderInflowVars.Count];
						inflowVars.CopyTo(inflows);
						double[] inflowCoefs = new double[inflowRates.Count + orderInflowRates.Count];
						inflowRates.CopyTo(inflowCoefs);
						orderInflowVars.CopyTo(inflows, inflowVars.Count);
						orderInflowRates.CopyTo(inflowCoefs, inflowRates.Count);
						ILOG.Concert.INumVar[] outflows = new ILOG.Concert.INumVar[outflowVars.Count + orderOutflowVars.Count];
						outflowVars.CopyTo(outflows);
						double[] outflowCoefs = new double[outflowRates.Count + orderOutflowRates.Count];
						outflowRates.CopyTo(outflowCoefs);
						orderOutflowVars.CopyTo(outflows, outflowVars.Count);
						orderOutflowRates.CopyTo(outflowCoefs, outflowRates.Count);
						Variables.IVariable[] allowanceStarting = null;
						if (allowanceShares != null) {
							allowanceStarting = allowanceShares.GetVariablesStartingBetween(inventoryShare.CurrentTimePeriod(), 0);
						}
						if (allowanceStarting != null && allowanceStarting.Length != 0) {
							cplex.AddEq(allowanceStarting[0].UnderlyingType, cplex.Sum(cv2.UnderlyingType, cplex.Prod(-1, cv1.UnderlyingType),
										  cplex.ScalProd(inflows, inflowCoefs), cplex.ScalProd(outflows, outflowCoefs)));
						} else {
							cplex.AddEq(0, cplex.Sum(cv2.UnderlyingType, cplex.Prod(-1, cv1.UnderlyingType), cplex.ScalProd(inflows, inflowCoefs), cplex.ScalProd(outflows, outflowCoefs)));
						}
						// Outflows in a period may not exceed the stock at the period start, less
						// any allowance share starting then.
						if (outflows.Length > 0) {
							allowanceStarting = null;
							if (allowanceShares != null) {
								allowanceStarting = allowanceShares.GetVariablesStartingBetween(inventoryShare.CurrentTimePeriod(), 0);
							}
							if (allowanceStarting == null || allowanceStarting.Length == 0) {
								cplex.AddLe(cplex.ScalProd(outflows, outflowCoefs), cv1.UnderlyingType);
							} else {
								cplex.AddLe(cplex.ScalProd(outflows, outflowCoefs), cplex.Sum(cv1.UnderlyingType,
												   cplex.Prod(-1, allowanceStarting[0].UnderlyingType)));
							}
						}
					}
				}
				// Holding-cost terms for all pairs of m enter the objective in one call.
				Variables.IVariable[] inventoryTermArray = new Variables.IVariable[inventoryTerms.Count];
				inventoryTerms.CopyTo(inventoryTermArray);
				double[] inventoryCostArray = new double[inventoryCosts.Count];
				inventoryCosts.CopyTo(inventoryCostArray);
				o.AddArrayTerms(inventoryTermArray, inventoryCostArray);
			}
			// The first phase solves here; SaveOrderDecompositionVariables copies the solved
			// values so that the second phase can read them with GetValue after the solver is
			// replaced.
			o.Construct();
			cplex.Solve();
			SaveOrderDecompositionVariables();
			Hashtable consumingOperations = new Hashtable();
			Hashtable producingOperations = new Hashtable();
			// Fills the producing and consuming operation tables for "~Dummy-" materials and
			// returns the "~Dummy-" outputs still to process.
			ArrayList dummyMaterials = ConstructMaterialOperationTables(consumingOperations, producingOperations);
			// Second phase. Each pass takes one connected group of "~Dummy-" materials and solves
			// a fresh model for the transfers of that group. The head is always in the group, so
			// dummyMaterials shrinks on every pass and the loop ends.
			while (dummyMaterials.Count > 0) {
				SemiOrFinishedMaterial head = (SemiOrFinishedMaterial)dummyMaterials[0];
				SemiOrFinishedMaterial[] group = ExploreGraph(head, consumingOperations, producingOperations);
				for (int i = 0; i < group.Length; i++) {
					if (dummyMaterials.Contains(group[i])) {
						dummyMaterials.Remove(group[i]);
					}
				}
				// Each group gets a new solver and objective; InitializeSolver ends the previous
				// solver, so only values already copied survive.
				InitializeSolver();
				cplex = Bridge.OptimizerFactory.Cplex;
				Bridge.Converter.Optimizer.ObjectiveFunction = new Objective();
				o = Bridge.Converter.Optimizer.ObjectiveFunction;
				ArrayList solvedVariables = new ArrayList();
				for (int i = 0; i < group.Length; i++) {
					IOrderDecomposition[] inventoryShares = GetOrderDecomposition(group[i].GetInventoryVariable());
					Hashtable replenisherTable = (Hashtable)replenishersByMaterial[group[i]];
					Hashtable consumerTable = (Hashtable)consumersByMaterial[group[i]];
					Hashtable allowanceSplit = new Hashtable();
					// Phase two replaces the first-phase allowance split with new shares for this
					// group.
					for (int j = 0; j < inventoryShares.Length; j++) {
						allowanceSplit.Add(inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId, new OrderDecomposition(inventoryShares[j].CustomerId, inventoryShares[j].OrderId,
											 group[i].GetAllowanceVariable().CreateNewVariableBetween(-1, int.MaxValue)));
					}
					variableDecomposition.Remove(group[i].GetAllowanceVariable());
					variableDecomposition.Add(group[i].GetAllowanceVariable(), allowanceSplit);
					IOrderDecomposition[] allowanceShares = GetOrderDecomposition(group[i].GetAllowanceVariable());
					group[i].GetAllowanceVariable().Reset();
					while (group[i].GetAllowanceVariable().HasMoreElements) {
						group[i].GetAllowanceVariable().NextVariable();
						for (int j = 0; j < allowanceShares.Length; j++) {
							Variables.IVariable allowanceShare = allowanceShares[j].Bi.GetVariablesStartingBetween(group[i].GetAllowanceVariable().CurrentTimePeriod(), 0)[0];

							// Coefficient (200 * (MaximumInventoryCost + 35) + 10000) * 2.5; with
							// MaximumInventoryCost 10 that is 19000 * 2.5 = 47500 per unit.
							o.AddTerm(allowanceShare, (200d * (Material.MaximumInventoryCost + 35d) + 10000d) * 2.5);
							solvedVariables.Add(allowanceShare);
						}
					}
					allowanceShares = null;
					OrderInfo[] replenishingOrders = (OrderInfo[])replenishingOrdersByMaterial[group[i]];
					OrderInfo[] consumingOrders = (OrderInfo[])consumingOrdersByMaterial[group[i]];
					for (int j = 0; j < inventoryShares.Length; j++) {
						VariableDependency[] replenishers = (VariableDependency[])replenisherTable[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];
						VariableDependency[] consumers = (VariableDependency[])consumerTable[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId];
						Variables.TimeBasedVariable orderAllowance = ((IOrderDecomposition)allowanceSplit[inventoryShares[j].CustomerId + "#" + inventoryShares[j].OrderId]).Bi;

						// Skips periods that start before time zero, so the opening value passed
						// on is the first inventory period at or after plan start.
						inventoryShares[j].Bi.FirstVariable();
						while (inventoryShares[j].Bi.CurrentTimePeriod().StartTime < 0) {
							inventoryShares[j].Bi.NextVariable();
						}
						// holdingCost is inventory cost per second, and zero for the company make-to-stock
						// order. For example, InventoryCost 7.2 gives 0.002, so a 3600 s wait
						// costs 7.2 per unit.
						double holdingCost = inventoryShares[j].CustomerId.Equals(companyCode) && inventoryShares[j].OrderId.Equals(makeToStock) ? 0 : group[i].InventoryCost / 3600d;
						Hashtable transfers = CreateTransferVariables(inventoryShares[j].CustomerId, inventoryShares[j].OrderId, inventoryShares[j].Bi.CurrentVariable(), inventoryShares[j].Bi.CurrentTimePeriod(), holdingCost, replenishers, consumers, orderAllowance, o, replenishingOrders, consumingOrders);
						// What a source hands out through its transfers may not exceed its value:
						// a constant when solved, otherwise its own variable, which then also has
						// to be copied back.
						foreach (Variables.IVariable replenisher in transfers.Keys) {
							ArrayList transfersOut = (ArrayList)transfers[replenisher];
							solvedVariables.AddRange(transfersOut);
							ILOG.Concert.INumVar[] transferVars = new ILOG.Concert.INumVar[transfersOut.Count];
							for (int k = 0; k < transferVars.Length; k++) {
								transferVars[k] = ((Variables.IVariable)transfersOut[k]).UnderlyingType;
							}
							if (replenisher.IsValueAssigned) {
								cplex.AddGe(replenisher.GetValue(), cplex.Sum(transferVars));
							} else {
								cplex.AddGe(replenisher.UnderlyingType, cplex.Sum(transferVars));
								solvedVariables.Add(replenisher);
							}
						}
						// Each consumer period that received transfers must be covered exactly by
						// the sum of the transfers coming into it.
						if (consumers != null) {
							for (int k = 0; k < consumers.Length; k++) {
								Variables.TimeBasedVariable consumer = consumers[k].Variable;

								consumer.Reset();
								while (consumer.HasMoreElements) {
									consumer.NextVariable();
									if (!transferVariables.ContainsKey(consumer.CurrentVariable())) {
										continue;
									}
									transfers = (Hashtable)transferVariables[consumer.CurrentVariable()];
									ArrayList transfersIn = new ArrayList();
									foreach (Variables.IVariable vr in transfers.Values) {
										transfersIn.Add(vr);
									}
									ILOG.Concert.INumVar[] transferInVars = new ILOG.Concert.INumVar[transfersIn.Count];
									for (int l = 0; l < transferInVars.Length; l++) {
										transferInVars[l] = ((Variables.IVariable)transfersIn[l]).UnderlyingType;
									}
									cplex.AddEq(consumer.CurrentVariable().GetValue(), cplex.Sum(transferInVars));
								}
							}
						}
					}
				}
				o.Construct();
				// If the first solve fails it retries once with the parameters set below; the
				// return of the second call is not checked.
				if (!cplex.Solve()) {
					cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.TiLim, Math.Pow(10, 75));
					cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.MIPEmphasis, 0);
					cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.EpGap, 0.99);
					cplex.Solve();
				}
				// Copies the solved values into the variables, because the next pass ends this
				// solver.
				foreach (Variables.IVariable v in solvedVariables) {
					v.CopyAssignedValue();
				}
			}
		}

		/// <summary>
		/// Ends the current solver and clears the shared objective, then reads the factory property
		/// again and configures the instance it returns from the model's CplexParameters.
		/// </summary>
		private void InitializeSolver() {
			int compression;

			Bridge.Converter.Optimizer.ObjectiveFunction = null;
			Bridge.OptimizerFactory.Cplex.End();
			Bridge.OptimizerFactory.Cplex = null;
			ILOG.CPLEX.Cplex cplex = Bridge.OptimizerFactory.Cplex;
			cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.TiLim, 30);
			// Node file setting 3 when temporary file compression is on, otherwise 2.
			compression = (optimizer.GetModel()).CplexParameters.UseTempFileCompression ? 3 : 2;
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.NodeFileInd, compression);
			cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.WorkMem, optimizer.GetModel().CplexParameters.MaxMemoryLimit);
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.Threads, optimizer.GetModel().CplexParameters.NumberOfCPUs);
			cplex.SetParam(ILOG.CPLEX.Cplex.StringParam.WorkDir, optimizer.GetModel().CplexParameters.TempFilePath);
			int emphasis = 0;
			// Maps Balanced to 0, Feasibility to 1 and any other emphasis to 2.
			if (optimizer.GetModel().CplexParameters.MipEmphasis == Neo.SharedLibrary.Configuration.SolverEmphasis.Balanced) {
				emphasis = 0;
			} else if (optimizer.GetModel().CplexParameters.MipEmphasis == Neo.SharedLibrary.Configuration.SolverEmphasis.Feasibility) {
				emphasis = 1;
			} else {
				emphasis = 2;
			}
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.MIPEmphasis, emphasis);
			cplex.SetParam(ILOG.CPLEX.Cplex.DoubleParam.EpInt, optimizer.GetModel().CplexParameters.IntegralityTolerance);
			cplex.SetParam(ILOG.CPLEX.Cplex.IntParam.MIPDisplay, 0);
		}

		/// <summary>
		/// Copies the first-phase solution into every split that DoPegging built: inventory,
		/// allowance (except on "~Dummy-" materials), supply or replenishing, shipment, and the
		/// fixed and purchase order shares.
		/// </summary>
		private void SaveOrderDecompositionVariables() {
			Variables.TimeBasedVariable tbv;

			foreach (Material m in materials.Values) {
				tbv = m.GetInventoryVariable();
				IOrderDecomposition[] inventoryShares = GetOrderDecomposition(tbv);

				for (int j = 0; j < inventoryShares.Length; j++) {
					inventoryShares[j].Bi.CopyAssignedValues();
				}
				if (m.ID.IndexOf("~Dummy-") == -1) {
					tbv = m.GetAllowanceVariable();
					if (tbv != null) {
						IOrderDecomposition[] decompositions = GetOrderDecomposition(tbv);

						for (int j = 0; j < decompositions.Length; j++) {
							decompositions[j].Bi.CopyAssignedValues();
						}
					}
				}
				if (m is Neo.Optimization.ModelComponents.RawMaterial) {
					Neo.Optimization.ModelComponents.RawMaterial rMaterial = (Neo.Optimization.ModelComponents.RawMaterial)m;
					tbv = rMaterial.GetSupplyVariable();
					IOrderDecomposition[] decompositions = GetOrderDecomposition(tbv);

					for (int j = 0; j < decompositions.Length; j++) {
						decompositions[j].Bi.CopyAssignedValues();
					}
					// Mirrors the condition in DoPegging, because the other branch there removed
					// these splits.
					if (rMaterial.SupplierPreference != Neo.Optimization.Common.SupplierPreferenceType.Quota && rMaterial.StockPolicy != Neo.Optimization.Common.RawMaterialStockPolicy.OrderQuantity) {
						VariableDependency[] replenishing = rMaterial.GetReplenishingVariables();

						for (int j = 0; j < replenishing.Length; j++) {
							decompositions = GetOrderDecomposition(replenishing[j].Variable);
							for (int k = 0; k < decompositions.Length; k++) {
								decompositions[k].Bi.CopyAssignedValues();
							}
						}
					}
				} else {
					VariableDependency[] replenishing = m.GetReplenishingVariables();

					for (int j = 0; j < replenishing.Length; j++) {
						IOrderDecomposition[] decompositions = GetOrderDecomposition(replenishing[j].Variable);

						for (int k = 0; k < decompositions.Length; k++) {
							decompositions[k].Bi.CopyAssignedValues();
						}
					}
				}
				if (m is Neo.Optimization.ModelComponents.RawMaterial || m is Neo.Optimization.ModelComponents.DemandableMaterial) {
					Demand[] demandArr = m is Neo.Optimization.ModelComponents.DemandableMaterial ? ((DemandableMaterial)m).GetDemands() : ((RawMaterial)m).GetDemands();

					if (demandArr != null) {
						for (int j = 0; j < demandArr.Length; j++) {
							tbv = demandArr[j].Customer.GetMaterialShipmentVar(m);

							IOrderDecomposition[] decompositions = GetOrderDecomposition(tbv);

							for (int k = 0; k < decompositions.Length; k++) {
								decompositions[k].Bi.CopyAssignedValues();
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
		/// materials, replenishing maps each one to the operations producing it and consuming to
		/// those consuming it. Returns the distinct "~Dummy-" output materials, which seed the
		/// second phase.
		/// </summary>
		private ArrayList ConstructMaterialOperationTables(Hashtable consuming, Hashtable replenishing) {
			// Both lists are checked with Contains before adding, so each material or operation
			// appears only once even when it is shared by several modes or workbenches.
			ArrayList dummyOutputs = new ArrayList();
			ArrayList operationList = new ArrayList();

			foreach (Workbench w in optimizer.GetModelableWorkbenches()) {
				foreach (IMode m in w.GetModes()) {
					Operation[] modeOperations = m.SetupGroup.GetOperations();
					for (int i = 0; i < modeOperations.Length; i++) {
						if (!operationList.Contains(modeOperations[i])) {
							operationList.Add(modeOperations[i]);
						}
					}
				}
			}
			Operation[] operations = new Operation[operationList.Count];
			operationList.CopyTo(operations);
			for (int i = 0; i < operations.Length; i++) {
				if (operations[i].OutputMaterial.ID.IndexOf("~Dummy-") != -1) {
					if (!dummyOutputs.Contains(operations[i].OutputMaterial)) {
						dummyOutputs.Add(operations[i].OutputMaterial);
					}
					ArrayList materialOperations = null;

					if (replenishing.ContainsKey(operations[i].OutputMaterial)) {
						materialOperations = (ArrayList)replenishing[operations[i].OutputMaterial];
					} else {
						materialOperations = new ArrayList();
						replenishing.Add(operations[i].OutputMaterial, materialOperations);
					}
					materialOperations.Add(operations[i]);
				}
				// Inputs are checked for every operation, so a non-dummy output can still list as
				// consumers the "~Dummy-" inputs it uses.
				MaterialInput[] inputs = operations[i].GetInputMaterials();

				for (int j = 0; j < inputs.Length; j++) {
					if (inputs[j].Material.ID.IndexOf("~Dummy-") != -1) {
						ArrayList materialOperations = null;
						if (consuming.ContainsKey(inputs[j].Material)) {
							materialOperations = (ArrayList)consuming[inputs[j].Material];
						} else {
							materialOperations = new ArrayList();
							consuming.Add(inputs[j].Material, materialOperations);
						}
						materialOperations.Add(operations[i]);
					}
				}
			}
			return dummyOutputs;
		}

		/// <summary>
		/// Returns head plus every "~Dummy-" material reachable through operations that produce or
		/// consume one, in depth-first order.
		/// </summary>
		private SemiOrFinishedMaterial[] ExploreGraph(SemiOrFinishedMaterial head, Hashtable consuming, Hashtable replenishing) {
			ArrayList group = new ArrayList();

			group.Add(head);
			ExploreNode(head, group, consuming, replenishing);
			SemiOrFinishedMaterial[] arr = new SemiOrFinishedMaterial[group.Count];
			group.CopyTo(arr);
			return arr;
		}

		/// <summary>
		/// The explored list also serves as the visited set, so each material is entered at most
		/// once and cycles in the operation graph end the recursion.
		/// </summary>
		private void ExploreNode(SemiOrFinishedMaterial m, ArrayList explored, Hashtable consuming, Hashtable replenishing) {
			ArrayList consumers = (ArrayList)consuming[m];
			ArrayList replenishers = (ArrayList)replenishing[m];

			// From a dummy material, the walk follows consuming operations forward to their dummy
			// outputs.
			if (consumers != null && m.ID.IndexOf("~Dummy-") != -1) {
				for (int i = 0; i < consumers.Count; i++) {
					Operation operation = (Operation)consumers[i];

					if (explored.Contains(operation.OutputMaterial)) {
						continue;
					}
					if (operation.OutputMaterial.ID.IndexOf("~Dummy-") == -1) {
						continue;
					}
					explored.Add(operation.OutputMaterial);
					ExploreNode((SemiOrFinishedMaterial)operation.OutputMaterial, explored, consuming, replenishing);
				}
			}
			// It then follows producing operations back to their dummy inputs.
			if (replenishers != null && m.ID.IndexOf("~Dummy-") != -1) {
				for (int i = 0; i < replenishers.Count; i++) {
					Operation operation = (Operation)replenishers[i];
					MaterialInput[] inputMaterial = operation.GetInputMaterials();

					for (int j = 0; j < inputMaterial.Length; j++) {
						if (explored.Contains(inputMaterial[j].Material)) {
							continue;
						}
						if (inputMaterial[j].Material.ID.IndexOf("~Dummy-") == -1) {
							continue;
						}
						explored.Add(inputMaterial[j].Material);
						ExploreNode((SemiOrFinishedMaterial)inputMaterial[j].Material, explored, consuming, replenishing);
					}
				}
			}
		}

		/// <summary>
		/// Returns the fixed orders whose operation version valid at the operation start lists m as
		/// an input with a validity that overlaps [0, DetailedScheduleDuration]; returns null when
		/// there are none.
		/// </summary>
		private OrderInfo[] GetFixedOrdersConsumingMaterial(Material m) {
			IDictionaryEnumerator it = orderInfo.GetEnumerator();
			it.Reset();

			ArrayList consuming = new ArrayList();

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
						// Only the first version whose validity contains the operation start is
						// examined; the break below stops the search after it.
						if (ops[j].ValidityStartTime <= po.OperationStartTime && ops[j].ValidityEndTime >= po.OperationStartTime) {
							// The converter leaves null inputs on an operation whose only inputs
							// were "~Dummy-" materials.
							for (int k = 0; ops[j].OperationInputMaterials != null && k < ops[j].OperationInputMaterials.Length; k++) {
								if (m.ID.Equals(ops[j].OperationInputMaterials[k].MaterialId)) {
									Variables.Period validity = new Variables.Period(ops[j].OperationInputMaterials[k].ValidityStartTime, ops[j].OperationInputMaterials[k].ValidityEndTime);

									validity = validity.Intersection(new Variables.Period(0, optimizer.GetModel().DetailedScheduleDuration));
									if (validity != null) {
										consuming.Add(oi);
										break;
									}
								}
							}
							break;
						}
					}
				}
			}
			if (0 == consuming.Count) {
				return null;
			}
			OrderInfo[] ret = new OrderInfo[consuming.Count];
			consuming.CopyTo(ret);
			return ret;
		}

		/// <summary>
		/// Builds the transfer variables for one pair. Sources are the opening inventory i0,
		/// positive replenisher periods ending by the consumer's start, the allowance period
		/// following the consumer's start, and fixed replenishing orders finishing by then. Each
		/// cost-bearing transfer costs nic per second of waiting; for example a replenisher ending
		/// at 3600 feeding a consumer starting at 10800 with nic 0.002 adds 7200 * 0.002 = 14.4 per
		/// unit. Returns each source with its list of outgoing transfers.
		/// </summary>
		private Hashtable CreateTransferVariables(string customerId, string orderId, Variables.IVariable i0, Variables.Period i0Period, double nic,
												  VariableDependency[] rVar, VariableDependency[] cVar, Variables.TimeBasedVariable allowance, Objective o,
												  OrderInfo[] replenishingOrders, OrderInfo[] consumingOrders) {
			Hashtable transfersByReplenisher = new Hashtable(), consumerTransfers;
			ArrayList openingTransfers = null;

			// The opening inventory acts as a source only when its solved value is positive.
			if (i0.GetValue() > 0) {
				openingTransfers = new ArrayList();
				transfersByReplenisher.Add(i0, openingTransfers);
			}
			if (cVar != null) {
				for (int i = 0; i < cVar.Length; i++) {
					Variables.TimeBasedVariable tbv = cVar[i].Variable;

					tbv.Reset();
					while (tbv.HasMoreElements) {
						tbv.NextVariable();
						// Consumer periods with no positive solved value need no supply and get no
						// transfers.
						if (tbv.CurrentVariable().GetValue() <= 0) {
							continue;
						}
						if (!transferVariablePeriods.ContainsKey(tbv.CurrentVariable())) {
							transferVariablePeriods.Add(tbv.CurrentVariable(), tbv.CurrentTimePeriod());
						}
						if (transferVariables.ContainsKey(tbv.CurrentVariable())) {
							consumerTransfers = (Hashtable)transferVariables[tbv.CurrentVariable()];
						} else {
							consumerTransfers = new Hashtable();
							transferVariables.Add(tbv.CurrentVariable(), consumerTransfers);
						}
						if (i0.GetValue() > 0) {
							Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

							// Stock taken from the opening inventory waits from time zero, so its
							// cost is nic times the consumer's start.
							o.AddTerm(cv, nic * tbv.CurrentTimePeriod().StartTime);
							consumerTransfers.Add(i0, cv);
							openingTransfers.Add(cv);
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
									if (rTbv.CurrentVariable().GetValue() <= 0) {
										continue;
									}
									//consumer period ends before replenishment period starts.
									if (rTbv.CurrentTimePeriod().EndTime > tbv.CurrentTimePeriod().StartTime) {
										break;
									}
									Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

									o.AddTerm(cv, nic * (tbv.CurrentTimePeriod().StartTime - rTbv.CurrentTimePeriod().EndTime));
									consumerTransfers.Add(rTbv.CurrentVariable(), cv);
									ArrayList replenisherTransfers = null;

									if (transfersByReplenisher.ContainsKey(rTbv.CurrentVariable())) {
										replenisherTransfers = (ArrayList)transfersByReplenisher[rTbv.CurrentVariable()];
									} else {
										replenisherTransfers = new ArrayList();
										transfersByReplenisher.Add(rTbv.CurrentVariable(), replenisherTransfers);
									}
									replenisherTransfers.Add(cv);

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
								// Allowance links have no cost; the allowance period following the
								// one that contains the consumer's start is used as the source.
								if (allowance.CurrentTimePeriod().StartTime <= tbv.CurrentTimePeriod().StartTime &&
									 allowance.CurrentTimePeriod().EndTime > tbv.CurrentTimePeriod().StartTime) {
									allowance.NextVariable();
									Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

									consumerTransfers.Add(allowance.CurrentVariable(), cv);
									ArrayList replenisherTransfers = null;
									if (transfersByReplenisher.ContainsKey(allowance.CurrentVariable())) {
										replenisherTransfers = (ArrayList)transfersByReplenisher[allowance.CurrentVariable()];
									} else {
										replenisherTransfers = new ArrayList();
										transfersByReplenisher.Add(allowance.CurrentVariable(), replenisherTransfers);
									}
									replenisherTransfers.Add(cv);
									if (!transferVariablePeriods.ContainsKey(allowance.CurrentVariable())) {
										transferVariablePeriods.Add(allowance.CurrentVariable(), allowance.CurrentTimePeriod());
									}
									break;
								}
							}
						}
						// Fixed orders producing this material feed the consumer when their
						// positive share for this pair ends no later than the consumer's start.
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
											consumerTransfers.Add(ods[l].Bi.FirstVariable(), cv);
											ArrayList replenisherTransfers = null;
											if (transfersByReplenisher.ContainsKey(ods[l].Bi.FirstVariable())) {
												replenisherTransfers = (ArrayList)transfersByReplenisher[ods[l].Bi.FirstVariable()];
											} else {
												replenisherTransfers = new ArrayList();
												transfersByReplenisher.Add(ods[l].Bi.FirstVariable(), replenisherTransfers);
											}
											replenisherTransfers.Add(cv);
											if (!transferVariablePeriods.ContainsKey(ods[l].Bi.FirstVariable())) {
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
			// Fixed orders that consume this material become consumers themselves, keyed by their
			// share's first variable, and are fed in the same way as consumer periods but measured
			// from the operation start.
			if (consumingOrders != null) {
				for (int i = 0; i < consumingOrders.Length; i++) {
					IOrderDecomposition[] ods = GetProductionOrderDecomposition(consumingOrders[i].Id);
					ModelData.PlannedProductionOrder order = optimizer.GetPlannedOrder(consumingOrders[i].Id);

					for (int l = 0; l < ods.Length; l++) {
						if (ods[l].CustomerId.Equals(customerId) && ods[l].OrderId.Equals(orderId)) {
							if (ods[l].Bi.FirstVariable().GetValue() <= 0) {
								continue;
							}
							Hashtable orderTransfers = new Hashtable();
							transferVariables.Add(ods[l].Bi.FirstVariable(), orderTransfers);
							if (!transferVariablePeriods.ContainsKey(ods[l].Bi.FirstVariable())) {
								transferVariablePeriods.Add(ods[l].Bi.FirstVariable(), new Variables.Period(order.OperationStartTime >= 0 ? order.OperationStartTime : 0, order.OperationEndTime));
							}
							if (i0.GetValue() > 0) {
								Variables.ContinuousVariable cv = new Variables.ContinuousVariable();

								// The waiting time here runs from zero to the order's operation
								// start.
								o.AddTerm(cv, nic * order.OperationStartTime);
								orderTransfers.Add(i0, cv);
								openingTransfers.Add(cv);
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
										orderTransfers.Add(rTbv.CurrentVariable(), cv);
										ArrayList replenisherTransfers = null;
										if (transfersByReplenisher.ContainsKey(rTbv.CurrentVariable())) {
											replenisherTransfers = (ArrayList)transfersByReplenisher[rTbv.CurrentVariable()];
										} else {
											replenisherTransfers = new ArrayList();
											transfersByReplenisher.Add(rTbv.CurrentVariable(), replenisherTransfers);
										}
										replenisherTransfers.Add(cv);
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

										orderTransfers.Add(allowance.CurrentVariable(), cv);
										ArrayList replenisherTransfers = null;

										if (transfersByReplenisher.ContainsKey(allowance.CurrentVariable())) {
											replenisherTransfers = (ArrayList)transfersByReplenisher[allowance.CurrentVariable()];
										} else {
											replenisherTransfers = new ArrayList();
											transfersByReplenisher.Add(allowance.CurrentVariable(), replenisherTransfers);
										}
										replenisherTransfers.Add(cv);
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
												orderTransfers.Add(ods2[k].Bi.FirstVariable(), cv);
												ArrayList replenisherTransfers = null;

												if (transfersByReplenisher.ContainsKey(ods2[k].Bi.FirstVariable())) {
													replenisherTransfers = (ArrayList)transfersByReplenisher[ods2[k].Bi.FirstVariable()];
												} else {
													replenisherTransfers = new ArrayList();
													transfersByReplenisher.Add(ods2[k].Bi.FirstVariable(), replenisherTransfers);
												}
												replenisherTransfers.Add(cv);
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
			return transfersByReplenisher;
		}

		/// <summary>
		/// For each fixed order and expected purchase, creates one share per pair in toDecomp on a
		/// single one-second period [t, t + 1], where t is the whole seconds from plan start to the
		/// order date; an order 90.7 s after start gets the period 90..91. The variable type is
		/// copied from the first share.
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
					// Keyed by OrderInfo.Id; a second order with the same Id would make Add throw.
					productionOrderDecomposition.Add(oi.Id, arr);
				} else if (oi.Source == Neo.Optimization.Common.OrderInformationSource.ExpectedPurchase) {
					purchaseOrderDecomposition.Add(oi.Id, arr);
				}
			}
		}

		/// <summary>
		/// Collects the node's product and, through a stack walk over route nodes that have
		/// children, the Out material of the first child of each such node. Each material is then
		/// split for the order unless processed already has its "material#customer#order" key, and
		/// the walk recurses into every sub node.
		/// </summary>
		private void DecomposeVariables(Bridge.Converter.GraphComponents.IProductionNode node, OrderInfo o, DateTime date, Hashtable processed) {
			Hashtable splitMaterials = new Hashtable();
			splitMaterials.Add(node.ProductId, materials[node.ProductId]);

			if (node.RouteGraph != null && node.RouteGraph.Length > 0) {
				Stack s = new Stack();

				for (int i = 0; i < node.RouteGraph.Length; i++) {
					if (node.RouteGraph[i].Children != null && node.RouteGraph[i].Children.Length > 0) {
						s.Push(node.RouteGraph[i]);
					}
				}
				while (s.Count > 0) {
					Bridge.Converter.GraphComponents.Node routeNode = (Bridge.Converter.GraphComponents.Node)s.Pop();
					Bridge.Converter.GraphComponents.Node[] outputs = routeNode.Children;

					if (!splitMaterials.ContainsKey(outputs[0].Out)) {
						splitMaterials.Add(outputs[0].Out, materials[outputs[0].Out]);
					}
					for (int i = 0; i < outputs.Length; i++) {
						Bridge.Converter.GraphComponents.Node[] routeState = outputs[i].Children;

						if (routeState != null && routeState.Length > 0) {
							s.Push(outputs[i]);
						}
					}
				}
			}
			Material[] materialArray = new Material[splitMaterials.Count];
			splitMaterials.Values.CopyTo(materialArray, 0);
			for (int i = 0; i < materialArray.Length; i++) {
				// Ids without an entry in materials give null here and are skipped.
				if (materialArray[i] != null) {
					if (!processed.ContainsKey(materialArray[i].ID + "#" + o.CustomerId + "#" + o.OrderId)) {
						processed.Add(materialArray[i].ID + "#" + o.CustomerId + "#" + o.OrderId, null);
						ProcessMaterial(materialArray[i], date, o.CustomerId, o.OrderId);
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
		/// Gives each chosen variable of m a share for the pair, bounded from -1 up to date as
		/// seconds from plan start. The company make-to-stock pair and demandable materials split
		/// both consuming and replenishing variables; other pairs split only replenishing ones.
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
				Hashtable split = (Hashtable)variableDecomposition[var[i]];

				// A variable that already has a share for this pair keeps it.
				if (split != null && split.ContainsKey(customerId + "#" + orderId)) {
					continue;
				}
				TimeSpan ts = date - this.planStartDate;
				// Whole seconds from plan start, with fractions dropped; 1 day 2 split 3 min 4 s gives
				// 93784.
				int seconds = ts.Days * 24 * 3600 + ts.Hours * 3600 + ts.Minutes * 60 + ts.Seconds;
				Variables.TimeBasedVariable tbv = var[i].CreateNewVariableBetween(-1, seconds);
				// When CreateNewVariableBetween returns null, no share is recorded and the
				// variable stays unsplit for this pair.
				if (tbv != null) {
					if (split == null) {
						split = new Hashtable();
						variableDecomposition.Add(var[i], split);
					}
					OrderDecomposition od = new OrderDecomposition(customerId, orderId, tbv);
					split.Add(customerId + "#" + od.OrderId, od);
				}
			}
		}

		/// <summary>
		/// First splits every material for customer "0" and the make-to-stock order, up to one
		/// second past the schedule end. For a customer-based schedule it then splits, for each
		/// order, the materials of its production graph node, or just the ordered material when the
		/// graph has no node for it.
		/// </summary>
		private void CreateOrderDecompositions() {
			Hashtable processed = new Hashtable();
			IDictionaryEnumerator d = materials.GetEnumerator();

			d.Reset();
			while (d.MoveNext()) {
				Material m = (Material)d.Value;

				// Marks the make-to-stock pair as done so that DecomposeVariables does not split
				// these materials again for it.
				processed.Add(m.ID + "#0#" + optimizer.GetModel().OrderIdForMakeToStock, null);
				ProcessMaterial(m, this.optimizer.GetModel().PlanStartDate.AddSeconds(optimizer.GetModel().DetailedScheduleDuration + 1),
								"0",
								optimizer.GetModel().OrderIdForMakeToStock);
			}
			if (optimizer.GetModel().IsCustomerBasedSchedule) {
				IDictionaryEnumerator e = orderInfo.GetEnumerator();
				e.Reset();
				while (e.MoveNext()) {
					ArrayList al = (ArrayList)orderInfo[e.Key];
					OrderInfo[] orders = new OrderInfo[al.Count];
					al.CopyTo(orders);
					// orders[0] exists because AddOrder never stores an empty list.
					DateTime latestDate = orders[0].OrderDate;
					// All entries of one order share the latest date among them; with entries on
					// day 3 and day 5, every share for that order runs up to day 5.
					for (int i = 0; i < orders.Length; i++) {
						if (orders[i].OrderDate.CompareTo(latestDate) > 0) {
							latestDate = orders[i].OrderDate;
						}
					}
					for (int i = 0; i < orders.Length; i++) {
						Bridge.Converter.GraphComponents.IProductionNode n = graph.FindNode(orders[i].Material.ID);

						if (n != null) {
							DecomposeVariables(n, orders[i], latestDate, processed);
						} else {
							if (!processed.ContainsKey(orders[i].Material.ID + "#" + orders[i].CustomerId + "#" + orders[i].OrderId)) {
								processed.Add(orders[i].Material.ID + "#" + orders[i].CustomerId + "#" + orders[i].OrderId, null);
								ProcessMaterial(orders[i].Material, latestDate, orders[i].CustomerId, orders[i].OrderId);
							}
						}
					}
				}
			}
		}

		#region Helper Classes

		/// <summary>
		/// Holds one registered order line: source, material, quantity, pair, the work or purchase
		/// order id in Id, and its date.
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
		/// One order's share of a variable: the customer and order pair, and the TimeBasedVariable
		/// that carries its quantity.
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
