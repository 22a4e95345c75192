/*
 * Validates the optimizer's input data and, when the results allow, passes it to DataConverter.
 * CheckData runs a fixed sequence of checks: fixed production orders, data filtering, routes,
 * workstations, materials, operations, route-graph cycles and finally producibility. Each check
 * reports through optimizer.AddWarningAndError and raises the shared warningFound or errorFound
 * flag. Several steps also change the data in place: they reorder route details, mark operations
 * with their in-process product, adjust stocks and expected purchases for fixed orders, raise
 * workstation time scales and fill missing suppliers with the system supplier. Route and operation
 * data are turned into Graph objects, and their combination is stored on the optimizer before the
 * producibility walk.
 */
using System;
using System.Collections;

using ILOG.Concert;
using ILOG.CPLEX;
using Microsoft.Practices.EnterpriseLibrary.Logging;

using MideVio.Neo.ModelData;
using MideVio.Neo.SharedLibrary;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.Bridge.Converter.GraphComponents;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
    using Common = MideVio.Neo.SharedLibrary.Common;
    /// <summary>
    /// This class is responsible for validating the both the completeness
    /// and the consistency of input data.
    /// </summary>
    public class DataValidator
    {
        /// <summary>
        /// Reference to the Optimizer object, inside which both the validator and the converter objects reside.
        /// </summary>
        private Optimizer optimizer;

        /// <summary>
        /// Record indicating that a data integrity warning has occured.
        /// </summary>
        private bool warningFound = false;

        /// <summary>
        /// Record indicating that a deadly data integrity error has occured.
        /// </summary>
        private bool errorFound = false;

        /// <summary>
        /// Constructor. Takes the Optimizer object as the input.
        /// </summary>
        /// <param name="o">Parent <code>Optimizer</code> object.</param>
        public DataValidator(Optimizer o)
        {
            // All checks read and update data through this reference, and CheckData later hands
            // the same optimizer to DataConverter.
            optimizer = o;
        }

        /// <summary>
        /// Main method of the <code>DataValidator</code> class. It invokes the other methods
        /// in the appropraite order in order to check the validity and consistency of data.
        /// </summary>
        /// <param name="stopOnWarning">Indicates whether the data processor is supposed to stop in case of any warning or only an error.</param>
        /// <returns>Returns <code>true</code> if no error has occured, <code>false</code> otherwise.</returns>
        public bool CheckData(bool stopOnWarning)
        {
            AppMessage message = StringResources.Optimizer_DataValidator_WorkorderCheckBegins;
            Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);

            // ******** Check production orders
            Hashtable workorders = ProcessOrders();

            // Filter master data tables
            optimizer.FilterData();

            // Return if there are no materials in the data 
            Material[] mat = optimizer.GetMaterials();
            // Fixed orders are processed before FilterData, so their stock and setup-group updates
            // are applied before filtering. The material list is checked only after filtering. An
            // empty or missing list ends validation with false without setting errorFound or
            // recording an alert, so the caller gets the same result as for an error.
            if (mat == null || mat.Length == 0)
            {
                message = StringResources.Optimizer_DataValidator_NoNeedForProduction;
                Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
                return false;
            }

            // ******** Check routes
            message = StringResources.Optimizer_DataValidator_RouteCheckBegins;
            Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
            // SortRoutes must run before ConstructRouteGraphs. It writes each route's details back
            // in predecessor-successor order and passes routes with no details to DeleteRoute, and
            // the graph building later reads details by position. Its result holds only the
            // operations no route refers to. It is null when there are no operations at all.
            Graph routeGraph1 = SortRoutes();

            // ******** Check workstations
            message = StringResources.Optimizer_DataValidator_WorkstationCheckBegins;
            Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
            // Runs after ProcessOrders, which may already have set a machine's CurrentSetupGroupId
            // from an order that finished at or before plan start. The UseCurrentState check in
            // CheckWorkstations sees those updated values.
            CheckWorkstations();

            // ******** Check materials
            message = StringResources.Optimizer_DataValidator_MaterialCheckBegins;
            Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
            LocationLink[] links = optimizer.GetLocationLinks();
            if (links == null)
                CheckMaterial(false);
            else
                CheckMaterial(true);

            // ******** Check operations
            message = StringResources.Optimizer_DataValidator_OperationCheckBegins;
            Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
            // CheckOperations runs after CheckWorkstations. A TimeScale it raises for
            // integer-quantity materials is therefore not checked again by the positive-time-scale
            // rule there.
            CheckOperations();

            // ******** Graphical analysis of processes
            Graph routeGraph2 = ConstructRouteGraphs();
            // A cycle found here sets errorFound, and that in turn skips the producibility check
            // below.
            if (routeGraph2 != null)
                CheckCyclicRoutes(routeGraph2);
            // When SortRoutes returned null (no operations), only the route graph is stored.
            // Otherwise the standalone-operation nodes are combined with it. The graph is stored
            // before CheckProducibility calls PrepareProductionGraph.
            Graph combined = routeGraph1 == null ? routeGraph2 : routeGraph1.CombineGraphs(routeGraph2);
            optimizer.SetRouteGraph(combined);

            // ******** Check the producibility of high-level materials
            if (!errorFound)
            {
                message = StringResources.Optimizer_DataValidator_ProducabilityCheckBegins;
                Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
                // Producibility is checked only when no error has been found so far. The findings
                // it records through its own flags are only warnings, so it cannot change the
                // return value.
                CheckProducibility();
            }

            // Warn the user if a warning was found
            if (warningFound)
            {
                message = StringResources.Optimizer_DataValidator_WarningFound;
                Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Warning, "OptimizerConverter", null);
            }
            // Warn the user if an error was found
            if (errorFound)
            {
                // The warning and error summaries are independent, so one run can log both.
                message = StringResources.Optimizer_DataValidator_ErrorFound;
                Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Error, "OptimizerConverter", null);
            }

            // ******** Convert the data
            if (!errorFound)
                if (!stopOnWarning || !warningFound)
                {
                    // Conversion runs only when there is no error and, if stopOnWarning is set, no
                    // warning either. Example: with stopOnWarning true and a warning but no error,
                    // nothing is converted, yet the method still returns true. A true result
                    // therefore does not by itself mean DataConverter ran.
                    message = StringResources.Optimizer_DataValidator_DataConverterStarts;
                    Common.WriteLog(optimizer.GetModel().ContextInfo, message.Message, "NeoRequestProcessorLog", 0, message.MessageCode, Severity.Information, "OptimizerConverter", null);
                    // The table from ProcessOrders is passed on unchanged. It maps a machine id to
                    // a SortedList from start time to the orders starting then, and it is null
                    // when orders are not fixed or there are none.
                    DataConverter converter = new DataConverter(optimizer, workorders);
                    converter.ConvertData();
                }

            // Only errors decide the result; warnings never change it.
            return !errorFound;
        }

        /// <summary>
        /// Finds data integrity problems related with the routes, such as circularities in route definitions,
        /// or ambiguity in the sequencing of the operations that the route definitions produce.
        /// </summary>
        /// <returns>The route details of each route are re-ordered based on the predecessor-successor relationship,
        /// and the operations they refer to are checked for definitions. The returned graph holds a node for each
        /// operation that is not referred to by any route.</returns>
        private Graph SortRoutes()
        {
            // visited collects every operation id already looked up, first in the route pass and
            // then in the operation pass. Ids still absent after the route pass are the operations
            // that no route refers to.
            Hashtable visited = new Hashtable();
            AppMessage message = null;

            // Check each route whether they form a cycle or not
            Route[] routes = optimizer.GetRoutes();
            for (int i = 0; i < routes.Length; i++)
                if (routes[i].RouteDetails == null || routes[i].RouteDetails.Length == 0)
                {
                    // A route with no details is a warning. It is passed to DeleteRoute and is not
                    // ordered or checked any further, but the loop keeps walking the array it
                    // fetched at the start.
                    message = StringResources.Optimizer_DataValidator_NoRouteDetails(routes[i].RouteId);
                    optimizer.AddWarningAndError(message, routes[i].RouteId, DataIntegrityAlertSourceType.Route, AlertSeverityType.Medium);
                    warningFound = true;
                    optimizer.DeleteRoute(routes[i].RouteId);
                }
                else
                {
                    // Ordering starts from the first detail as given and grows the chain at both
                    // ends. sortedO always holds a contiguous chain in which each detail's
                    // OperationIdAfter equals the next detail's OperationIdBefore.
                    ArrayList sortedO = new ArrayList(routes[i].RouteDetails.Length);
                    sortedO.Add(routes[i].RouteDetails[0]);
                    int operationCount = 1;
                    int iterationCount = 0;
                    // Each outer pass scans every detail once and attaches any detail that extends
                    // the front or the back of the chain. Passes are capped at n² for n details,
                    // and a chain that never takes in all details uses up the cap. Example: for
                    // details [B→C, A→B], the first pass finds A→B at j=1. Its OperationIdAfter B
                    // equals the front's OperationIdBefore, so it is prepended, the count reaches
                    // 2 and the result is [A→B, B→C].
                    while (operationCount < routes[i].RouteDetails.Length && iterationCount++ <= Math.Pow(routes[i].RouteDetails.Length, 2))
                        for (int j = 0; j < routes[i].RouteDetails.Length; j++)
                        {
                            // firstR and lastR are read again for each j, so a detail attached at
                            // one j becomes the new front or back for the next j in the same pass.
                            RouteDetail firstR = (RouteDetail)sortedO[0];
                            RouteDetail lastR = (RouteDetail)sortedO[sortedO.Count - 1];
                            if (firstR.OperationIdBefore.Equals(routes[i].RouteDetails[j].OperationIdAfter))
                            {
                                sortedO.Insert(0, routes[i].RouteDetails[j]);
                                operationCount++;
                            }

                            if (lastR.OperationIdAfter.Equals(routes[i].RouteDetails[j].OperationIdBefore))
                            {
                                sortedO.Add(routes[i].RouteDetails[j]);
                                operationCount++;
                            }
                        }
                    // Only using up the pass cap counts as an invalid sequence. The partial chain
                    // still replaces RouteDetails below, so later steps see only the details that
                    // were linked.
                    if (iterationCount > Math.Pow(routes[i].RouteDetails.Length, 2))
                    {
                        message = StringResources.Optimizer_DataValidator_InvalidRouteSequence(routes[i].RouteId);
                        optimizer.AddWarningAndError(message, routes[i].RouteId, DataIntegrityAlertSourceType.Route, AlertSeverityType.High);
                        errorFound = true;
                    }
                        // The ordered chain is written back to the route's RouteDetails, and the
                        // graph building in ConstructRouteGraphs reads details by position.
                        RouteDetail[] newO = new RouteDetail[sortedO.Count];
                        sortedO.CopyTo(newO, 0);
                        routes[i].RouteDetails = newO;

                        // Each operation on the ordered route is looked up once across all routes:
                        // every OperationIdBefore, and the final OperationIdAfter below. A missing
                        // definition is an error attributed to the first route that names the
                        // operation.
                        for (int j = 0; j < newO.Length; j++)
                            if (!visited.ContainsKey(newO[j].OperationIdBefore))
                            {
                                visited.Add(newO[j].OperationIdBefore, null);
                                Operation[] before = optimizer.GetOperation(newO[j].OperationIdBefore);
                                if (before == null)
                                {
                                    message = StringResources.Optimizer_DataValidator_MissingOperationDefinitionFromRoutes(routes[i].RouteId, newO[j].OperationIdBefore);
                                    optimizer.AddWarningAndError(message, routes[i].RouteId, DataIntegrityAlertSourceType.Route, AlertSeverityType.High);
                                    errorFound = true;
                                }
                            }
                        // The route's final operation appears only as the last OperationIdAfter,
                        // so it is checked separately from the loop above.
                        if (!visited.ContainsKey(newO[newO.Length - 1].OperationIdAfter))
                        {
                            visited.Add(newO[newO.Length - 1].OperationIdAfter, null);
                            Operation[] after = optimizer.GetOperation(newO[newO.Length - 1].OperationIdAfter);
                            if (after == null)
                            {
                                message = StringResources.Optimizer_DataValidator_MissingOperationDefinitionFromRoutes(routes[i].RouteId, newO[newO.Length - 1].OperationIdAfter);
                                optimizer.AddWarningAndError(message, routes[i].RouteId, DataIntegrityAlertSourceType.Route, AlertSeverityType.High);
                                errorFound = true;
                            }
                        }
                        // The route's last operation is the one that yields the product. All of
                        // its definitions get InProcessProduct set to their ProductId, and that is
                        // the field UpdateExpectedStocks reads to find the output material.
                        // Earlier operations on the route are not changed here.
                        Operation[] ops = optimizer.GetOperation(routes[i].RouteDetails[routes[i].RouteDetails.Length - 1].OperationIdAfter);
                        if (ops != null)
                            for (int j = 0; j < ops.Length; j++)
                                ops[j].InProcessProduct = ops[j].ProductId;
                }

            // Check each operation 
            Operation[] allOps = optimizer.GetOperations();
            // With no operations there is nothing to schedule. An error is recorded and null is
            // returned, and CheckData then uses the route graph alone.
            if (allOps == null || allOps.Length == 0)
            {
                message = StringResources.Optimizer_DataValidator_NoOperationDefinition;
                optimizer.AddWarningAndError(message, null, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                errorFound = true;
                return null;
            }

            Graph routeGraph = new Graph();
            for (int i = 0; i < allOps.Length; i++)
            {
                // opsDef holds every definition of this operation id. Each one is compared with
                // the next, and a pair overlaps when the next one starts before the current one
                // ends. Example: [0, 3600) followed by a definition starting at 1800 is an error,
                // while one starting at 3600 is not. At the last index opsDef[j + 1] throws
                // IndexOutOfRangeException, and the empty catch absorbs it.
                Operation[] opsDef = optimizer.GetOperation(allOps[i].OperationId);
                for (int j = 0; j < opsDef.Length; j++)
                    try
                    {
                        if (opsDef[j + 1].ValidityStartTime < opsDef[j].ValidityEndTime)
                        {
                            message = StringResources.Optimizer_DataValidator_IntersectingOpDefinitions(opsDef[j].OperationId, GetDate(opsDef[j].ValidityStartTime), GetDate(opsDef[j].ValidityEndTime), GetDate(opsDef[j + 1].ValidityStartTime), GetDate(opsDef[j + 1].ValidityEndTime));
                            optimizer.AddWarningAndError(message, opsDef[j].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                            errorFound = true;
                        }
                    }
                    catch (System.IndexOutOfRangeException) { }

                // An operation that no route reached becomes a standalone node whose definitions
                // produce their own ProductId. If its last definition ends before plan start (end
                // < 0), the operation is passed to DeleteOperation instead. Otherwise the node's
                // Limit runs from 0 to that end, and the id is marked visited so the node is added
                // only once.
                if(!visited.ContainsKey(allOps[i].OperationId))
                {
                    for (int j = 0; j < opsDef.Length; j++)
                        opsDef[j].InProcessProduct = opsDef[j].ProductId;
                    if (opsDef[opsDef.Length - 1].ValidityEndTime < 0)
                        optimizer.DeleteOperation(opsDef[opsDef.Length - 1].OperationId);
                    else
                    {
                        Node node = new Node(allOps[i].OperationId);
                        node.Limit = new Period(0, opsDef[opsDef.Length - 1].ValidityEndTime);
                        routeGraph.AddNode(node);
                        visited.Add(allOps[i].OperationId, null);
                    }
                }
            }
            return routeGraph;
        }


        /// <summary>
        /// Updates the expected net of a material after the detailed schedule.
        /// </summary>
        /// <param name="op">The operation</param>
        /// <param name="qty">Produced/consumed quantity</param>
        /// <param name="startTime">Time of removing the consumed inputs from stock</param>
        /// <param name="endTime">Time of adding the output to stock</param>
        private void UpdateExpectedStocks(Operation op, double qty, int startTime, int endTime)
        {
            // Output is added only when InProcessProduct names a material that exists. inputs is
            // filled below by position, so inputs[z] always belongs to OperationInputMaterials[z].
            Material material = op.InProcessProduct == null ? null : optimizer.GetMaterial(op.InProcessProduct);
            Material[] inputs = op.OperationInputMaterials == null ? null : new Material[op.OperationInputMaterials.Length];

            // Output timing follows endTime, counted in seconds from PlanStartDate. An order
            // finished at or before plan start adds qty straight to CurrentStockQty. A later
            // finish is appended as an ExpectedPurchase on that date. Example: endTime 7200 with
            // qty 50 adds a purchase of 50 dated two hours after plan start.
            if (material != null)
                if(endTime <= 0)
                    material.CurrentStockQty += qty;
                else
                {
                    // The purchase array is rebuilt one element longer, with the earlier entries
                    // copied first so they keep their order. A material without purchases gets a
                    // one-element array.
                    ExpectedPurchase[] prcs = new ExpectedPurchase[material.ExpectedPurchases != null ? material.ExpectedPurchases.Length + 1 : 1];
                    if (material.ExpectedPurchases != null)
                        System.Array.Copy(material.ExpectedPurchases, prcs, prcs.Length - 1);
                    prcs[prcs.Length - 1] = new ExpectedPurchase();
                    prcs[prcs.Length - 1].ExpectedDate = optimizer.GetModel().PlanStartDate.AddSeconds(endTime);
                    prcs[prcs.Length - 1].ExpectedQuantity = qty;
                    prcs[prcs.Length - 1].CustomerId = "~Optimization.SC";
                    material.ExpectedPurchases = prcs;
                }

            if (inputs != null && inputs.Length > 0)
            {
                for (int z = 0; z < inputs.Length; z++)
                    inputs[z] = optimizer.GetMaterial(op.OperationInputMaterials[z].MaterialId);
                // Inputs follow startTime the same way. If consumption happens at or before plan
                // start, CurrentStockQty is reduced directly, and it can go negative, which
                // CheckMaterial later flags as a warning. If consumption happens after plan start,
                // each input gets a dated entry instead.
                if (startTime <= 0)
                {
                    for (int z = 0; z < inputs.Length; z++)
                    {
                        Period opPeriod = new Period(op.OperationInputMaterials[z].ValidityStartTime, op.OperationInputMaterials[z].ValidityEndTime);
                        Period opDefPeriod = new Period(op.ValidityStartTime, op.ValidityEndTime);
                        // An input whose validity does not overlap the definition's validity is
                        // not consumed. Example: qty 10 with input Quantity 2.5 removes 25 from
                        // stock.
                        // An input with no material definition is reported by CheckOperations.
                        if (inputs[z] == null || opPeriod.Intersection(opDefPeriod) == null) continue;
                        inputs[z].CurrentStockQty -= qty * op.OperationInputMaterials[z].Quantity;
                    }
                }
                else
                {
                    // Each input with a material and an overlapping validity gets its own purchase
                    // array, extended by one entry in the same way as for the output above.
                    for (int z = 0; z < inputs.Length; z++)
                    {
                        Period opPeriod = new Period(op.OperationInputMaterials[z].ValidityStartTime, op.OperationInputMaterials[z].ValidityEndTime);
                        Period opDefPeriod = new Period(op.ValidityStartTime, op.ValidityEndTime);
                        if (inputs[z] == null || opPeriod.Intersection(opDefPeriod) == null) continue;
                        ExpectedPurchase[] prcs = new ExpectedPurchase[inputs[z].ExpectedPurchases != null ? inputs[z].ExpectedPurchases.Length + 1 : 1];
                        if (inputs[z].ExpectedPurchases != null)
                            System.Array.Copy(inputs[z].ExpectedPurchases, prcs, prcs.Length - 1);
                        prcs[prcs.Length - 1] = new ExpectedPurchase();
                        prcs[prcs.Length - 1].ExpectedDate = optimizer.GetModel().PlanStartDate.AddSeconds(startTime);
                        // Consumption after plan start is recorded as an expected purchase with a
                        // negative quantity, dated at the order's start.
                        prcs[prcs.Length - 1].ExpectedQuantity = -qty * op.OperationInputMaterials[z].Quantity;
                        prcs[prcs.Length - 1].CustomerId = "~Optimization.SC";
                        inputs[z].ExpectedPurchases = prcs;
                    }
                }
            }
        }
        /// <summary>
        /// Analyzes <code>WorkMasterOrder</code> table for data errors.
        /// </summary>
        /// <returns>Times when setup is required for a given machine are found for each machine by checking each work order. This is used to resolve conflicts
        /// due to setups. All workorders are checked against the operation definitions. Resources, operations and workstations referred are verified.</returns>
        private Hashtable ProcessOrders()
        {
            PlannedProductionOrder[] work = optimizer.GetPlannedOrders();
            // When there are no planned orders, or the model does not fix production orders,
            // nothing is checked and null is returned. DataConverter then receives null.
            if (work == null || work.Length == 0 || !optimizer.GetModel().FixProductionOrder)
                return null;

            AppMessage message = null;

            // setupTimes maps MachineId to a SortedList keyed by OperationStartTime, and each
            // value is an ArrayList of the orders starting at that time. The sorted keys let the
            // second pass handle each machine's orders in ascending start order.
            Hashtable setupTimes = new Hashtable();
            for (int i = 0; i < work.Length; i++)
            {
                if (!setupTimes.ContainsKey(work[i].MachineId))
                    setupTimes.Add(work[i].MachineId, new SortedList(10));
                SortedList stimes = (SortedList)setupTimes[work[i].MachineId];
                // Two orders on the same machine with the same start time are a warning, not an
                // error. The later order is still added to the same list, so both are validated.
                // The message names the order stored first at that time.
                if (stimes.ContainsKey(work[i].OperationStartTime))
                {
                    ArrayList sameStart = (ArrayList)stimes[work[i].OperationStartTime];
                    PlannedProductionOrder earlier = (PlannedProductionOrder)sameStart[0];
                    message = StringResources.Optimizer_DataValidator_PlannedWorkorderConflict(work[i].WorkOrderId, earlier.WorkOrderId, earlier.MachineId);
                    optimizer.AddWarningAndError(message, work[i].WorkOrderId, DataIntegrityAlertSourceType.ProductionOrder, AlertSeverityType.Medium);
                    warningFound = true;
                    sameStart.Add(work[i]);
                }
                else
                {
                    ArrayList a = new ArrayList(5);
                    a.Add(work[i]);
                    stimes.Add(work[i].OperationStartTime, a);
                }
            }
            // In the second pass, orders are visited machine by machine and, within a machine, by
            // ascending start time. Each order is checked against its operation definitions, its
            // customer, the definition valid at its start, and its machine.
            IDictionaryEnumerator dm = setupTimes.GetEnumerator();
            dm.Reset();
            while (dm.MoveNext())
            {
                SortedList sl = (SortedList)dm.Value;
                ArrayList[] arr = new ArrayList[sl.Count];
                sl.Values.CopyTo(arr, 0);
                for (int i = 0; i < arr.Length; i++)
                {
                    // work is reused here as a scratch array for the orders that share one start
                    // time. The original order array is not read again after the first pass.
                    work = new PlannedProductionOrder[arr[i].Count];
                    arr[i].CopyTo(work);
                    for (int j = 0; j < work.Length; j++)
                    {
                        Operation[] ops = optimizer.GetOperation(work[j].OperationId);
                        if (ops == null)
                        {
                            message = StringResources.Optimizer_DataValidator_MissingOperationDefinitionFromWorkorders(work[j].WorkOrderId, work[j].OperationId);
                            optimizer.AddWarningAndError(message, work[j].WorkOrderId, DataIntegrityAlertSourceType.ProductionOrder, AlertSeverityType.High);
                            errorFound = true;
                        }
                        else
                        {
                            if (work[j].CustomerId != null)
                            {
                                Customer customer = optimizer.GetCustomer(work[j].CustomerId);
                                if (customer == null)
                                {
                                    message = StringResources.Optimizer_DataValidator_MissingCustomerDefinitionFromWorkorder(work[j].WorkOrderId, work[j].CustomerId);
                                    optimizer.AddWarningAndError(message, work[j].WorkOrderId, DataIntegrityAlertSourceType.ProductionOrder, AlertSeverityType.High);
                                    errorFound = true;
                                }
                            }
                            // The first definition whose validity contains the start, with start
                            // <= OperationStartTime < end, is used, and later matches are ignored.
                            // Example: with definitions [0, 3600) and [3600, 7200), a start of
                            // 3600 picks the second one.
                            if (ops != null && ops.Length > 0)
                            {
                                bool found = false;
                                for (int k = 0; k < ops.Length; k++)
                                    if (ops[k].ValidityStartTime <= work[j].OperationStartTime && ops[k].ValidityEndTime > work[j].OperationStartTime)
                                    {
                                        found = true;
                                        // Stock effects are applied as soon as a matching
                                        // definition is found, before the workstation and machine
                                        // are checked. They stay applied even when those checks
                                        // fail.
                                        UpdateExpectedStocks(ops[k], work[j].Quantity, work[j].OperationStartTime, work[j].OperationEndTime);
                                        Workstation w = optimizer.GetWorkstation(ops[k].WorkstationId);
                                        // A missing workstation ends the search here without a
                                        // message. CheckOperations reports missing workstations
                                        // for definitions that lie on the horizon.
                                        if (w == null)
                                            break;
                                        if (!FindMachine(w, work[j].MachineId))
                                        {
                                            message = StringResources.Optimizer_DataValidator_MissingMachineOnWorkstation(work[j].WorkOrderId, w.WorkstationId, work[j].MachineId);
                                            optimizer.AddWarningAndError(message, work[j].WorkOrderId, DataIntegrityAlertSourceType.ProductionOrder, AlertSeverityType.High);
                                            errorFound = true;
                                        }
                                        // An order that ended at or before plan start leaves its
                                        // machine in this definition's setup group, so the
                                        // machine's CurrentSetupGroupId is updated. Orders are
                                        // visited in ascending start order, so among such orders
                                        // the one with the latest start decides the value.
                                        if (work[j].OperationEndTime <= 0 && w.Machines != null)
                                        {
                                            for (int x = 0; x < w.Machines.Length; x++)
                                                if (w.Machines[x].MachineId == work[j].MachineId)
                                                {
                                                    w.Machines[x].CurrentSetupGroupId = ops[k].SetupGroupId;
                                                    break;
                                                }
                                        }
                                        break;
                                    }
                                if (!found)
                                {
                                    message = StringResources.Optimizer_DataValidator_NoOperationDefinitionBetweenIntervals(work[j].WorkOrderId, work[j].OperationId);
                                    optimizer.AddWarningAndError(message, work[j].WorkOrderId, DataIntegrityAlertSourceType.ProductionOrder, AlertSeverityType.High);
                                    errorFound = true;
                                }
                            }
                        }
                    }
                }
            }
            // The table built in the first pass is returned as it is, including orders that failed
            // validation.
            return setupTimes;
        }
        /// <summary>
        /// Checks if the path ending with the node <code>root</code> has any repetition in it.
        /// </summary>
        /// <param name="root">The node from which a cycle is detected.</param>
        /// <param name="h">The hash table containing the otherwise path nodes traversed so far from the starting node to itself.</param>
        /// <returns>Returns <code>true</code> if a cycle is detected. Otherwise, it returns false.</returns>
        private bool CheckCycle(Node root, Hashtable h)
        {
            // h holds the ids on the current path from the root. Each child is tested against the
            // path before the search descends into it, and its id is removed after the call
            // returns, so sibling branches do not see each other's nodes. A node with no children
            // ends its branch without a cycle.
            h.Add(root.ID, root);
            if (root.Children == null)
                return false;
            for (int i = 0; i < root.Children.Length; i++)
            {
                if (h.ContainsKey(root.Children[i].ID))
                    return true;
                if (CheckCycle(root.Children[i], h))
                    return true;
                h.Remove(root.Children[i].ID);
            }
            return false;
        }

        /// <summary>
        /// Runs a path search from each root, each with a fresh path table, and adds one error per
        /// root whose search finds a cycle. Cycles come from routes that share intermediate
        /// operations in opposite orders. Example: routes P→A→B→R and Q→B→A→S make the chain
        /// R→B→A→P, and building S's chain then gives the shared A a child B. The search from R
        /// therefore reaches B again.
        /// </summary>
        private void CheckCyclicRoutes(Graph routegraph)
        {
            if (routegraph.Roots != null)
                for (int i = 0; i < routegraph.Roots.Length; i++)
                    if (CheckCycle(routegraph.Roots[i], new Hashtable()))
                    {
                        AppMessage message = StringResources.Optimizer_DataValidator_CyclicOperationSequence;
                        optimizer.AddWarningAndError(message, null, DataIntegrityAlertSourceType.Route, AlertSeverityType.High);
                        errorFound = true;
                    }
        }

        /// <summary>
        /// Analyzes parameters in the Workstation table for data errors.
        /// </summary>
        private void CheckWorkstations()
        {
            AppMessage message = null;
            Workstation[] workstations = optimizer.GetWorkstations();
            // A missing workstation list is a single error, and no other workstation check runs.
            if (workstations == null)
            {
                message = StringResources.Optimizer_DataValidator_NoWorkstationDefinition;
                optimizer.AddWarningAndError(message, null, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                errorFound = true;
                return;
            }
            for (int i = 0; i < workstations.Length; i++)
            {
                if (workstations[i].SetupGroupMatrixEntries != null && workstations[i].SetupGroupMatrixEntries.Length > 0)
                {
                    // The entry count must fit a square matrix of n groups, which has n² entries,
                    // or a matrix without its diagonal, which has n(n−1) entries. n(n−1) is
                    // exactly the case where 4·count+1 is a perfect square. Example: 6 entries
                    // gives √25 = 5, a whole number, so no warning. 9 entries gives √9 = 3, so no
                    // warning. 5 entries makes both roots fractional and triggers the format
                    // warning.
                    double root = Math.Sqrt(workstations[i].SetupGroupMatrixEntries.Length * 4 + 1);
                    double root2 = Math.Sqrt(workstations[i].SetupGroupMatrixEntries.Length);
                    root2 = root2 - Math.Floor(root2);
                    if ((root - (Math.Floor(root)) != 0) && root2 != 0)
                    {
                        message = StringResources.Optimizer_DataValidator_InproperSetupMatrixFormat(workstations[i].WorkstationId);
                        optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.Medium);
                        warningFound = true;
                    }
                    // before2after maps a "before" group to a table of "after" group → transition
                    // duration. Each row is created with its own group at duration 0, so the
                    // diagonal never has to be listed.
                    Hashtable groups = new Hashtable();
                    Hashtable before2after = new Hashtable();
                    for (int j = 0; j < workstations[i].SetupGroupMatrixEntries.Length; j++)
                    {
                        if (!groups.ContainsKey(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore))
                            groups.Add(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore, null);
                        if (!groups.ContainsKey(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter))
                            groups.Add(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter, null);
                        // The first entry seen for a before group creates its row. Later entries
                        // either add a new after group or, for a pair seen before, must carry the
                        // same duration unless the pair is diagonal. Example: A→B 300 followed by
                        // A→B 450 is an error, A→B 300 twice is accepted, and A→A 120 never
                        // conflicts with the stored 0.
                        if (!before2after.ContainsKey(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore))
                        {
                            Hashtable after2duration = new Hashtable();
                            after2duration.Add(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore, 0);
                            if (!workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore.Equals(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter))
                                after2duration.Add(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter, workstations[i].SetupGroupMatrixEntries[j].TransitionDuration);
                            before2after.Add(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore, after2duration);
                        }
                        else
                        {
                            Hashtable after2duration = (Hashtable)before2after[workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore];
                            if (!after2duration.ContainsKey(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter))
                                after2duration.Add(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter, (workstations[i].SetupGroupMatrixEntries[j].TransitionDuration));
                            else
                            {
                                int duration = (int)after2duration[workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter];
                                if (duration != workstations[i].SetupGroupMatrixEntries[j].TransitionDuration
                                    && !(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore.Equals(workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter)))
                                {
                                    message = StringResources.Optimizer_DataValidator_DoubleSetupTransitionEntry(workstations[i].WorkstationId, workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdBefore, workstations[i].SetupGroupMatrixEntries[j].SetupGroupIdAfter);
                                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                    errorFound = true;
                                }
                            }
                        }
                    }
                    // Every group seen on either side of any entry must have its own row naming
                    // every group. A missing row is an error, while a missing cell in an existing
                    // row is a warning. Example: entries A→B, B→A and C→A give rows {A, B}, {B, A}
                    // and {C, A}. That produces three warnings, for A→C, B→C and C→B.
                    IDictionaryEnumerator groupsenum = groups.GetEnumerator();
                    groupsenum.Reset();
                    while (groupsenum.MoveNext())
                        if (before2after.ContainsKey(groupsenum.Key))
                        {
                            Hashtable temp = (Hashtable)before2after[groupsenum.Key];
                            IDictionaryEnumerator groupsenum2 = groups.GetEnumerator();
                            groupsenum2.Reset();
                            while (groupsenum2.MoveNext())
                                if (!temp.ContainsKey(groupsenum2.Key))
                                {
                                    message = StringResources.Optimizer_DataValidator_MissingSetupTransitionEntry(workstations[i].WorkstationId, (string)groupsenum.Key, (string)groupsenum2.Key);
                                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.Medium);
                                    warningFound = true;
                                }
                        }
                        else
                        {
                            message = StringResources.Optimizer_DataValidator_NoTransitionFromSetupGroup(workstations[i].WorkstationId, (string)groupsenum.Key);
                            optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                            errorFound = true;
                        }
                }
                else
                {
                    // A workstation without matrix entries is an error, but its time-scale,
                    // machine and shift checks still run.
                    message = StringResources.Optimizer_DataValidator_NoSetupMatrix(workstations[i].WorkstationId);
                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                    errorFound = true;
                }
                if (workstations[i].TimeScale <= 0)
                {
                    message = StringResources.Optimizer_DataValidator_InvalidTimeScale(workstations[i].WorkstationId);
                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                    errorFound = true;
                }

                if (workstations[i].Machines != null && workstations[i].Machines.Length > 0)
                {
                    for (int j = 0; j < workstations[i].Machines.Length; j++)
                    {
                        // A machine without capacity entries sets errorFound even though its alert
                        // is recorded with Medium severity.
                        if (workstations[i].Machines[j].Capacities == null || workstations[i].Machines[j].Capacities.Length == 0)
                        {
                            message = StringResources.Optimizer_DataValidator_NoCapacityInfo(workstations[i].WorkstationId, workstations[i].Machines[j].MachineId);
                            optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.Medium);
                            errorFound = true;
                        }
                        
                        // The first capacity entry of each machine must have SwitchTime 0, and any
                        // other value is an error.
                        if (workstations[i].Machines[j].Capacities != null && workstations[i].Machines[j].Capacities.Length > 0 && workstations[i].Machines[j].Capacities[0].SwitchTime != 0)
                        {
                            message = StringResources.Optimizer_DataValidator_InvalidMachineCapacityInfo(workstations[i].WorkstationId, workstations[i].Machines[j].MachineId);
                            optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                            errorFound = true;
                        }
                        
                        // With UseCurrentState, each machine needs a non-empty
                        // CurrentSetupGroupId, and FindSetupGroup must find that group on either
                        // side of an entry in the workstation's matrix.
                        if (optimizer.GetModel().UseCurrentState)
                            if (workstations[i].Machines[j].CurrentSetupGroupId == null || workstations[i].Machines[j].CurrentSetupGroupId.Equals(""))
                            {
                                message = StringResources.Optimizer_DataValidator_NoCurrentSetupGroupForMachine(workstations[i].WorkstationId, workstations[i].Machines[j].MachineId);
                                optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                errorFound = true;
                            }
                            else
                                if (optimizer.GetModel().UseCurrentState && !FindSetupGroup(workstations[i], workstations[i].Machines[j].CurrentSetupGroupId))
                                {
                                    message = StringResources.Optimizer_DataValidator_MissingSetupGroupDefinitionByMachineCurrent(workstations[i].WorkstationId, workstations[i].Machines[j].MachineId, workstations[i].Machines[j].CurrentSetupGroupId);
                                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                    errorFound = true;
                                }

                        // Every resource the machine currently holds must have a definition, and
                        // each missing id is reported separately.
                        if (workstations[i].Machines[j].CurrentResourceDetailIds != null && workstations[i].Machines[j].CurrentResourceDetailIds.Length > 0)
                        {
                            for (int k = 0; k < workstations[i].Machines[j].CurrentResourceDetailIds.Length; k++)
                            {
                                Resource resource = optimizer.GetResource(workstations[i].Machines[j].CurrentResourceDetailIds[k]);
                                if (resource == null)
                                {
                                    message = StringResources.Optimizer_DataValidator_MissingResourceDefinitionByMachineCurrent(workstations[i].WorkstationId, workstations[i].Machines[j].MachineId, workstations[i].Machines[j].CurrentResourceDetailIds[k]);
                                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                    errorFound = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    message = StringResources.Optimizer_DataValidator_NoWorkbenchForWorkstation(workstations[i].WorkstationId);
                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                    errorFound = true;
                }

                // A workstation without shifts gets only a warning. Otherwise the ShiftCalendar
                // keys are copied out and sorted as int, so the calendar entries are checked in
                // key order.
                if (workstations[i].ShiftCalendar == null || workstations[i].ShiftCalendar.Count == 0)
                {
                    message = StringResources.Optimizer_DataValidator_NoShiftDefinedForWorkstation(workstations[i].WorkstationId);
                    optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.Medium);
                    warningFound = true;
                }
                else
                {
                    int[] keys = new int[workstations[i].ShiftCalendar.Count];
                    workstations[i].ShiftCalendar.Keys.CopyTo(keys, 0);
                    Array.Sort(keys);
                    for (int k = 0; k < keys.Length; k++)
                    {
                        WorkstationShift[] calendar = (WorkstationShift[])workstations[i].ShiftCalendar[keys[k]];
                        if (calendar == null || calendar.Length == 0)
                            continue;
                        // Shifts within one calendar entry are compared pairwise for overlap. The
                        // outer index stops one short of the end, so the last shift is looked up
                        // only as an inner partner. A calendar with a single shift has no partner,
                        // so it is looked up on its own below.
                        for (int m = 0; m < calendar.Length - 1; m++)
                        {
                            Shift shift = optimizer.GetShift(calendar[m].ShiftId);
                            if (shift == null)
                            {
                                message = StringResources.Optimizer_DataValidator_MissingShiftDefinition(workstations[i].WorkstationId, calendar[m].ShiftId);
                                optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                errorFound = true;
                            }
                            else
                                for (int n = m + 1; n < calendar.Length; n++)
                                {
                                    Shift shift2 = optimizer.GetShift(calendar[n].ShiftId);
                                    if (shift2 == null)
                                    {
                                        message = StringResources.Optimizer_DataValidator_MissingShiftDefinition(workstations[i].WorkstationId, calendar[n].ShiftId);
                                        optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                        errorFound = true;
                                    }
                                    else
                                    {
                                        // Shift times become seconds relative to plan start, so
                                        // two shifts overlap when their ranges intersect. Example
                                        // with a plan start of 06:00: 08:00–16:00 becomes 7200 to
                                        // 36000 and 14:00–22:00 becomes 28800 to 57600. The two
                                        // ranges intersect, which is an error.
                                        Period shiftTime1 = new Period(GetShiftStartTime(shift), GetShiftEndTime(shift));
                                        Period shiftTime2 = new Period(GetShiftStartTime(shift2), GetShiftEndTime(shift2));

                                        if (shiftTime1.Intersection(shiftTime2) != null)
                                        {
                                            message = StringResources.Optimizer_DataValidator_IntersectingShifts(workstations[i].WorkstationId, shift.ShiftId, shift2.ShiftId);
                                            optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                            errorFound = true;
                                        }
                                    }
                                }
                        }

                        if (calendar.Length == 1)
                        {
                            Shift shift = optimizer.GetShift(calendar[0].ShiftId);
                            if (shift == null)
                            {
                                message = StringResources.Optimizer_DataValidator_MissingShiftDefinition(workstations[i].WorkstationId, calendar[0].ShiftId);
                                optimizer.AddWarningAndError(message, workstations[i].WorkstationId, DataIntegrityAlertSourceType.Workstation, AlertSeverityType.High);
                                errorFound = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Analyzes <code>Operation</code> table for data errors. 
        /// </summary>
        private void CheckOperations()
        {
            // Returns quietly when there are no operations, because SortRoutes has already
            // recorded that as an error.
            Operation[] ops = optimizer.GetOperations();
            if (ops == null || ops.Length == 0)
                return;
            AppMessage message = null;
            for (int i = 0; i < ops.Length; i++)
            {
                Material material = optimizer.GetMaterial(ops[i].ProductId);
                if (material == null)
                {
                    message = StringResources.Optimizer_DataValidator_MissingMaterialDefinitionFromOperation(ops[i].OperationId, ops[i].ProductId);
                    optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                    errorFound = true;
                }

                Operation[] op = optimizer.GetOperation(ops[i].OperationId);

                // inputs removes duplicate input materials across all definitions of the
                // operation, so each missing input material is reported once for this entry.
                Hashtable inputs = new Hashtable();
                for (int j = 0; j < op.Length; j++)
                    if (op[j].OperationInputMaterials != null && op[j].OperationInputMaterials.Length > 0)
                        for (int k = 0; k < op[j].OperationInputMaterials.Length; k++)
                            if (!inputs.ContainsKey(op[j].OperationInputMaterials[k].MaterialId))
                            {
                                inputs.Add(op[j].OperationInputMaterials[k].MaterialId, null);
                                material = optimizer.GetMaterial(op[j].OperationInputMaterials[k].MaterialId);
                                if (material == null)
                                {
                                    message = StringResources.Optimizer_DataValidator_MissingInputMaterialDefinition(ops[i].OperationId, op[j].OperationInputMaterials[k].MaterialId);
                                    optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                                    errorFound = true;
                                }
                            }
                inputs = null;

                // workstations is a set of message keys for this operation, so each distinct
                // problem is reported once. A missing workstation uses its id, a missing setup
                // group uses group@workstation, and a duration problem uses
                // operation@duration@workstation.
                Hashtable workstations = new Hashtable();
                for (int j = 0; j < op.Length; j++)
                {
                    // A definition is skipped when its validity does not intersect the detailed
                    // schedule horizon starting at 0.
                    if (new Period(0, optimizer.GetModel().DetailedScheduleDuration).Intersection(new Period(op[j].ValidityStartTime, op[j].ValidityEndTime)) == null)
                        continue;
                    Workstation workstation = optimizer.GetWorkstation(op[j].WorkstationId);
                    if (workstation == null)
                    {
                        if (!workstations.ContainsKey(op[j].WorkstationId))
                        {
                            workstations.Add(op[j].WorkstationId, null);
                            message = StringResources.Optimizer_DataValidator_MissingWorkstationDefinitionFromOperation(ops[i].OperationId, op[j].WorkstationId);
                            optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                            errorFound = true;
                        }
                    }
                    else
                    {
                        string key = op[j].SetupGroupId + "@" + op[j].WorkstationId;
                        if (!FindSetupGroup(workstation, op[j].SetupGroupId) && !workstations.ContainsKey(key))
                        {
                            workstations.Add(key, null);
                            message = StringResources.Optimizer_DataValidator_MissingSetupGroupDefinitionByOperation(ops[i].OperationId, workstation.WorkstationId, op[j].SetupGroupId);
                            optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                            errorFound = true;
                        }

                        // Duration checks apply only to limited-capacity workstations. A duration
                        // of zero or less is a warning.
                        if (workstation.IsLimitedCapacity)
                        {
                            key = op[j].OperationId + "@" + op[j].Duration + "@" + workstation.WorkstationId;
                            if (op[j].Duration <= 0 && !workstations.ContainsKey(key))
                            {
                                workstations.Add(key, null);
                                message = StringResources.Optimizer_DataValidator_NegativeOperationTime(ops[i].OperationId, workstation.WorkstationId);
                                optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.Medium);
                                warningFound = true;
                            }

                            // For integer-quantity products, a duration longer than the
                            // workstation's TimeScale is a warning. TimeScale is then raised to
                            // the longest transition into the operation's setup group plus the
                            // duration rounded up. Example: transitions of 300 and 600 into group
                            // G and a duration of 1200.5 give a TimeScale of 600 + 1201 = 1801.
                            material = optimizer.GetMaterial(ops[i].ProductId);
                            if (material != null)
                                if (material.IsIntegerQuantity && (op[j].Duration > (workstation.TimeScale)) && !workstations.ContainsKey(key))
                                {
                                    workstations.Add(key, null);
                                    message = StringResources.Optimizer_DataValidator_OpDurationViolatesTimescale(op[j].OperationId, workstation.WorkstationId, material.MaterialId);
                                    optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.Medium);
                                    warningFound = true;
                                    int maxTransitionTime = 0;
                                    for (int z = 0; workstation.SetupGroupMatrixEntries != null && z < workstation.SetupGroupMatrixEntries.Length; z++)
                                        if (workstation.SetupGroupMatrixEntries[z].SetupGroupIdAfter.Equals(op[j].SetupGroupId))
                                            if (maxTransitionTime < workstation.SetupGroupMatrixEntries[z].TransitionDuration)
                                                maxTransitionTime = workstation.SetupGroupMatrixEntries[z].TransitionDuration;
                                    workstation.TimeScale = maxTransitionTime + (int)Math.Ceiling(op[j].Duration);
                                }
                        }
                    }
                }
                workstations = null;

                for (int j = 0; j < op.Length; j++)
                    if (op[j].ResourceIds != null && op[j].ResourceIds.Length > 0)
                        for (int k = 0; k < op[j].ResourceIds.Length; k++)
                        {
                            Resource resource = optimizer.GetResource(op[j].ResourceIds[k]);
                            if (resource == null)
                            {
                                message = StringResources.Optimizer_DataValidator_MissingResourceDefinition(ops[i].OperationId, op[j].ResourceIds[k]);
                                optimizer.AddWarningAndError(message, ops[i].OperationId, DataIntegrityAlertSourceType.Operation, AlertSeverityType.High);
                                errorFound = true;
                            }
                        }
            }
        }

        /// <summary>
        /// Analyzes <code>Material</code> table for data errors.
        /// </summary>
        private void CheckMaterial(bool checkLeadTimes)
        {
            // checkedSuppliers makes sure each supplier's off-time calendar is looked up only
            // once, however many materials name that supplier.
            Hashtable checkedSuppliers = new Hashtable();
            AppMessage message = null;
            Material[] mat = optimizer.GetMaterials();

            // A missing material list is a single error, and no material is checked.
            if (mat == null)
            {
                message = StringResources.Optimizer_DataValidator_NoMaterialDefinition;
                optimizer.AddWarningAndError(message, null, DataIntegrityAlertSourceType.Material, AlertSeverityType.High);
                errorFound = true;
                return;
            }

            for (int i = 0; i < mat.Length; i++)
            {
                // A CBM material planned with ReoptimizeAll must have an OrderQty greater than
                // zero.
                if (mat[i].MakeOrBuy == MakeOrBuyType.CBM)
                {
                    if (mat[i].PlanningType == PlanningType.ReoptimizeAll && mat[i].OrderQty <= 0)
                    {
                        message = StringResources.Optimizer_DataValidator_ZeroOrderQtyForCBM(mat[i].MaterialId);
                        optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.High);
                        errorFound = true;
                    }
                }
                else if (mat[i].MakeOrBuy == MakeOrBuyType.Make)
                {
                    if (mat[i].SupplyDetails != null && mat[i].SupplyDetails.Length > 0)
                    {
                        // A Make material may keep supply details only when they consist of the
                        // single supplier "~MR". Any other supply details are dropped with a
                        // warning.
                        if (mat[i].SupplyDetails.Length != 1 || !mat[i].SupplyDetails[0].SupplierId.Equals("~MR"))
                        {
                            mat[i].SupplyDetails = null;
                            message = StringResources.Optimizer_DataValidator_PurchasableMaterialWithMake(mat[i].MaterialId);
                            optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.Medium);
                            warningFound = true;
                        }
                    }

                }

                // A Buy or CBM material with no suppliers gets the system supplier and a warning.
                // A named supplier without a definition is an error, and every supply detail also
                // needs a LoadPeriod.
                if (mat[i].MakeOrBuy == MakeOrBuyType.CBM || mat[i].MakeOrBuy == MakeOrBuyType.Buy)
                {
                    if (mat[i].SupplyDetails == null || mat[i].SupplyDetails.Length == 0)
                    {
                        message = StringResources.Optimizer_DataValidator_SupplierNotAssigned(mat[i].MaterialId);
                        optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.Medium);
                        warningFound = true;
                        mat[i].SupplyDetails = new SupplyDetail[1];
                        mat[i].SupplyDetails[0] = optimizer.GetSystemSupplier();
                    }
                    else
                    {
                        for (int j = 0; j < mat[i].SupplyDetails.Length; j++)
                        {
                            Supplier supplier = optimizer.GetSupplier(mat[i].SupplyDetails[j].SupplierId);
                            if (supplier == null)
                            {
                                message = StringResources.Optimizer_DataValidator_MissingSupplierDefinition(mat[i].MaterialId, mat[i].SupplyDetails[j].SupplierId);
                                optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.High);
                                errorFound = true;
                            }
                            else
                                if(!checkedSuppliers.ContainsKey(supplier.SupplierId))
                                {
                                    checkedSuppliers.Add(supplier.SupplierId, null);
                                    // A supplier whose calendar id is set but has no calendar
                                    // definition only causes a warning.
                                    if (supplier.CalendarId != null && !supplier.CalendarId.Equals(""))
                                    {
                                        OffTimeCalendar offTime = optimizer.GetCalendar(supplier.CalendarId);
                                        if (offTime == null)
                                        {
                                            message = StringResources.Optimizer_DataValidator_MissingOffTimeCalendar(supplier.SupplierId, supplier.CalendarId);
                                            optimizer.AddWarningAndError(message, supplier.SupplierId, DataIntegrityAlertSourceType.OffTimeCalendar, AlertSeverityType.Medium);
                                            warningFound = true;
                                        }
                                    }
                                }


                            if (mat[i].SupplyDetails[j].LoadPeriod == null)
                            {
                                message = StringResources.Optimizer_DataValidator_NoLoadPeriodForSupplier(mat[i].MaterialId, mat[i].SupplyDetails[j].SupplierId);
                                optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.High);
                                errorFound = true;
                            }
                        }
                    }
                }

                // Every customer that appears in a demand must be defined, and each missing one is
                // an error.
                if(mat[i].Demands!=null)
                    for (int j = 0; j < mat[i].Demands.Count; j++)
                    {
                        Customer customer = optimizer.GetCustomer(mat[i].Demands[j].CustomerId);
                        if (customer == null)
                        {
                            message = StringResources.Optimizer_DataValidator_MissingCustomerDefinition(mat[i].MaterialId, mat[i].Demands[j].CustomerId);
                            optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.High);
                            errorFound = true;
                        }
                    }

                // CurrentStockQty may already include adjustments from fixed orders made in
                // ProcessOrders. Example: a stock of 10 with an order consuming 25 at or before
                // plan start leaves −15, which triggers this warning.
                if (mat[i].CurrentStockQty < 0)
                {
                    message = StringResources.Optimizer_DataValidator_NegativeCurrentStock(mat[i].MaterialId);
                    optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.Medium);
                    warningFound = true;
                }

                // Both limits are compared only when both are positive. Example: a maximum of 100
                // with a safety stock of 100 is an error, while a maximum of 0 skips the check.
                if (mat[i].MaxStockQty > 0 && mat[i].SafetyStockQty > 0 && mat[i].MaxStockQty <= mat[i].SafetyStockQty)
                {
                    message = StringResources.Optimizer_DataValidator_MaxSotckLowerThanMin(mat[i].MaterialId);
                    optimizer.AddWarningAndError(message, mat[i].MaterialId, DataIntegrityAlertSourceType.Material, AlertSeverityType.High);
                    errorFound = true;
                }
            }
        }

        /// <summary>
        /// Checks whether each high-level material in the production graph has a producible path constructed by operations with
        /// eligible workstations and supplied by a supplier who has required amount of capacity at the requested time.
        /// </summary>
        public void CheckProducibility()
        {
            // Walks the production graph depth-first. Each root taken from stackProd becomes
            // first, the top-level material named in the messages, and stackD then visits that
            // root and all its SubNodes. A node can be visited more than once, so the checks table
            // keys each message by its kind and ids, and each message is added only once.
            ProductionGraph graph = optimizer.PrepareProductionGraph();

            Stack stackProd = new Stack();
            Stack stackD = new Stack();

            IProductionNode[] roots = graph.Roots;
            if (roots == null || roots.Length == 0)
                return;

            AppMessage message = null;

            for (int i = 0; i < roots.Length; i++)
                stackProd.Push(roots[i]);
            Hashtable checks = new Hashtable();
            while (stackProd.Count > 0)
            {
                IProductionNode first = (IProductionNode)stackProd.Pop();
                stackD.Push(first);
                while (stackD.Count > 0)
                {
                    IProductionNode list = (IProductionNode)stackD.Pop();
                    Material material = optimizer.GetMaterial(list.ProductId);
                    // A node whose material is not found is not checked, but its children are
                    // still pushed below.
                    if (material != null)
                        if (list.OperationIds == null)
                        {
                            if (material.MakeOrBuy == MakeOrBuyType.Make)
                            {
                                if (!checks.ContainsKey("NoOperationToProduceMaterial" + "#" + list.ProductId + "#" + first.ProductId))
                                {
                                    checks.Add("NoOperationToProduceMaterial" + "#" + list.ProductId + "#" + first.ProductId, null);
                                    message = StringResources.Optimizer_DataValidator_NoOperationToProduceMaterial(list.ProductId, first.ProductId);
                                    optimizer.AddWarningAndError(message, material.MaterialId, DataIntegrityAlertSourceType.Production, AlertSeverityType.Medium);
                                    warningFound = true;
                                }
                            }
                            else if (material.MakeOrBuy == MakeOrBuyType.Subcontract)
                                if (material.SupplyDetails == null || material.SupplyDetails.Length == 0)
                                {
                                    material.SupplyDetails = new SupplyDetail[1];
                                    material.SupplyDetails[0] = optimizer.GetSystemSupplier();
                                }
                        }
                        else
                        {
                            // The horizon runs from 0 to DetailedScheduleDuration. noNeed means no
                            // route is valid on the horizon. noOperationsOnRoute means no
                            // operation of a valid route is defined on the horizon. noShift means
                            // no workstation examined has a non-empty shift list.
                            // noOperationsOnHorizon means no childless RouteGraph node is defined
                            // on the horizon.
                            bool noNeed = true;
                            bool noOperationsOnRoute = true;
                            bool noShift = true;
                            bool noOperationsOnHorizon = true;

                            // Only the first childless RouteGraph node whose definition intervals
                            // intersect the horizon is examined, and the break after it ends the
                            // loop. For that node's definitions on the horizon, a workstation with
                            // any non-empty shift list clears noShift, and the inner break only
                            // stops that workstation's shift scan.
                            for (int i = 0; i < list.RouteGraph.Length; i++)
                            {
                                if (list.RouteGraph[i].Children == null || list.RouteGraph[i].Children.Length == 0)
                                {
                                    Period[] periods = optimizer.OpDefinitionIntervals(list.RouteGraph[i].ID);
                                    if (new Period(0, optimizer.GetModel().DetailedScheduleDuration).Intersection(periods) != null)
                                    {
                                        noOperationsOnHorizon = false;
                                        Operation[] op = optimizer.GetOperation(list.RouteGraph[i].ID);
                                        for (int j = 0; j < op.Length; j++)
                                        {
                                            if (new Period(0, optimizer.GetModel().DetailedScheduleDuration).Intersection(new Period(op[j].ValidityStartTime, op[j].ValidityEndTime)) == null)
                                                continue;
                                            Workstation w = optimizer.GetWorkstation(op[j].WorkstationId);
                                            if (w == null)
                                                continue;
                                            if (w.ShiftCalendar != null && w.ShiftCalendar.Count > 0)
                                            {
                                                bool leave = true;
                                                IDictionaryEnumerator numerator2 = w.ShiftCalendar.GetEnumerator();
                                                numerator2.Reset();
                                                while (numerator2.MoveNext() && leave)
                                                {
                                                    WorkstationShift[] shifts = (WorkstationShift[])numerator2.Value;
                                                    if (shifts != null && shifts.Length > 0)
                                                    {
                                                        noShift = false;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                            // Routes are tried in order until one has every horizon-valid
                            // operation definition on a workstation with shifts. Alerts about
                            // workstations without shifts are collected in alerts and added only
                            // when no route qualifies.
                            if (list.RouteIds != null && list.RouteIds.Length > 0)
                            {
                                bool anyValidPath = false;
                                ArrayList alerts = new ArrayList();
                                for (int i = 0; i < list.RouteIds.Length; i++)
                                {
                                    // A route counts only if its validity intersects the horizon,
                                    // and that alone clears noNeed.
                                    Route route = optimizer.GetRoute(list.RouteIds[i]);
                                    Period routeOnHorizon = new Period(route.ValidityStartTime, route.ValidityEndTime);
                                    routeOnHorizon = routeOnHorizon.Intersection(new Period(0, optimizer.GetModel().DetailedScheduleDuration));
                                    if (routeOnHorizon != null)
                                    {
                                        noNeed = false;
                                        // A route with n details has n+1 operations: each detail's
                                        // OperationIdBefore plus the last detail's
                                        // OperationIdAfter. Example: details A→B and B→C give A, B
                                        // and C.
                                        string[] arr = new string[route.RouteDetails.Length + 1];
                                        for (int j = 0; j < route.RouteDetails.Length; j++)
                                            arr[j] = route.RouteDetails[j].OperationIdBefore;
                                        arr[arr.Length - 1] = route.RouteDetails[route.RouteDetails.Length - 1].OperationIdAfter;
                                        bool anyOpsValid = true;
                                        for (int j = 0; j < arr.Length; j++)
                                        {
                                            // Operations with no definition interval on the
                                            // horizon are skipped. The first operation that has
                                            // one clears noOperationsOnRoute.
                                            Period[] operationOnHorizon = optimizer.OpDefinitionIntervals(arr[j]);
                                            operationOnHorizon = new Period(0, optimizer.GetModel().DetailedScheduleDuration).Intersection(operationOnHorizon);
                                            if (operationOnHorizon != null)
                                            {
                                                noOperationsOnRoute = false;
                                                Operation[] ops = optimizer.GetOperation(arr[j]);
                                                for (int k = 0; k < ops.Length; k++)
                                                {
                                                    if (new Period(0, optimizer.GetModel().DetailedScheduleDuration).Intersection(new Period(ops[k].ValidityStartTime, ops[k].ValidityEndTime)) == null)
                                                        continue;
                                                    Workstation w = optimizer.GetWorkstation(ops[k].WorkstationId);
                                                    if (w == null)
                                                        continue;
                                                    if (w.ShiftCalendar != null && w.ShiftCalendar.Count > 0)
                                                    {

                                                        bool leave = true;
                                                        IDictionaryEnumerator numerator = w.ShiftCalendar.GetEnumerator();
                                                        numerator.Reset();
                                                        while (numerator.MoveNext() && leave == true)
                                                        {
                                                            WorkstationShift[] shifts = (WorkstationShift[])numerator.Value;
                                                            if (shifts != null && shifts.Length > 0)
                                                            {
                                                                leave = false;
                                                                noShift = false;
                                                            }
                                                        }
                                                        // The workstation has a shift calendar, but every
                                                        // entry in it is empty, so this route fails and an
                                                        // alert is buffered.
                                                        if (leave)
                                                        {
                                                            anyOpsValid = false;
                                                            if (!checks.ContainsKey("NonOperatingWorkstation#" + w.WorkstationId + "#" + ops[k].OperationId + "#" + list.RouteIds[i] + "#" + list.ProductId + "#" + first.ProductId))
                                                            {
                                                                checks.Add("NonOperatingWorkstation#" + w.WorkstationId + "#" + ops[k].OperationId + "#" + list.RouteIds[i] + "#" + list.ProductId + "#" + first.ProductId, null);
                                                                message = StringResources.Optimizer_DataValidator_NonOperatingWorkstation(w.WorkstationId, ops[k].OperationId, list.RouteIds[i], list.ProductId, first.ProductId);

                                                                DataIntegrityAlert alert = new DataIntegrityAlert();
                                                                alert.SourceType = DataIntegrityAlertSourceType.Production;
                                                                alert.SourceId = material.MaterialId;
                                                                alert.MessageCode = message.MessageCode;
                                                                alert.Message = message.Message;
                                                                alert.Severity = AlertSeverityType.Medium;
                                                                alerts.Add(alert);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // The workstation has no shift calendar at all,
                                                        // which makes the route fail in the same way as an
                                                        // empty calendar.
                                                        anyOpsValid = false;
                                                        if (!checks.ContainsKey("NonOperatingWorkstation#" + w.WorkstationId + "#" + ops[k].OperationId + "#" + list.RouteIds[i] + "#" + list.ProductId + "#" + first.ProductId))
                                                        {
                                                            checks.Add("NonOperatingWorkstation#" + w.WorkstationId + "#" + ops[k].OperationId + "#" + list.RouteIds[i] + "#" + list.ProductId + "#" + first.ProductId, null);
                                                            message = StringResources.Optimizer_DataValidator_NonOperatingWorkstation(w.WorkstationId, ops[k].OperationId, list.RouteIds[i], list.ProductId, first.ProductId);
                                                            DataIntegrityAlert alert = new DataIntegrityAlert();
                                                            alert.SourceType = DataIntegrityAlertSourceType.Production;
                                                            alert.SourceId = material.MaterialId;
                                                            alert.MessageCode = message.MessageCode;
                                                            alert.Message = message.Message;
                                                            alert.Severity = AlertSeverityType.Medium;
                                                            alerts.Add(alert);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // anyValidPath stays true once any route qualifies, and
                                        // the loop then stops trying routes.
                                        anyValidPath = anyValidPath ? true : anyOpsValid;
                                        if (anyValidPath)
                                            break;
                                    }
                                }
                                if (!anyValidPath)
                                {
                                    for (int i = 0; i < alerts.Count; i++)
                                        optimizer.AddWarningAndError((DataIntegrityAlert)alerts[i]);
                                }
                            }
                            else
                                noNeed = true;

                            // The branch is taken when no childless node is on the horizon or no
                            // shift was found. One summary warning is then chosen by priority: no
                            // valid route, then no operations on valid routes, then no shifts.
                            // Example: noOperationsOnHorizon true, noNeed false and
                            // noOperationsOnRoute true give NoValidOperationsOnValidRoutes.
                            if (noOperationsOnHorizon || (!noOperationsOnHorizon && noShift == true))
                            {
                                if (noNeed)
                                {
                                    message = StringResources.Optimizer_DataValidator_NoValidRouteOrOperation(list.ProductId, first.ProductId);
                                    optimizer.AddWarningAndError(message, material.MaterialId, DataIntegrityAlertSourceType.Production, AlertSeverityType.Medium);
                                    warningFound = true;
                                }
                                else if (noOperationsOnRoute)
                                {
                                    message = StringResources.Optimizer_DataValidator_NoValidOperationsOnValidRoutes(list.ProductId, first.ProductId);
                                    optimizer.AddWarningAndError(message, material.MaterialId, DataIntegrityAlertSourceType.Production, AlertSeverityType.Medium);
                                    warningFound = true;
                                }
                                else if (noShift)
                                {
                                    message = StringResources.Optimizer_DataValidator_NoShiftsOnWorkstationForProduction(list.ProductId, first.ProductId);
                                    optimizer.AddWarningAndError(message, material.MaterialId, DataIntegrityAlertSourceType.Production, AlertSeverityType.Medium);
                                    warningFound = true;
                                }
                            }
                            else
                                if (noShift)
                                {
                                    message = StringResources.Optimizer_DataValidator_NoShiftsOnWorkstationForProduction(list.ProductId, first.ProductId);
                                    optimizer.AddWarningAndError(message, material.MaterialId, DataIntegrityAlertSourceType.Production, AlertSeverityType.Medium);
                                    warningFound = true;
                                }

                        }

                    // Children are pushed whether or not the node's material was found, so the
                    // walk always covers the whole subtree under first.
                    IProductionNode[] children = list.SubNodes;
                    if (children != null && children.Length > 0)
                        for (int i = 0; i < children.Length; i++)
                            stackD.Push(children[i]);
                }
            }
        }

        /// <summary>
        /// Converts seconds from plan start into a string with DateTime.ToString, so the format
        /// follows the current culture. Example: sec 3600 gives the plan start plus one hour.
        /// SortRoutes uses it in the overlapping-definition message.
        /// </summary>
        public string GetDate(int sec)
        {
            return optimizer.GetModel().PlanStartDate.AddSeconds(sec).ToString();
        }

        #region other temporary methods
        private int GetShiftStartTime(Shift target)
        {
            // StartTime is read as "HH:MM", with the hours at positions 0–1 and the minutes at
            // 3–4, and is measured from the plan start's hour and minute. The result can be
            // negative. Example: with a plan start of 06:00, a shift starting 05:30 gives
            // (5−6)·3600 + (30−0)·60 = −1800.
            return (Int16.Parse(target.StartTime.Substring(0, 2)) - optimizer.GetModel().PlanStartDate.Hour) * 3600 + (Int16.Parse(target.StartTime.Substring(3, 2)) - optimizer.GetModel().PlanStartDate.Minute) * 60;
        }
        private int GetShiftDuration(Shift shift)
        {
            int endHour = Int32.Parse(shift.EndTime.Substring(0, 2));
            int startHour = Int32.Parse(shift.StartTime.Substring(0, 2));
            // An end hour before the start hour, or an end equal to the start, is read as the next
            // day, as DataConverter reads it. Example: "22:00" to "06:00" gives (30-22)*3600 =
            // 28800 seconds, and "12:00" to "12:30" gives 1800.
            if (endHour < startHour || (endHour == startHour && shift.EndTime.Substring(3, 2) == shift.StartTime.Substring(3, 2)))
                endHour += 24;
            // The minutes are added on their own and can be negative. Example: 08:45 to 17:15
            // gives 9·3600 + (15−45)·60 = 30600.
            int hour = (endHour - startHour) * 3600;
            int min = (Int32.Parse(shift.EndTime.Substring(3, 2)) - Int32.Parse(shift.StartTime.Substring(3, 2))) * 60;
            return hour + min;
        }
        private int GetShiftEndTime(Shift target)
        {
            // The end is the start plus the duration, so an overnight shift ends after its start
            // instead of wrapping. Example: with a plan start of 00:00, 22:00–06:00 gives 79200 to
            // 108000.
            return GetShiftStartTime(target) + GetShiftDuration(target);
        }
        private bool FindSetupGroup(Workstation w, string sg)
        {
            // A group counts as defined if it appears on either side of any matrix entry. A
            // workstation without entries defines no groups.
            if (w.SetupGroupMatrixEntries == null)
                return false;
            for (int i = 0; i < w.SetupGroupMatrixEntries.Length; i++)
                if (w.SetupGroupMatrixEntries[i].SetupGroupIdAfter.Equals(sg) || w.SetupGroupMatrixEntries[i].SetupGroupIdBefore.Equals(sg))
                    return true;
            return false;
        }
        private bool FindMachine(Workstation w, string m)
        {
            // Requires an exact MachineId match. A workstation without machines never matches.
            if (w.Machines == null || w.Machines.Length == 0)
                return false;
            for (int i = 0; i < w.Machines.Length; i++)
                if (w.Machines[i].MachineId.Equals(m))
                    return true;
            return false;
        }
        private bool FindLeadTime(string supplier)
        {
            // True when any Material-type location link starts at the given supplier id. With no
            // links the result is false.
            LocationLink[] links = optimizer.GetLocationLinks();
            if (links == null)
                return false;
            for (int i = 0; i < links.Length; i++)
                if (links[i].LinkType == LocationLinkType.Material && links[i].SourceLocationId.Equals(supplier))
                    return true;
            return false;
        }
        #endregion

        #region check graph
        /// <summary>
        /// Takes the operation details from the <code>Route</code> and <code>RouteDetail</code> tables and construct a graph
        /// based on it.
        /// </summary>
        private Graph ConstructRouteGraphs()
        {
            // existingRoots holds one node per route-final operation. existingChildren holds nodes
            // for the other operations and shares them across routes, so routes that meet at an
            // operation are joined in the graph.
            Hashtable existingRoots = new Hashtable();
            Hashtable existingChildren = new Hashtable();
            Route[] ops = optimizer.GetRoutes();
            for (int i = 0; i < ops.Length; i++)
            {
                // Routes that end before plan start are left out, and negative start times are
                // clamped to 0 below.
                if (ops[i].ValidityEndTime < 0)
                    continue;

                // The last detail's OperationIdAfter is the route's final operation and becomes a
                // root. Details are read by position, so this relies on SortRoutes having ordered
                // them and on routes without details having been passed to DeleteRoute there.
                Node child = (Node)existingRoots[ops[i].RouteDetails[ops[i].RouteDetails.Length - 1].OperationIdAfter];
                if (child == null)
                {
                    child = new Node(ops[i].RouteDetails[ops[i].RouteDetails.Length - 1].OperationIdAfter);
                    child.Limit = new Period(ops[i].ValidityStartTime < 0 ? 0 : ops[i].ValidityStartTime, ops[i].ValidityEndTime);
                    existingRoots.Add(child.ID, child);
                }
                else
                    child.Limit = new Period(Math.Min(ops[i].ValidityStartTime < 0 ? 0 : ops[i].ValidityStartTime, child.Limit.StartTime), Math.Max(ops[i].ValidityEndTime, child.Limit.EndTime));
                Node currentChild = child;
                // Walking the details from last to first links each operation to its predecessor
                // as a child, so edges point from later operations to earlier ones. Example:
                // details A→B and B→C give root C with child B, and B has child A.
                for (int j = ops[i].RouteDetails.Length - 1; j >= 0; j--)
                {
                    Node ancestor = (Node)existingChildren[ops[i].RouteDetails[j].OperationIdBefore];
                    if (ancestor == null)
                    {
                        ancestor = new Node(ops[i].RouteDetails[j].OperationIdBefore);
                        ancestor.Limit = new Period(ops[i].ValidityStartTime < 0 ? 0 : ops[i].ValidityStartTime, ops[i].ValidityEndTime);
                        // An operation that is already a root is not stored among the children. A
                        // later route that reaches it as a predecessor gets a new node for it.
                        if (!existingRoots.ContainsKey(ops[i].RouteDetails[j].OperationIdBefore))
                            existingChildren.Add(ancestor.ID, ancestor);
                    }
                    else
                        ancestor.Limit = new Period(Math.Min(ops[i].ValidityStartTime < 0 ? 0 : ops[i].ValidityStartTime, ancestor.Limit.StartTime), Math.Max(ops[i].ValidityEndTime, ancestor.Limit.EndTime));
                    // ContainsNode keeps a shared node from being added twice under the same
                    // parent when several routes repeat the same step.
                    if (!currentChild.ContainsNode(ancestor.ID))
                        currentChild.AddChild(ancestor);

                    currentChild = ancestor;
                }
            }
            // The graph is built only from the root table, and every other node is reachable only
            // as a descendant of a root.
            return new Graph(existingRoots);
        }
        #endregion
    }
}
