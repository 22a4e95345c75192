/*
 * Turns manufacturing master data held in hashtables into a CPLEX optimization model, solves it,
 * and reads plan results back out of the solved variables. Callers load the tables with the Add
 * methods, trim them with FilterData, and then call Solve, which validates the data, builds the
 * Pegging helper, constructs every registered modelable in the order workbenches, materials,
 * resources, builds the objective, solves, copies values back, and runs pegging on a fresh
 * connection. The Get result methods (schedule, shipments, requirements, stock, performance,
 * alerts) walk the time-based variables and use the pegging object to split quantities per
 * customer order. State is shared through dataHolder, the modelable tables in mh, pegging, the
 * model assigned only by Solve, and two static members used by other model components.
 */
using System;
using System.Collections;
using System.IO;
using ILOG.Concert;
using ILOG.CPLEX;
using MideVio.Neo.SharedLibrary;
using MideVio.Neo.SharedLibrary.Configuration;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.Variables;
using MideVio.Neo.Optimization.ModelComponents;
using MideVio.Neo.Optimization.Common;
using MideVio.Neo.Optimization.Bridge.Converter.GraphComponents;
using Material = MideVio.Neo.Optimization.ModelComponents.Material;
using Operation = MideVio.Neo.Optimization.ModelComponents.Operation;
using Demand = MideVio.Neo.Optimization.ModelComponents.Demand;
using SupplierPreferenceType = MideVio.Neo.Optimization.Common.SupplierPreferenceType;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
	/// <summary>
	/// Converts manufacturing model to optimization model, solves it then returns back the results.
	/// </summary>
	public class Optimizer : IOptimizer
	{
		/// <summary>
		/// Input tables keyed by id. Each Add method stores its table only if none is stored yet.
		/// FilterData later swaps every table for a trimmed copy, so lookups made after filtering
		/// only see entities reachable from demands, safety stock or fixed orders.
		/// </summary>
		private ModelDataHolder dataHolder;
        /// <summary>
        /// Snapshot cloned from dataHolder in FilterData(), after the first unbounded filter pass
        /// and before the workshop filter and the horizon-bounded pass. It is not read elsewhere in
        /// this class.
        /// </summary>
        private ModelDataHolder mrpData;
		/// <summary>
		/// Operation route graph supplied through SetRouteGraph. PrepareGraphForMaterial reads a
		/// node from it for every operation whose first version has an InProcessProduct, so it must
		/// be set before Solve builds the pegging graph.
		/// </summary>
		private Graph routeGraph;
		/// <summary>
		/// Plan parameters. Solve is the only place that assigns it, so every method that reads the
		/// horizon, the plan start date or the CPLEX parameters, including GetOperation and
		/// FilterData, depends on Solve having run first.
		/// </summary>
		private Model model;
		/// <summary>
		/// Three tables (workbench, material, resource) of IModelable objects keyed by their ID,
		/// filled through AddModelable. Solve walks them to construct the model and to copy solved
		/// values back.
		/// </summary>
		private ModelableHolder mh;
		/// <summary>
		/// Data integrity alerts collected through AddWarningAndError and returned as a copy by
		/// GetDataIntegrityAlerts.
		/// </summary>
		private ArrayList warningsAndErrors;
		/// <summary>
		/// Built in Solve right after data validation. GetShipments, GetSchedule,
		/// GetMaterialRequirement and GetPlanAlerts read order decompositions and transfer
		/// variables from it, so those getters only work after Solve has reached that step.
		/// </summary>
		private Pegging pegging;

		#region Construction & Destruction

		/// <summary>
		/// Only the data holder, the modelable tables and the alert list are created here; model
		/// and pegging stay null until Solve, and routeGraph stays null until SetRouteGraph.
		/// </summary>
		public Optimizer()
		{
			dataHolder = new ModelDataHolder();
			mh = new ModelableHolder();
			warningsAndErrors = new ArrayList();
		}

		#endregion

		#region Construction Methods

		/// <summary>
		/// Populates the Hashtable structure that holds the Workstation data.
		/// </summary>
		/// <param name="workstations">
		/// Hashtable structure that holds all model workstations keyed by workstation names.
		/// </param>
		public void AddWorkstations( Hashtable workstations )
		{
			// The first table passed wins; a later call leaves the stored table unchanged.
			// FilterInvalidKeys still runs on the argument, which matters only when it is the
			// table that was just stored. The same pattern repeats in every Add method below.
			if ( dataHolder.workstations == null )
				dataHolder.workstations = workstations;
			FilterInvalidKeys( workstations );
		}

		/// <summary>
		/// Populates the Hashtable structure that holds the Resource data.
		/// </summary>
		/// <param name="resources">
		/// Hashtable structure that holds resources keyed by resource names.
		/// </param>
		public void AddResources( Hashtable resources )
		{
			// First resources table is kept; entries with null values are removed from the passed
			// table.
			if ( dataHolder.resources == null )
				dataHolder.resources = resources;
			FilterInvalidKeys( resources );
		}

		/// <summary>
		/// Populates the Hashtable structure that holds the manufacturing route data.
		/// </summary>
		/// <param name="routes">
		/// Hashtable structure that holds manufacturing routes keyed by route Ids.
		/// </param>
		public void AddRoutes( Hashtable routes )
		{
			// First routes table is kept; null-valued entries are dropped so route lookups never
			// return a null route for a present key.
			if ( dataHolder.routes == null )
				dataHolder.routes = routes;
			FilterInvalidKeys( routes );
		}

		/// <summary>
		/// Populates the Hashtable structure that holds the operation data. Operations are
		/// alternatives for each other and only one of them can be performed at a time. 
		/// </summary>
		/// <param name="operations">
		/// Hashtable structure that holds operations keyed by operation Ids. Each
		/// operation has a start and end time definition, because an operation may be
		/// valid for some time duration and thus it's updated with a new operation.
		/// </param>
		public void AddOperations( Hashtable operations )
		{
			// Each value is read elsewhere as a SortedList of operation versions, so callers must
			// pass that shape; null-valued ids are removed here.
			if ( dataHolder.operations == null )
				dataHolder.operations = operations;
			FilterInvalidKeys( operations );
		}

		/// <summary>
		/// Populates the Hashtable structure that holds the material data.
		/// </summary>
		/// <param name="materials">
		/// Hashtable structure that holds materials keyed by material ids.
		/// </param>
		public void AddMaterials( Hashtable materials )
		{
			// First materials table is kept; null-valued entries are removed.
			if ( dataHolder.materials == null )
				dataHolder.materials = materials;
			FilterInvalidKeys( materials );
		}

		/// <summary>
		/// Populates the Hashtable structure that holds the customer data.
		/// </summary>
		/// <param name="customers">
		/// Hashtable structure that holds customers keyed by customer ids.
		/// </param>
		public void AddCustomer( Hashtable customers )
		{
			// First customers table is kept; null-valued entries are removed.
			if ( dataHolder.customers == null )
				dataHolder.customers = customers;
			FilterInvalidKeys( customers );
		}

		/// <summary>
		/// Populates the Hashtable structure that holds the supplier data.
		/// </summary>
		/// <param name="suppliers">
		/// Hashtable structure that holds suppliers keyed by supplier ids.
		/// </param>
		public void AddSuppliers( Hashtable suppliers )
		{
			// First suppliers table is kept. GetSystemSupplier later adds a "~MR" entry to
			// whichever suppliers table is current at that time.
			if ( dataHolder.suppliers == null )
				dataHolder.suppliers = suppliers;
			FilterInvalidKeys( suppliers );
		}

		/// <summary>
		/// Closes the one and only optimization library connection.
		/// </summary>
		public void Close()
		{
            // Ends the connection held by OptimizerFactory and clears the static reference. Solve
            // calls this after a usable solution is found and then reads OptimizerFactory.Cplex
            // again, so pegging runs on whatever connection the factory supplies at that moment.
            OptimizerFactory.Cplex.End();
			OptimizerFactory.Cplex = null;
		}

		/// <summary>
		/// Populates the array structure that holds the locational link data. IP requires
		/// non-direct use of inter-locational links, therefore it is not retrieved by
		/// other manufacturing resources by using a Hashtable.
		/// </summary>
		/// <param name="links">
		/// Array structure that holds locational links.
		/// </param>
		public void AddInterLocationalLink( LocationLink[] links )
		{
			// Stored as an array, so no null-entry filtering applies; only the first array passed
			// is kept.
			if ( dataHolder.interLocation == null )
				dataHolder.interLocation = links;
		}

        /// <summary>
        /// Table of planned production orders; FilterData removes entries by ProdOrderID, so the
        /// table is expected to be keyed that way.
        /// </summary>
        public void AddPlannedProductionOrders(Hashtable order)
        {
            if (dataHolder.fixedOrders == null)
                dataHolder.fixedOrders = order;
            FilterInvalidKeys( order );
        }

        /// <summary>
        /// Shift definitions keyed by shift id; FilterData later keeps only shifts referenced by
        /// the workstations that survive filtering.
        /// </summary>
        public void AddShifts(Hashtable shifts)
        {
            if (dataHolder.shifts == null)
                dataHolder.shifts = shifts;
            FilterInvalidKeys( shifts );
        }

        /// <summary>
        /// Off-time calendars keyed by calendar id; FilterData later keeps only calendars
        /// referenced by surviving suppliers.
        /// </summary>
        public void AddOffTimeCalendars(Hashtable calendars)
        {
            if (dataHolder.calendars == null)
                dataHolder.calendars = calendars;
            FilterInvalidKeys( calendars );
        }

		/// <summary>
		/// Converts the manufacturing model into an optimization model. Furthermore, it
		/// also plugs in defined business rules to this model and then solves it.
		/// </summary>
		/// <param name="model">
		/// Plan control parameters and tuning & termination parameter set.
		/// </param>
		/// <returns>
		/// Returns whether optimization library successfully finished constructing and
		/// solving the manufacturing model. Possible return integer values are given by
		/// the code fragment below:
		/// 
		/// 0 -> NonConvergent
		/// 1 -> Infeasible
		/// 2 -> SubOptimal
		/// 3 -> Optimal
		/// </returns>
		public OptimizationResultType Solve( Model model )
        {
			// lastPoint is static, so setting the horizon here also unlocks PlanEndPoint for every
			// other Optimizer in the process.
			this.model = model;
            lastPoint = model.DetailedScheduleDuration;

            #region Cplex Connection Definitions

			// Every file and subdirectory in the temp folder is deleted before solving, so the
			// folder must be dedicated to the solver. A missing folder aborts Solve with
			// DirectoryNotFoundException before any modeling happens.
			DirectoryInfo di = new DirectoryInfo( this.model.CplexParameters.TempFilePath );
            if ( !di.Exists ) throw new DirectoryNotFoundException( this.model.CplexParameters.TempFilePath + " does not exist" );
            DirectoryInfo[] diChildren = di.GetDirectories();
            foreach ( DirectoryInfo diChild in diChildren ) diChild.Delete( true );
            FileInfo[] fiGarbage = di.GetFiles();
            foreach ( FileInfo fi in fiGarbage ) fi.Delete();
		
			// Connection shared through OptimizerFactory; all parameters set below stay on it
			// until Close.
			Cplex cplexConnection = OptimizerFactory.Cplex;
			// CPLEX time limit in seconds, taken from MaxRunTime.
			cplexConnection.SetParam( Cplex.DoubleParam.TiLim, model.MaxRunTime );
            // CPLEX node file setting: 2 writes node files to disk, 3 writes them to disk
            // compressed.
            int scratchDiskUsage = this.model.CplexParameters.UseTempFileCompression ? 3 : 2;
            cplexConnection.SetParam( Cplex.IntParam.NodeFileInd, scratchDiskUsage );
			// Working memory limit for CPLEX before it starts using node files.
			cplexConnection.SetParam( Cplex.DoubleParam.WorkMem, this.model.CplexParameters.MaxMemoryLimit );
			cplexConnection.SetParam( Cplex.IntParam.Threads, this.model.CplexParameters.NumberOfCPUs );
			cplexConnection.SetParam( Cplex.StringParam.WorkDir, this.model.CplexParameters.TempFilePath );
			// SolverEmphasis.Optimality maps to 0, Feasibility to 1, and any other value to 2; the
			// integer is passed straight to the CPLEX MIPEmphasis parameter.
			int CplexMIPEmphasis = 0;
			if ( this.model.CplexParameters.MipEmphasis == SolverEmphasis.Optimality ) CplexMIPEmphasis = 0;
			else if ( this.model.CplexParameters.MipEmphasis == SolverEmphasis.Feasibility ) CplexMIPEmphasis = 1;
			else CplexMIPEmphasis = 2;
			cplexConnection.SetParam( Cplex.IntParam.MIPEmphasis, CplexMIPEmphasis );
			// Integrality tolerance; the same value is later used by GetSchedule and
			// GetSchedulePerformance to decide when a binary variable counts as 1.
			cplexConnection.SetParam( Cplex.DoubleParam.EpInt, this.model.CplexParameters.IntegralityTolerance );
			// Turns off the CPLEX MIP progress log.
			cplexConnection.SetParam( Cplex.IntParam.MIPDisplay, 0 );

            #endregion

            #region Data Validation

            // Validation runs before pegging and modeling because both read the data tables
            // directly.
            AppMessage am = StringResources.Optimizer_Modeler_DataValidationStarting;
            MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, am.MessageCode, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );
            DataValidator dv = new DataValidator( this );
            // A failed check returns NonConvergent without touching the solver, so callers see the
            // same result as a solve that found no solution; the reasons are expected in the data
            // integrity alerts.
            if ( !dv.CheckData( false ) )return OptimizationResultType.NonConvergent;

            #endregion

            #region Pegging

            // Pegging needs the production graph and planned orders before modeling starts, since
            // model components may ask it for order decompositions while they are constructed.
            pegging = ConstructPegging();

            #endregion 

            #region Modeling

            am = StringResources.Optimizer_Modeler_ModelingStarts;
            MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, 0, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );
         
			// Fixed order of construction: workbenches first, then materials, then resources.
			Hashtable[] varTables = new Hashtable[3];
			varTables[0] = mh.workbench;
			varTables[1] = mh.material;
			varTables[2] = mh.resource;
            // A fresh Objective is published through the static ObjectiveFunction before any
            // Construct call; its own Construct runs only after all three tables are done, and the
            // static is then cleared.
            ObjectiveFunction = new Objective();
            for ( int j = 0; j < varTables.Length; j++ )
            {
                // Only picks the log message for the table about to be built.
                switch ( j )
                {
                    case 0:
                        am = StringResources.Optimizer_Modeler_WorkbenchModelingStarts;
                        break;
                    case 1:
                        am = StringResources.Optimizer_Modeler_MaterialModelingStarts;
                        break;
                    case 2:
                        am = StringResources.Optimizer_Modeler_ResourceModelingStarts;
                        break;
                }
                MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, 0, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );
                // Hashtable enumeration order is unspecified, so modelables within one table are
                // constructed in no guaranteed order.
                IDictionaryEnumerator modelableEnum = varTables[j].GetEnumerator();
                modelableEnum.Reset();
                while ( modelableEnum.MoveNext() )
                    ( (IModelable)modelableEnum.Value ).Construct();
            }
			IModelable obj = ObjectiveFunction;
            obj.Construct();
            ObjectiveFunction = null;
            
            #endregion

            #region Solving

            am = StringResources.Optimizer_Modeler_OptimizationStarts;
            MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, 0, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );

            // When the first solve finds no solution and the model demands a convergent answer,
            // the solve is retried with an effectively unlimited time limit, MIPEmphasis 0 and a
            // relative gap of 0.99, so CPLEX may stop at any solution within 99 percent of the
            // bound. The retry's return value is ignored; CheckStatus reads the final status.
            if ( !cplexConnection.Solve() && model.CompletionType == OptimizationCompletionType.ConvergentSolutionOnly )
            {
                cplexConnection.SetParam( Cplex.DoubleParam.TiLim, Math.Pow( 10, 75 ) );
                cplexConnection.SetParam( Cplex.IntParam.MIPEmphasis, 0 );
                cplexConnection.SetParam( Cplex.DoubleParam.EpGap, 0.99 );
                cplexConnection.Solve();
            }

            am = StringResources.Optimizer_Modeler_OptimizationEnds;
            MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, 0, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );

            // Status is read from the connection that just solved; pegging later reuses
            // OptimizerFactory, so CheckStatus called after Solve returns may reflect the pegging
            // solve instead.
            OptimizationResultType status = CheckStatus();
            if ( status == OptimizationResultType.SubOptimal  || status == OptimizationResultType.Optimal )
            {
				// Solved values are copied into the model variables before Close, since the result
				// getters read variables after the connection has been replaced.
				for ( int j = 0; j < varTables.Length; j++ )
				{
					IDictionaryEnumerator modelableEnum = varTables[j].GetEnumerator();
					modelableEnum.Reset();
					while ( modelableEnum.MoveNext() )
						( (IModelable)modelableEnum.Value ).CopyAssignedValuesToVariables();
				}
				
                // Do pegging
                Close();
			    // The replacement connection gets the same memory, thread, work folder, emphasis
			    // and tolerance settings, but no time limit and no gap, so pegging runs with the
			    // CPLEX defaults for those.
			    cplexConnection = OptimizerFactory.Cplex;
                scratchDiskUsage = this.model.CplexParameters.UseTempFileCompression ? 3 : 2;
                cplexConnection.SetParam( Cplex.IntParam.NodeFileInd, scratchDiskUsage );
			    cplexConnection.SetParam( Cplex.DoubleParam.WorkMem, this.model.CplexParameters.MaxMemoryLimit );
			    cplexConnection.SetParam( Cplex.IntParam.Threads, this.model.CplexParameters.NumberOfCPUs );
			    cplexConnection.SetParam( Cplex.StringParam.WorkDir, this.model.CplexParameters.TempFilePath );
			    CplexMIPEmphasis = 0;
			    if ( this.model.CplexParameters.MipEmphasis == SolverEmphasis.Optimality ) CplexMIPEmphasis = 0;
			    else if ( this.model.CplexParameters.MipEmphasis == SolverEmphasis.Feasibility ) CplexMIPEmphasis = 1;
			    else CplexMIPEmphasis = 2;
			    cplexConnection.SetParam( Cplex.IntParam.MIPEmphasis, CplexMIPEmphasis );
			    cplexConnection.SetParam( Cplex.DoubleParam.EpInt, this.model.CplexParameters.IntegralityTolerance );
			    cplexConnection.SetParam( Cplex.IntParam.MIPDisplay, 0 );

                // Pegging builds its own model, so it gets a new Objective in the static slot;
                // this one is not cleared afterwards.
                ObjectiveFunction = new Objective();
                // Pegging is skipped when it reports it cannot run, in which case order
                // decomposition lookups used by the getters depend on what Pegging returns without
                // a run.
                if ( pegging.CanRun )
                {
                    am = StringResources.Optimizer_Modeler_PeggingStarts;
                    MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, 0, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );

                    pegging.DoPegging();
                }
            }

            am = StringResources.Optimizer_Modeler_SolutionCompleted;
            MideVio.Neo.SharedLibrary.Common.WriteLog( this.model.ContextInfo, am.Message, "NeoRequestProcessorLog", 0, 0, Microsoft.Practices.EnterpriseLibrary.Logging.Severity.Information, "OptimizerConverter" );

            // For NonConvergent and Infeasible results the connection is not closed here, so the
            // caller must call Close.
            return status;
            
            #endregion
        }

        /// <summary>
        /// Maps CPLEX status: Feasible becomes SubOptimal, Infeasible or InfeasibleOrUnbounded
        /// becomes Infeasible, Optimal becomes Optimal, and every other status (for example
        /// Unbounded or Unknown) becomes NonConvergent.
        /// </summary>
        public OptimizationResultType CheckStatus()
        {
            Cplex cplexConnection = OptimizerFactory.Cplex;
            Cplex.Status status = cplexConnection.GetStatus();

            if ( status == Cplex.Status.Feasible )
                return OptimizationResultType.SubOptimal;
            else if ( status == Cplex.Status.Infeasible || status == Cplex.Status.InfeasibleOrUnbounded )
                return OptimizationResultType.Infeasible;
            else if ( status == Cplex.Status.Optimal )
                return OptimizationResultType.Optimal;
            else
                return OptimizationResultType.NonConvergent;
        }

		/// <summary>
		/// Builds one DemandShipment per shipped quantity per customer order and period. Demandable
		/// and raw materials are scanned together; for each demand the customer's shipment variable
		/// for that material is walked period by period, and the shipped amount is matched against
		/// the demand records whose ship date lies in that period.
		/// </summary>
		public DemandShipment[] GetShipments()
		{
			Cplex cplexConnection = OptimizerFactory.Cplex;
            DateTime startOfDuration = model.PlanStartDate;
            ArrayList al = new ArrayList();

            // Both lists already exclude "~Dummy-" materials, so dummy materials never produce
            // shipments.
            DemandableMaterial[] demandableMaterials = GetDemandableMaterials();
            RawMaterial[] rawMaterials = GetRawMaterials();
            Material[] all = new Material[demandableMaterials.Length + rawMaterials.Length];
            demandableMaterials.CopyTo( all, 0 );
            rawMaterials.CopyTo( all, demandableMaterials.Length );
            for ( int i = 0; i < all.Length; i++ )
            {
                Material m = all[i];
                // Demand records come from the filtered data table, not from the model component,
                // so ship dates and order ids are the original input values.
                MideVio.Neo.ModelData.Material materialData = (MideVio.Neo.ModelData.Material)dataHolder.materials[m.ID];
                Demand[] demands = ( m is RawMaterial ) ? ( (RawMaterial)m ).GetDemands() : ( (DemandableMaterial)m ).GetDemands();
                if ( demands == null )continue;

                for ( int j = 0; j < demands.Length; j++ )
                {
                    TimeBasedVariable tbv = demands[j].Customer.GetMaterialShipmentVar( m );
                    tbv.Reset();
                    // Decompositions are fetched only in customer-based mode; in the other mode
                    // this stays null and is never read.
                    IOrderDecomposition[] decomposedOrders = null;
                    if ( GetModel().IsCustomerBasedSchedule )
                        decomposedOrders = pegging.GetOrderDecomposition( tbv );
                    while ( tbv.HasMoreElements )
                    {
                        IVariable v = tbv.NextVariable();
                        double shipmentQty = v.GetValue();
                        // Rounded to four decimals, then floored for integer materials; for
                        // example 12.99996 rounds to 13.0, while 12.7 floors to 12.
                        shipmentQty = Math.Round( shipmentQty, 4 );
                        if ( m.UnitType == VariableType.Integer )
                            shipmentQty = Math.Floor( shipmentQty );
                        // Periods with nothing shipped yield no records.
                        if ( shipmentQty <= 0 ) continue;
                        ArrayList temp = new ArrayList();
                        // Collects demand records for this customer whose ship date falls in the
                        // half-open window from period start to period end; for a period from 3600
                        // to 7200 seconds, a ship date exactly at plan start plus 7200 seconds
                        // belongs to the next period.
                        for ( int l = 0; l < materialData.Demands.Count; l++ )
                        {
                            if ( materialData.Demands[l].ShipDate.CompareTo( startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime ) ) >= 0 &&
                                materialData.Demands[l].ShipDate.CompareTo( startOfDuration.AddSeconds( tbv.CurrentTimePeriod().EndTime ) ) < 0 &&
                                materialData.Demands[l].CustomerId.Equals( demands[j].Customer.ID ) )
                                temp.Add( materialData.Demands[l] );
                        }
                        // Customer-based mode ignores shipmentQty and reports, for each matching
                        // demand record, the quantity pegged to that exact customer and order in
                        // this period.
                        if ( GetModel().IsCustomerBasedSchedule )
                        {
                            for ( int l = 0;l < temp.Count;l++ )
                            {
                                MideVio.Neo.ModelData.Demand d = (MideVio.Neo.ModelData.Demand)temp[l];
                                for ( int k = 0; k < decomposedOrders.Length; k++ )
                                {
                                    if ( d.CustomerId.Equals( decomposedOrders[k].CustomerId ) &&
                                        d.OrderId.Equals( decomposedOrders[k].OrderId ) )
                                    {
                                        // Only the first variable starting in this period is read;
                                        // quantities at or below zero after rounding are skipped.
                                        double calculatedQty = Math.Round( decomposedOrders[k].Bi.GetVariablesStartingBetween( tbv.CurrentTimePeriod(), 0 )[0].GetValue(), 4 );
                                        if ( calculatedQty <= 0 )
                                        {
                                            continue;
                                        }
                                        DemandShipment ds = new DemandShipment();
                                        ds.CustomerId = d.CustomerId;
                                        ds.CustomerOrderId = d.OrderId;
                                        ds.MaterialId = m.ID;
                                        ds.Quantity = calculatedQty;
                                        ds.ShipmentDate = startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime );
                                        al.Add( ds );
                                        // Stops at the first decomposition matching customer and
                                        // order, so one record is emitted per demand record at
                                        // most.
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Splits the shipped amount over the matching demand records in list
                            // order: each record takes its own quantity except the last, which
                            // takes whatever remains. For 25 shipped against records of 10 and 8,
                            // the first gets 10 and the second 15; for 15 shipped, they get 10 and
                            // 5. With no matching records nothing is emitted for this period.
                            for ( int l = 0; shipmentQty > 0 && l < temp.Count; l++ )
                            {
                                MideVio.Neo.ModelData.Demand m1 = (MideVio.Neo.ModelData.Demand)temp[l];
                                DemandShipment ds = new DemandShipment();
                                ds.CustomerId = demands[j].Customer.ID;
                                ds.CustomerOrderId = m1.OrderId;
                                ds.MaterialId = m.ID;
                                ds.Quantity = shipmentQty > m1.Quantity && l < temp.Count - 1 ? m1.Quantity : shipmentQty;
                                shipmentQty -= ds.Quantity;
                                ds.ShipmentDate = startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime );
                                al.Add( ds );
                            }
                        }
                    }
                }
            }
            // Records are returned in collection order: demandable materials first, then raw
            // materials.
            DemandShipment[] ret = new DemandShipment[al.Count];
            al.CopyTo( ret );
            return ret;
		}

        /// <summary>
        /// Builds a square matrix indexed by mode, where index 0 is the idle mode and index i is
        /// modes[i-1]; entry [from][to] holds the transition variables for that switch. The
        /// diagonal stays null. For two modes the result is 3 by 3 with six non-null entries. Every
        /// non-null entry has its P, F and Z enumerators reset so callers can walk them from the
        /// first period.
        /// </summary>
        private IModeTransitionVariables[][] ConstructTransitionVariablesMatrix( IMode[] modes, IMode idle )
        {
            // build the array and fill with the transition-variable array
            // we have n+1 modes and n^2+2n+1 different variables
            IModeTransitionVariables[][] tVarMatrix = new IModeTransitionVariables[modes.Length + 1][];
            // Row 0 holds transitions out of idle into each real mode.
            tVarMatrix[0] = new IModeTransitionVariables[modes.Length + 1];
            tVarMatrix[0][0] = null; // no transition from idle to idle
            for ( int i = 1; i < modes.Length + 1; i++ )
            {
                Mode m = (Mode)modes[i - 1];
                tVarMatrix[0][i] = idle.GetTransitionVariables( m );
                tVarMatrix[0][i].P.Reset();
                tVarMatrix[0][i].F.Reset();
                tVarMatrix[0][i].Z.Reset();
            }
            for ( int i = 0; i < modes.Length; i++ )
            {
                Mode from = (Mode)modes[i];
                // The first transition is always from current mode to idle
                tVarMatrix[i + 1] = new IModeTransitionVariables[modes.Length + 1];
                // Column 0 of each row holds the transition from that mode back to idle.
                tVarMatrix[i + 1][0] = from.GetTransitionVariables( idle );
                tVarMatrix[i + 1][0].P.Reset();
                tVarMatrix[i + 1][0].F.Reset();
                tVarMatrix[i + 1][0].Z.Reset();
                for ( int ii = 0; ii < modes.Length; ii++ )
                {
                    if ( i == ii ) tVarMatrix[i + 1][ii + 1] = null; // no setup between current mode and the same mode
                    else
                    {
                        Mode to = (Mode)modes[ii];

                        tVarMatrix[i + 1][ii + 1] =
                            from.GetTransitionVariables( to );
                        tVarMatrix[i + 1][ii + 1].P.Reset();
                        tVarMatrix[i + 1][ii + 1].F.Reset();
                        tVarMatrix[i + 1][ii + 1].Z.Reset();
                    }
                }
            }
            return tVarMatrix;
        }

        /// <summary>
        /// Turns planned production orders into Schedule records for the fixed part of the plan.
        /// Times are stored as seconds after PlanStartDate and converted to dates here; setup is
        /// given zero length at the operation start.
        /// </summary>
        private Schedule[] GetFixedSchedules()
        {
            PlannedProductionOrder[] fixedOrders = GetPlannedOrders();
            // Null is returned when no planned order table was loaded.
            if ( fixedOrders == null ) return null;
            Schedule[] ret = new Schedule[fixedOrders.Length];
            for ( int i = 0; i < fixedOrders.Length; i++ )
            {
                // Orders with an end time of zero or below are skipped, leaving their slot in the
                // returned array null; callers must allow null entries.
                if ( fixedOrders[i].OperationEndTime <= 0 ) continue;
                ret[i] = new Schedule();
                ret[i].CustomerId = fixedOrders[i].CustomerId;
                ret[i].CustomerOrderId = fixedOrders[i].CustomerOrderId;
                // Input materials and output material come from the first operation version whose
                // validity window contains the order's start time; if no version matches, both
                // stay at their defaults.
                MideVio.Neo.ModelData.Operation[] oprs = GetOperation( fixedOrders[i].OperationId );
                for ( int k = 0; k < oprs.Length; k++ )
                {
                    if ( oprs[k].ValidityStartTime <= fixedOrders[i].OperationStartTime && 
                        oprs[k].ValidityEndTime >= fixedOrders[i].OperationStartTime )
                    {
                        if ( oprs[k].OperationInputMaterials == null )
                            ret[i].InputMaterials = null;
                        else
                        {
                            // Input quantities are the per-operation quantities from the data, not
                            // scaled by the order quantity.
                            ret[i].InputMaterials = new ScheduleInputMaterial[oprs[k].OperationInputMaterials.Length];
                            for (int p = 0;p < ret[i].InputMaterials.Length;p++ )
                            {
                                ret[i].InputMaterials[p] = new ScheduleInputMaterial();
                                ret[i].InputMaterials[p].MaterialId = oprs[k].OperationInputMaterials[p].MaterialId;
                                ret[i].InputMaterials[p].Quantity = oprs[k].OperationInputMaterials[p].Quantity;
                            }
                        }
                        ret[i].MaterialId = oprs[k].InProcessProduct;
                        break;
                    }
                }
                ret[i].MachineId = fixedOrders[i].MachineId;
                ret[i].OperationEndTime = GetModel().PlanStartDate.AddSeconds( fixedOrders[i].OperationEndTime );
                ret[i].OperationId = fixedOrders[i].OperationId;
                ret[i].OperationStartTime = GetModel().PlanStartDate.AddSeconds( fixedOrders[i].OperationStartTime );
                ret[i].Quantity = fixedOrders[i].Quantity;
                ret[i].ResourceDetails = fixedOrders[i].ResourceDetailIds;
                ret[i].SetupEndTime = ret[i].OperationStartTime;
                ret[i].SetupStartTime = ret[i].OperationStartTime;
                ret[i].WorkOrderId = fixedOrders[i].WorkOrderId;
            }
            return ret;
        }

        /// <summary>
        /// Recursively finds how much of node w's quantity can still be allocated along one path
        /// down the work order graph. A leaf returns its value minus what is already allocated for
        /// this parent. A non-leaf accumulates positive transfer quantities over its children in
        /// Children order, and the first child whose running total exceeds the current allocation
        /// and which itself can allocate something decides the result, capped by that child's
        /// transfer. The return is the smaller of w's remainder and that amount. Example: value 10,
        /// current allocation 4, transfers 3 and 5: the total reaches 8 at the second child, whose
        /// recursive result 6 is capped to 5, giving min(6, 5) = 5.
        /// </summary>
        private double GetAllocationInfo( WorkOrderNode w, WorkOrderNode parent )
        {
            if ( w.Children.Count == 0 )
                if ( parent != null )
                    return Math.Round( w.Variable.GetValue() - w.GetPreviousCumulative( parent ) - w.GetAllocationBy( parent ), 4 );
                else
                    return Math.Round( w.Variable.GetValue() - w.GetAllocationBy( w ), 4 );
            // The allocation already made is counted relative to the parent for inner nodes, or to
            // the node itself for a root.
            double currentAllocation = 0;
            if ( parent != null )
                currentAllocation = w.GetPreviousCumulative( parent ) + w.GetAllocationBy( parent );
            else
                currentAllocation = w.GetAllocationBy( w );
            double remAlloc = Math.Round( w.Variable.GetValue() - currentAllocation, 4 );
            WorkOrderNode WOChild = null;
            double accQty = 0, allocQty = 0;
            bool hasAlloc = false;
            for ( int i = 0; i < w.Children.Count; i++ )
            {
                ArrayList curr = (ArrayList)w.Children.GetByIndex( i );
                for ( int k = 0; k < curr.Count; k++ )
                {
                    WOChild = (WorkOrderNode)curr[k];
                    // Transfers are rounded to four decimals and non-positive ones are ignored, so
                    // they do not advance the running total.
                    double transferQty = Math.Round( pegging.GetTransferVariable( w.Variable, WOChild.Variable ).GetValue(), 4 );
                    if ( transferQty <= 0 ) continue;
                    accQty += transferQty;
                    // Children whose transfers are already covered by earlier allocations are
                    // passed over; only the child where the running total first goes past the
                    // current allocation is considered.
                    if ( accQty > currentAllocation )
                    {
                        allocQty = Math.Round( GetAllocationInfo( WOChild, w ), 4 );
                        if ( allocQty > transferQty )
                            allocQty = transferQty;
                        if ( allocQty > 0 )
                        {
                            hasAlloc = true;
                            break;
                        }
                    }
                }
                if ( hasAlloc )
                    break;
            }
            // If no child could allocate, allocQty stays 0 and the result is at most 0, which
            // stops the loop in ConstructScheduleSections.
            return remAlloc < allocQty ? remAlloc : allocQty;
        }

        /// <summary>
        /// Records one allocation of qty under allocationId in sTable and pushes the same quantity
        /// down the path that GetAllocationInfo would choose. sTable maps a node's variable to a
        /// SortedList keyed by parent key (0 for a root), whose values are SortedLists from
        /// allocation id to ScheduleSection. The node's own allocation state is updated only after
        /// the child is chosen and recursed into, so the choice here sees the same state
        /// GetAllocationInfo saw.
        /// </summary>
        private void Allocate( WorkOrderNode w, WorkOrderNode parent, double qty, string allocationId, Hashtable sTable )
        {
            ScheduleSection sSecTemplate = new ScheduleSection();
            sSecTemplate.Quantity = qty;
            sSecTemplate.WorkOrderRoute = allocationId;
            SortedList tAllocList = null;
            if ( sTable.ContainsKey( w.Variable ) )
                tAllocList = (SortedList)sTable[w.Variable];
            else
            {
                tAllocList = new SortedList();
                // The per-variable list is created on first use so later allocations through the
                // same node share it.
                sTable.Add( w.Variable, tAllocList );
            }
            SortedList pWoLists = null;
            int key = 0;
            if ( parent != null )
                key = w.GetParentKey( parent );
            if ( tAllocList.ContainsKey( key ) )
                pWoLists = (SortedList)tAllocList[key];
            else
            {
                pWoLists = new SortedList();
                tAllocList.Add( key, pWoLists );
            }
            // Adding an id that is already present throws, so each allocation id may pass through
            // a node under a given parent only once; ConstructScheduleSections gives every call a
            // new id. Keys sort as strings, so "~NEO-10" comes before "~NEO-2".
            pWoLists.Add( allocationId, sSecTemplate );
            if ( w.Children.Count != 0 )
            {
                // Child selection repeats the rule in GetAllocationInfo so the recorded path
                // matches the quantity that was computed.
                double currentAllocation = 0;
                if ( parent != null )
                    currentAllocation = w.GetPreviousCumulative( parent ) + w.GetAllocationBy( parent );
                else
                    currentAllocation = w.GetAllocationBy( w );
                WorkOrderNode child = null;
                double accQty = 0, allocQty = 0;
                bool hasAlloc = false;
                for ( int i = 0; i < w.Children.Count; i++ )
                {
                    ArrayList curr = (ArrayList)w.Children.GetByIndex( i );
                    for ( int k = 0; k < curr.Count; k++ )
                    {
                        child = (WorkOrderNode)curr[k];
                        double transferQty = Math.Round( pegging.GetTransferVariable( w.Variable, child.Variable ).GetValue(), 4 );
                        if ( transferQty <= 0 ) continue;
                        accQty += transferQty;
                        if ( accQty > currentAllocation )
                        {
                            allocQty = Math.Round( GetAllocationInfo( child, w ), 4 );
                            if ( allocQty > transferQty )
                                allocQty = transferQty;
                            if ( allocQty > 0 )
                            {
                                hasAlloc = true;
                                break;
                            }
                        }
                    }
                    if ( hasAlloc )
                        break;
                }
                // The same quantity and id continue into the chosen child, so one allocation id
                // traces a single chain of work orders.
                Allocate( child, w, qty, allocationId, sTable );
            }
            // Allocation is recorded against the parent, or against the node itself for a root,
            // matching how GetAllocationBy is queried above.
            if ( parent == null )
                w.Allocate( qty, w );
            else
                w.Allocate( qty, parent );
        }

        /// <summary>
        /// Builds the table of pre-split schedule sections used by GetSchedule. It links every
        /// consuming route variable to its replenishing route variables in a graph of
        /// WorkOrderNodes, both ways and with each side's period start, then drains every node that
        /// has no parent by repeatedly asking GetAllocationInfo for an amount and recording it with
        /// Allocate. An empty table is returned when pegging has no consuming route variables.
        /// </summary>
        private Hashtable ConstructScheduleSections( Workbench[] wbArr )
        {
            Hashtable retVal = new Hashtable();
            Hashtable orderGraphNodes = new Hashtable();
            IVariable[] consumingRouteVariables = pegging.GetConsumingRouteVariables();
            if ( consumingRouteVariables != null )
            {
                for ( int i = 0; i < consumingRouteVariables.Length; i++ )
                {
                    IVariable orderGraphKey = consumingRouteVariables[i];
                    WorkOrderNode workOrderRoot = null;
                    // Nodes are shared by variable, so a variable that replenishes several
                    // consumers becomes one node with several parents.
                    if ( orderGraphNodes.ContainsKey( orderGraphKey ) )
                        workOrderRoot = (WorkOrderNode)orderGraphNodes[orderGraphKey];
                    else
                    {
                        workOrderRoot = new WorkOrderNode( pegging );
                        workOrderRoot.Variable = orderGraphKey;
                        orderGraphNodes.Add( orderGraphKey, workOrderRoot );
                    }
                    IVariable[] child = pegging.GetReplenishingRouteVariables( orderGraphKey );
                    if ( child != null )
                    {
                        for ( int j = 0; j < child.Length; j++ )
                        {
                            IVariable orderGraphChildKey = child[j];
                            WorkOrderNode woChild = null;
                            if ( orderGraphNodes.ContainsKey( orderGraphChildKey ) )
                                woChild = (WorkOrderNode)orderGraphNodes[orderGraphChildKey];
                            else
                            {
                                woChild = new WorkOrderNode( pegging );
                                woChild.Variable = orderGraphChildKey;
                                orderGraphNodes.Add( orderGraphChildKey, woChild );
                            }
                            workOrderRoot.AddChild( woChild, pegging.GetRouteVariablePeriodStart( orderGraphChildKey ) );
                            woChild.AddParent( workOrderRoot, pegging.GetRouteVariablePeriodStart( orderGraphKey ) );
                        }
                    }
                }
                // Allocation ids are this prefix plus a running index shared across all roots, so
                // each id is unique within one call.
                string SCHED_CODE = "~NEO-";
                int allocationIndex = 0;
                foreach ( WorkOrderNode w in orderGraphNodes.Values )
                {
                    // Only nodes without parents start allocations; every other node is reached
                    // through the recursion.
                    if ( w.Parents.Count != 0 ) continue;
                    double tQty = Math.Round( w.GetTotalQuantity(), 4 );
                    double allocated = 0;
                    // Stops once the unallocated remainder is within the integrality tolerance, or
                    // as soon as no further amount can be allocated, which prevents an endless
                    // loop when the graph cannot absorb the rest.
                    while ( Math.Round( tQty - allocated, 4 ) > model.CplexParameters.IntegralityTolerance )
                    {
                        double allocation = Math.Round( GetAllocationInfo( w, null ), 4 );
                        if ( allocation <= 0 )
                            break;
                        Allocate( w, null, allocation, SCHED_CODE + allocationIndex, retVal );
                        allocationIndex++;
                        allocated += allocation;
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Produces the production schedule: one Schedule per operation run on each workbench, with
        /// per-customer-order sections, followed by the fixed schedules from planned orders. Each
        /// workbench takes one of two paths depending on whether every transition between its modes
        /// is short (at most 1); short-transition workbenches are read period by period from the
        /// mode activity variables, the others from the transition variable matrix.
        /// </summary>
        public Schedule[] GetSchedule()
        {
            Workbench[] mModelable = GetModelableWorkbenches();
            // Allocation sections are built before any schedule so that sections found for an
            // order variable can be reused and retimed below.
            Hashtable scheduleSecTable = ConstructScheduleSections( mModelable );
            ArrayList schedules = new ArrayList();
            Cplex cplexConnection = OptimizerFactory.Cplex;
            DateTime startOfDuration = model.PlanStartDate;
            for ( int i = 0; i < mModelable.Length; i++ )
            {
                Workbench m = mModelable[i];

                IMode[] modes = m.GetModes();

                // Note that the index of the idle mode is 0
                IMode[] tempModes = new IMode[modes.Length + 1];
                IMode idle = m.WorkbenchIdleMode;
                tempModes[0] = idle;
                modes.CopyTo( tempModes, 1 );
                bool inOnlyOneMode = true;
                // Checks every transition into each mode, using ToIdle for transitions into idle;
                // the first transition longer than 1 switches the workbench to the matrix path.
                // For modes A and B with an A to B time of 2, the flag becomes false.
                for ( int k = 0; k < tempModes.Length; k++ )
                {
                    if ( inOnlyOneMode )
                    {
                        for ( int t = 0; t < tempModes.Length; t++ )
                        {
                            if ( t == k ) continue;
                            IMode from = tempModes[t];
                            double transTime = 0;
                            IMode to = tempModes[k];
                            if ( k > 0 )
                                transTime = from.GetTransitionTime( to );
                            else
                                transTime = from.SetupGroup.ToIdle;
                            if ( transTime > 1 )
                            {
                                inOnlyOneMode = false;
                                break;
                            }
                        }
                    }
                    else
                        break;
                }
                if ( inOnlyOneMode )
                {
                    // Workbenches without idle mode activity variables are left out of the
                    // schedule.
                    if ( m.WorkbenchIdleMode.P == null ) continue;
                    for ( int k = 0; k < tempModes.Length; k++ )
                        tempModes[k].P.Reset();
                    bool firstSchedule = true;
                    IMode currentMode = m.CurrentMode;
                    IMode lastMode = null;
                    // The idle mode's P drives the loop, and every mode's P is advanced once per
                    // pass, so all of them are walked in step period by period.
                    while ( tempModes[0].P.HasMoreElements )
                    {
                        bool isFirstGood = false;
                        for ( int k = 0; k < tempModes.Length; k++ )
                        {
                            tempModes[k].P.NextVariable();
                            IVariable v = tempModes[k].P.CurrentVariable();
                            // A mode counts as active when its value is at least 1 minus the
                            // tolerance; with a tolerance of 0.00001, 0.99999 qualifies.
                            if ( v.GetValue() >= 1 - model.CplexParameters.IntegralityTolerance )
                            {
                                Period currPeriod = tempModes[k].P.CurrentTimePeriod();
                                lastMode = tempModes[k];
                                int setupStart = 0;
                                int setupEnd = 0;
                                int operationStart = 0;
                                int operationEnd = 0;
                                // For a working mode, each operation of its setup group with a
                                // positive rounded quantity starting in this period becomes a
                                // schedule entry.
                                if ( k != 0 )
                                {
                                    Operation[] operat = lastMode.SetupGroup.GetOperations();
                                    bool schedulable = false;
                                    for ( int j = 0; j < operat.Length; j++ )
                                    {
                                        IVariable[] variablesStarting = operat[j].B.GetVariablesStartingBetween( currPeriod, 0 );

                                        if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;

                                        IVariable bb = variablesStarting[0];

                                        double qty = bb.GetValue();
                                        qty = Math.Round( qty, 4 );
                                        if ( qty <= 0 ) continue;
                                        isFirstGood = true;
                                        // The first operation in the period carries the setup. If
                                        // the previous pass also produced work, the setup starts
                                        // at the period start; otherwise it is moved back by
                                        // transition time times TimeScale so the run itself starts
                                        // at the period start. Later operations in the same period
                                        // follow on with zero-length setup.
                                        if ( !schedulable )
                                        {
                                            schedulable = true;
                                            if ( firstSchedule )
                                                setupStart = currPeriod.StartTime;
                                            else
                                                setupStart = currPeriod.StartTime - (int)Math.Round( currentMode.GetTransitionTime( lastMode ) * m.WorkStation.TimeScale );
                                            setupEnd = setupStart + (int)Math.Round( currentMode.GetTransitionTime( lastMode ) * m.WorkStation.TimeScale );
                                        }
                                        else
                                        {
                                            setupStart = operationEnd;
                                            setupEnd = operationEnd;
                                        }
                                        operationStart = setupEnd;
                                        // Duration is floor(qty / BaseQuantity / capacity *
                                        // OperationTime); for qty 50, BaseQuantity 10, capacity 2
                                        // and OperationTime 60 this gives 150 seconds.
                                        operationEnd = operationStart + (int)Math.Floor( qty / operat[j].BaseQuantity / m.GetCapacityForTime( currPeriod.StartTime ) * operat[j].OperationTime );
                                        currentMode = lastMode;
                                        Schedule s = new Schedule();
                                        ArrayList temp = new ArrayList();
                                        MaterialInput[] inputMaterials = operat[j].GetInputMaterials();
                                        for ( int t = 0; t < inputMaterials.Length; t++ )
                                        {
                                            // Dummy input materials are left out, and each input
                                            // quantity is scaled by the produced quantity.
                                            if ( inputMaterials[t].Material.ID.IndexOf( "~Dummy-" ) != -1 ) continue;
                                            ScheduleInputMaterial sim = new ScheduleInputMaterial();
                                            sim.MaterialId = inputMaterials[t].Material.ID;
                                            sim.Quantity = inputMaterials[t].Quantity * qty;
                                            temp.Add( sim );
                                        }
                                        ScheduleInputMaterial[] inn = new ScheduleInputMaterial[temp.Count];
                                        temp.CopyTo( inn );
                                        s.InputMaterials = inn;
                                        s.MachineId = m.ID;
                                        // A dummy output material is reported as a null material
                                        // id.
                                        if ( operat[j].OutputMaterial.ID.IndexOf( "~Dummy-" ) == -1 )
                                            s.MaterialId = operat[j].OutputMaterial.ID;
                                        else
                                            s.MaterialId = null;

                                        s.OperationEndTime = startOfDuration.AddSeconds( operationEnd );

                                        s.OperationId = operat[j].ID;

                                        s.OperationStartTime = startOfDuration.AddSeconds( operationStart );

                                        s.Quantity = qty;

                                        s.ResourceDetails = null;

                                        s.SetupEndTime = startOfDuration.AddSeconds( setupEnd );

                                        s.SetupStartTime = startOfDuration.AddSeconds( setupStart );

                                        s.WorkOrderId = null;

                                        schedules.Add( s );
                                        ArrayList arrSecs = new ArrayList();

                                        // Sections are laid end to end from the operation start,
                                        // one group per customer order with a positive quantity in
                                        // this period. Sections already built by
                                        // ConstructScheduleSections for that order variable are
                                        // reused and get new times; otherwise one section with the
                                        // order's quantity is created. Only the first section
                                        // carries the schedule's setup window.
                                        IOrderDecomposition[] customerOrders = pegging.GetOrderDecomposition( operat[j].B );
                                        bool firstSection = true;
                                        int iterator = operationStart;
                                        for ( int chi = 0; chi < customerOrders.Length; chi++ )
                                        {
                                            IVariable[] orderVariablesStarting = customerOrders[chi].Bi.GetVariablesStartingBetween( currPeriod, 0 );
                                            if ( orderVariablesStarting == null || orderVariablesStarting.Length == 0 ) continue;

                                            IVariable demandVar = orderVariablesStarting[0];
                                            double cQty = demandVar.GetValue();
                                            cQty = Math.Round( cQty, 4 );
                                            if ( cQty <= 0 ) continue;
                                            if ( scheduleSecTable.ContainsKey( orderVariablesStarting[0] ) )
                                            {
                                                SortedList allocations = (SortedList)scheduleSecTable[orderVariablesStarting[0]];
                                                for ( int nTable = 0; nTable < allocations.Count; nTable++ )
                                                {
                                                    SortedList allocChildren = (SortedList)allocations.GetByIndex( nTable );
                                                    for ( int nChildren = 0; nChildren < allocChildren.Count; nChildren++ )
                                                    {
                                                        ScheduleSection ss = (ScheduleSection)allocChildren.GetByIndex( nChildren );
                                                        ss.CustomerId = customerOrders[chi].CustomerId;
                                                        ss.CustomerOrderId = customerOrders[chi].OrderId;
                                                        ss.OperationStartTime = startOfDuration.AddSeconds( iterator );
                                                        if ( firstSection )
                                                        {
                                                            ss.SetupEndTime = startOfDuration.AddSeconds( setupEnd );
                                                            ss.SetupStartTime = startOfDuration.AddSeconds( setupStart );
                                                            firstSection = false;
                                                        }
                                                        else
                                                        {
                                                            ss.SetupEndTime = startOfDuration.AddSeconds( iterator );
                                                            ss.SetupStartTime = startOfDuration.AddSeconds( iterator );
                                                        }
                                                        // Each reused section's length uses the same
                                                        // duration formula with the section's own quantity.
                                                        iterator += (int)Math.Floor( ss.Quantity / operat[j].BaseQuantity / m.GetCapacityForTime( currPeriod.StartTime ) * operat[j].OperationTime );
                                                        ss.OperationEndTime = startOfDuration.AddSeconds( iterator );
                                                        arrSecs.Add( ss );
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                ScheduleSection ss = new ScheduleSection();
                                                ss.CustomerId = customerOrders[chi].CustomerId;
                                                ss.CustomerOrderId = customerOrders[chi].OrderId;
                                                ss.OperationStartTime = startOfDuration.AddSeconds( iterator );
                                                if ( firstSection )
                                                {
                                                    ss.SetupEndTime = startOfDuration.AddSeconds( setupEnd );
                                                    ss.SetupStartTime = startOfDuration.AddSeconds( setupStart );
                                                    firstSection = false;
                                                }
                                                else
                                                {
                                                    ss.SetupEndTime = startOfDuration.AddSeconds( iterator );
                                                    ss.SetupStartTime = startOfDuration.AddSeconds( iterator );
                                                }
                                                iterator += (int)Math.Floor( cQty / operat[j].BaseQuantity / m.GetCapacityForTime( currPeriod.StartTime ) * operat[j].OperationTime );
                                                ss.OperationEndTime = startOfDuration.AddSeconds( iterator );
                                                ss.Quantity = cQty;
                                                arrSecs.Add( ss );
                                            }
                                        }
                                        ScheduleSection[] sections = new ScheduleSection[arrSecs.Count];
                                        arrSecs.CopyTo( sections );
                                        s.Sections = sections;
                                    }
                                }
                                else
                                    currentMode = lastMode;
                            }
                        }
                        // Records whether this period produced work, which decides where the next
                        // setup is placed.
                        if ( isFirstGood ) firstSchedule = true;
                        else firstSchedule = false;
                    }
                }
                else
                {
                    // Matrix path, used when some transition takes longer than 1.
                    IModeTransitionVariables[][] tVarMatrix = ConstructTransitionVariablesMatrix( m.GetModes(), m.WorkbenchIdleMode );
                    // Workbenches whose idle to first-mode entry has no P variables are left out
                    // of the schedule.
                    if ( tVarMatrix[0][1] == null || tVarMatrix[0][1].P == null ) continue;
                    // For every target mode and every source mode, the P variables of that
                    // transition are read in period order.
                    for ( int toMode = 1; toMode < tVarMatrix.Length; toMode++ )
                    {
                        IMode to = tempModes[toMode];
                        Operation[] operat = to.SetupGroup.GetOperations();
                        for ( int fromMode = 0; fromMode < tVarMatrix[toMode].Length; fromMode++ )
                        {
                            if ( fromMode == toMode ) continue; //from mode can not be to mode
                            // The first period is handled apart because there is no earlier value
                            // to detect a switch, and its operations are scheduled without setup.
                            IVariable beginPropSwitch = tVarMatrix[fromMode][toMode].P.FirstVariable();
                            Period beginPeriod = tVarMatrix[fromMode][toMode].P.CurrentTimePeriod();
                            double tempDouble = beginPeriod.StartTime;
                            if ( beginPropSwitch.GetValue() >= 1 - model.CplexParameters.IntegralityTolerance )
                            {
                                for ( int j = 0; j < operat.Length; j++ )
                                {
                                    Operation innerTemp = operat[j];
                                    IVariable[] variablesStarting = innerTemp.B.GetVariablesStartingBetween( beginPeriod, 0 );
                                    if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;
                                    IVariable bb = variablesStarting[0];
                                    double qty = bb.GetValue();
                                    qty = Math.Round( qty, 4 );
                                    if ( qty <= 0 ) continue;
                                    // Operations in the same period run back to back from the
                                    // period start, each lasting floor(qty / BaseQuantity /
                                    // capacity * OperationTime) seconds.
                                    double nextTempDouble = tempDouble + Math.Floor( qty / innerTemp.BaseQuantity / m.GetCapacityForTime( beginPeriod.StartTime ) * innerTemp.OperationTime );
                                    Schedule s = new Schedule();
                                    ArrayList temp = new ArrayList();
                                    MaterialInput[] inputMaterials = innerTemp.GetInputMaterials();
                                    for ( int t = 0; t < inputMaterials.Length; t++ )
                                    {
                                        if ( inputMaterials[t].Material.ID.IndexOf( "~Dummy-" ) != -1 ) continue;
                                        ScheduleInputMaterial sim = new ScheduleInputMaterial();
                                        sim.MaterialId = inputMaterials[t].Material.ID;
                                        sim.Quantity = inputMaterials[t].Quantity * qty;
                                        temp.Add( sim );
                                    }
                                    ScheduleInputMaterial[] inn = new ScheduleInputMaterial[temp.Count];
                                    temp.CopyTo( inn );
                                    s.InputMaterials = inn;
                                    s.MachineId = m.ID;
                                    if ( innerTemp.OutputMaterial.ID.IndexOf( "~Dummy-" ) == -1 )
                                        s.MaterialId = innerTemp.OutputMaterial.ID;
                                    else
                                        s.MaterialId = null;

                                    s.OperationEndTime = startOfDuration.AddSeconds( nextTempDouble );

                                    s.OperationId = innerTemp.ID;

                                    s.OperationStartTime = startOfDuration.AddSeconds( tempDouble );

                                    s.Quantity = qty;

                                    s.ResourceDetails = null;

                                    s.SetupEndTime = s.OperationStartTime;

                                    s.SetupStartTime = s.OperationStartTime;

                                    s.WorkOrderId = null;

                                    schedules.Add( s );
                                    ArrayList arrSecs = new ArrayList();
                                    // Sections split the run in proportion to quantity: each
                                    // starts at the share allocatedSoFar / qty of the run. For a
                                    // run from 0 to 100 seconds with qty 20 and sections of 5 and
                                    // 15, the sections cover 0 to 25 and 25 to 100.
                                    double allocatedSoFar = 0;
                                    IOrderDecomposition[] customerOrders = pegging.GetOrderDecomposition( innerTemp.B );
                                    for ( int chi = 0; chi < customerOrders.Length; chi++ )
                                    {
                                        double allocated = Math.Round( customerOrders[chi].Bi.FirstVariable().GetValue(), 4 );
                                        if ( allocated <= 0 ) continue;

                                        if ( scheduleSecTable.ContainsKey( customerOrders[chi].Bi.FirstVariable() ) )
                                        {
                                            SortedList allocations = (SortedList)scheduleSecTable[customerOrders[chi].Bi.FirstVariable()];
                                            for ( int nTable = 0; nTable < allocations.Count; nTable++ )
                                            {
                                                SortedList allocChildren = (SortedList)allocations.GetByIndex( nTable );
                                                for ( int nChildren = 0; nChildren < allocChildren.Count; nChildren++ )
                                                {
                                                    ScheduleSection ss = (ScheduleSection)allocChildren.GetByIndex( nChildren );
                                                    ss.CustomerId = customerOrders[chi].CustomerId;
                                                    ss.CustomerOrderId = customerOrders[chi].OrderId;
                                                    ss.OperationStartTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                                    allocatedSoFar += ss.Quantity;
                                                    ss.OperationEndTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                                    ss.SetupEndTime = ss.OperationStartTime;
                                                    ss.SetupStartTime = ss.OperationStartTime;
                                                    arrSecs.Add( ss );
                                                }
                                            }
                                        }
                                        else
                                        {
                                            ScheduleSection ss = new ScheduleSection();
                                            ss.CustomerId = customerOrders[chi].CustomerId;
                                            ss.CustomerOrderId = customerOrders[chi].OrderId;
                                            ss.OperationStartTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                            allocatedSoFar += allocated;
                                            ss.OperationEndTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                            ss.Quantity = allocated;
                                            ss.SetupEndTime = ss.OperationStartTime;
                                            ss.SetupStartTime = ss.OperationStartTime;
                                            arrSecs.Add( ss );
                                        }
                                    }
                                    ScheduleSection[] sections = new ScheduleSection[arrSecs.Count];
                                    arrSecs.CopyTo( sections );
                                    s.Sections = sections;
                                    tempDouble = nextTempDouble;
                                }
                            }
                            IVariable prev = beginPropSwitch;
                            bool firstSchedule = false;
                            // Remaining periods: a rise from at most the tolerance to at least 1
                            // minus the tolerance marks a mode switch.
                            while ( tVarMatrix[fromMode][toMode].P.HasMoreElements )
                            {
                                beginPropSwitch = tVarMatrix[fromMode][toMode].P.NextVariable();
                                beginPeriod = tVarMatrix[fromMode][toMode].P.CurrentTimePeriod();
                                tempDouble = beginPeriod.StartTime;
                                double startTime = tempDouble, endTime = tempDouble;
                                if ( prev.GetValue() <= model.CplexParameters.IntegralityTolerance && beginPropSwitch.GetValue() >= 1 - model.CplexParameters.IntegralityTolerance )
                                {
                                    // Setup length is floor(TimeScale * FromIdle) when leaving
                                    // idle, else floor(TimeScale * transition time); operations
                                    // start after it.
                                    double setupTimeForMode = 0;
                                    if ( fromMode == 0 )//idle to machine=>fromIdle
                                        setupTimeForMode = Math.Floor( m.WorkStation.TimeScale * to.SetupGroup.FromIdle );
                                    else//machine to machine
                                        setupTimeForMode = Math.Floor( m.WorkStation.TimeScale * tempModes[fromMode].GetTransitionTime( to ) );
                                    endTime += setupTimeForMode;
                                    // The P enumerator is moved forward floor(setup / TimeScale)
                                    // more variables. With TimeScale 60 and FromIdle 2.5, setup is
                                    // 150 seconds and two variables are skipped; the period used
                                    // for quantity lookups is the one reached after skipping.
                                    int pass = (int)Math.Floor( setupTimeForMode / m.WorkStation.TimeScale );//skip
                                    for ( int skip = 0; skip < pass; skip++ )
                                        if ( tVarMatrix[fromMode][toMode].P.HasMoreElements )
                                        {
                                            prev = beginPropSwitch;
                                            beginPropSwitch = tVarMatrix[fromMode][toMode].P.NextVariable();
                                        }
                                    beginPeriod = tVarMatrix[fromMode][toMode].P.CurrentTimePeriod();
                                    tempDouble = endTime;
                                    firstSchedule = true;
                                }
                                // Any period where the switch variable is active schedules its
                                // operations, not only the switch period.
                                if ( beginPropSwitch.GetValue() >= 1 - model.CplexParameters.IntegralityTolerance )
                                {
                                    for ( int j = 0; j < operat.Length; j++ )
                                    {
                                        Operation innerTemp = operat[j];
                                        IVariable[] variablesStarting = innerTemp.B.GetVariablesStartingBetween( beginPeriod, 0 );
                                        if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;
                                        IVariable bb = variablesStarting[0];
                                        double qty = bb.GetValue();
                                        qty = Math.Round( qty, 4 );
                                        if ( qty <= 0 ) continue;
                                        double nextTempDouble = tempDouble + Math.Floor( qty / innerTemp.BaseQuantity / m.GetCapacityForTime( beginPeriod.StartTime ) * innerTemp.OperationTime );
                                        Schedule s = new Schedule();
                                        ArrayList temp = new ArrayList();
                                        MaterialInput[] inputMaterials = innerTemp.GetInputMaterials();
                                        for ( int t = 0; t < inputMaterials.Length; t++ )
                                        {
                                            if ( inputMaterials[t].Material.ID.IndexOf( "~Dummy-" ) != -1 ) continue;
                                            ScheduleInputMaterial sim = new ScheduleInputMaterial();
                                            sim.MaterialId = inputMaterials[t].Material.ID;
                                            sim.Quantity = inputMaterials[t].Quantity * qty;
                                            temp.Add( sim );
                                        }
                                        ScheduleInputMaterial[] inn = new ScheduleInputMaterial[temp.Count];
                                        temp.CopyTo( inn );
                                        s.InputMaterials = inn;
                                        s.MachineId = m.ID;
                                        if ( innerTemp.OutputMaterial.ID.IndexOf( "~Dummy-" ) == -1 )
                                            s.MaterialId = innerTemp.OutputMaterial.ID;
                                        else
                                            s.MaterialId = null;

                                        s.OperationEndTime = startOfDuration.AddSeconds( nextTempDouble );

                                        s.OperationId = innerTemp.ID;

                                        s.OperationStartTime = startOfDuration.AddSeconds( tempDouble );

                                        s.Quantity = qty;

                                        s.ResourceDetails = null;

                                        bool modified = false;
                                        // The first operation after a switch carries the setup. If
                                        // the switch period produced no operation, the flag
                                        // carries over to a later period where startTime equals
                                        // endTime, so the setup window is rebuilt to end at that
                                        // operation's start and reach back by the setup length.
                                        if ( firstSchedule )
                                        {
                                            firstSchedule = false;
                                            modified = true;
                                            if ( startTime == endTime )
                                            {
                                                double setupTimeForMode = 0;
                                                if ( fromMode == 0 )//idle to machine=>fromIdle
                                                    setupTimeForMode = Math.Floor( m.WorkStation.TimeScale * to.SetupGroup.FromIdle );
                                                else//machine to machine
                                                    setupTimeForMode = Math.Floor( m.WorkStation.TimeScale * tempModes[fromMode].GetTransitionTime( to ) );
                                                s.SetupEndTime = startOfDuration.AddSeconds( tempDouble );
                                                s.SetupStartTime = startOfDuration.AddSeconds( tempDouble - setupTimeForMode );
                                            }
                                            else
                                            {
                                                s.SetupEndTime = startOfDuration.AddSeconds( endTime );
                                                s.SetupStartTime = startOfDuration.AddSeconds( startTime );
                                            }
                                        }
                                        else
                                        {
                                            s.SetupEndTime = s.OperationStartTime;
                                            s.SetupStartTime = s.OperationStartTime;
                                        }

                                        schedules.Add( s );
                                        ArrayList arrSecs = new ArrayList();
                                        double allocatedSoFar = 0;
                                        IOrderDecomposition[] customerOrders = pegging.GetOrderDecomposition( innerTemp.B );
                                        for ( int chi = 0; chi < customerOrders.Length; chi++ )
                                        {
                                            // Only the first order variable starting in this
                                            // period is read.
                                            double allocated = Math.Round( customerOrders[chi].Bi.GetVariablesStartingBetween( beginPeriod, 0 )[0].GetValue(), 4 );

                                            // A non-positive rounded amount still advances
                                            // allocatedSoFar by its unrounded value, so tiny
                                            // leftovers shift the following sections slightly.
                                            if ( allocated <= 0 ) allocatedSoFar += customerOrders[chi].Bi.GetVariablesStartingBetween( beginPeriod, 0 )[0].GetValue();
                                            else if ( scheduleSecTable.ContainsKey( customerOrders[chi].Bi.GetVariablesStartingBetween( beginPeriod, 0 )[0] ) )
                                            {
                                                SortedList allocations = (SortedList)scheduleSecTable[customerOrders[chi].Bi.GetVariablesStartingBetween( beginPeriod, 0 )[0]];
                                                for ( int nTable = 0; nTable < allocations.Count; nTable++ )
                                                {
                                                    SortedList allocChildren = (SortedList)allocations.GetByIndex( nTable );
                                                    for ( int nChildren = 0; nChildren < allocChildren.Count; nChildren++ )
                                                    {
                                                        ScheduleSection ss = (ScheduleSection)allocChildren.GetByIndex( nChildren );
                                                        ss.CustomerId = customerOrders[chi].CustomerId;
                                                        ss.CustomerOrderId = customerOrders[chi].OrderId;
                                                        ss.OperationStartTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                                        allocatedSoFar += ss.Quantity;
                                                        ss.OperationEndTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                                        ss.SetupEndTime = ss.OperationStartTime;
                                                        // The first section of a run after a switch takes
                                                        // over the schedule's setup window; later sections
                                                        // get zero-length setup at their own start.
                                                        if ( modified )
                                                        {
                                                            modified = false;
                                                            ss.SetupStartTime = s.SetupStartTime;
                                                            ss.SetupEndTime = s.SetupEndTime;
                                                        }
                                                        else
                                                        {
                                                            ss.SetupEndTime = ss.OperationStartTime;
                                                            ss.SetupStartTime = ss.OperationStartTime;
                                                        }
                                                        arrSecs.Add( ss );
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                ScheduleSection ss = new ScheduleSection();
                                                ss.CustomerId = customerOrders[chi].CustomerId;
                                                ss.CustomerOrderId = customerOrders[chi].OrderId;
                                                ss.OperationStartTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                                allocatedSoFar += allocated;
                                                ss.OperationEndTime = startOfDuration.AddSeconds( tempDouble + ( nextTempDouble - tempDouble ) * ( allocatedSoFar / qty ) );
                                                ss.Quantity = allocated;
                                                if ( modified )
                                                {
                                                    modified = false;
                                                    ss.SetupStartTime = s.SetupStartTime;
                                                    ss.SetupEndTime = s.SetupEndTime;
                                                }
                                                else
                                                {
                                                    ss.SetupEndTime = ss.OperationStartTime;
                                                    ss.SetupStartTime = ss.OperationStartTime;
                                                }
                                                arrSecs.Add( ss );
                                            }
                                        }
                                        ScheduleSection[] sections = new ScheduleSection[arrSecs.Count];
                                        arrSecs.CopyTo( sections );
                                        s.Sections = sections;
                                        tempDouble = nextTempDouble;
                                    }
                                }
                                // prev always holds the value from the period just read, so switch
                                // detection compares neighbouring periods.
                                prev = beginPropSwitch;
                            }
                        }
                    }
                }
            }
            // Fixed schedules are appended after solver schedules; in customer-based mode each is
            // first split into sections per pegged order.
            Schedule[] fixedOrderRecords = GetFixedSchedules();
            if ( GetModel().IsCustomerBasedSchedule && fixedOrderRecords != null )
            {
                ArrayList tempsAL = new ArrayList();
                for ( int i = 0; i < fixedOrderRecords.Length; i++ )
                {
                    Schedule tempRec = fixedOrderRecords[i];
                    TimeSpan duration = new TimeSpan( tempRec.OperationEndTime.Ticks - tempRec.OperationStartTime.Ticks );
                    // Orders that pegging cannot decompose keep their record without sections.
                    IOrderDecomposition[] decompOrders = pegging.GetProductionOrderDecomposition( tempRec.WorkOrderId );
                    if ( decompOrders == null )
                    {
                        tempsAL.Add( tempRec );
                        continue;
                    }
                    double allocatedSoFar = 0;
                    bool sectionOne = true;
                    ArrayList decSec = new ArrayList();
                    for ( int iJ = 0; iJ < decompOrders.Length; iJ++ )
                    {
                        if ( Math.Round( decompOrders[iJ].Bi.FirstVariable().GetValue(), 4 ) <= 0 )
                            allocatedSoFar += decompOrders[iJ].Bi.FirstVariable().GetValue();
                        else if ( scheduleSecTable.ContainsKey( decompOrders[iJ].Bi.FirstVariable() ) )
                        {
                            SortedList allocations = (SortedList)scheduleSecTable[decompOrders[iJ].Bi.FirstVariable()];
                            for ( int nTable = 0; nTable < allocations.Count; nTable++ )
                            {
                                SortedList allocChildren = (SortedList)allocations.GetByIndex( nTable );
                                for ( int nChildren = 0; nChildren < allocChildren.Count; nChildren++ )
                                {
                                    ScheduleSection ss = (ScheduleSection)allocChildren.GetByIndex( nChildren );
                                    ss.CustomerId = decompOrders[iJ].CustomerId;
                                    ss.CustomerOrderId = decompOrders[iJ].OrderId;
                                    // Sections divide the fixed run in proportion to quantity:
                                    // with a 3600-second run of 100 units, a 25-unit section lasts
                                    // 900 seconds.
                                    ss.OperationStartTime = tempRec.OperationStartTime.AddSeconds( ( duration.TotalSeconds * allocatedSoFar ) / tempRec.Quantity );
                                    allocatedSoFar += ss.Quantity;
                                    ss.OperationEndTime = tempRec.OperationStartTime.AddSeconds( ( duration.TotalSeconds * allocatedSoFar ) / tempRec.Quantity );
                                    // Only the first section inherits the fixed order's setup
                                    // times.
                                    ss.SetupEndTime = sectionOne ? tempRec.SetupEndTime : ss.OperationStartTime;
                                    ss.SetupStartTime = sectionOne ? tempRec.SetupStartTime : ss.OperationStartTime;
                                    decSec.Add( ss );
                                    sectionOne = false;
                                }
                            }
                        }
                        else
                        {
                            ScheduleSection ss = new ScheduleSection();
                            ss.CustomerId = decompOrders[iJ].CustomerId;
                            ss.CustomerOrderId = decompOrders[iJ].OrderId;
                            ss.OperationStartTime = tempRec.OperationStartTime.AddSeconds( ( duration.TotalSeconds * allocatedSoFar ) / tempRec.Quantity );
                            ss.Quantity = decompOrders[iJ].Bi.FirstVariable().GetValue();
                            allocatedSoFar += ss.Quantity;
                            ss.OperationEndTime = tempRec.OperationStartTime.AddSeconds( ( duration.TotalSeconds * allocatedSoFar ) / tempRec.Quantity );
                            ss.SetupEndTime = sectionOne ? tempRec.SetupEndTime : ss.OperationStartTime;
                            ss.SetupStartTime = sectionOne ? tempRec.SetupStartTime : ss.OperationStartTime;
                            decSec.Add( ss );
                            sectionOne = false;
                        }
                    }
                    ScheduleSection[] individualSections = new ScheduleSection[decSec.Count];
                    decSec.CopyTo( individualSections );
                    // Sections are attached to the record in place, so the array appended below
                    // already carries them.
                    tempRec.Sections = individualSections;
                }
            }
            Schedule[] ret = null;
			// The result lists solver schedules first and fixed records after them; fixed record
			// slots may be null.
			if ( fixedOrderRecords != null )
			{
				ret = new Schedule[schedules.Count + fixedOrderRecords.Length];
				schedules.CopyTo( ret, 0 );
				fixedOrderRecords.CopyTo( ret, schedules.Count );
			}
            else
            {
                ret = new Schedule[schedules.Count];
                schedules.CopyTo( ret, 0 );
            }
            return ret;
        }

		/// <summary>
		/// Finds the period of a given variable by walking tbv from the start and comparing with
		/// Equals. The enumerator is reset and left at the match, or at the end when the variable
		/// is not found, in which case null is returned, so callers must not be iterating tbv at
		/// the same time.
		/// </summary>
		private Period GetVariablePeriod(IVariable v, TimeBasedVariable tbv)
		{
			Period result = null;

			tbv.Reset();
			while ( tbv.HasMoreElements )
			{
				IVariable nv = tbv.NextVariable();
				if ( nv.Equals( v ) )
				{
					result = tbv.CurrentTimePeriod();
					break;
				}
			}

			return result;
		}

        /// <summary>
        /// Raw materials from the modelable table, leaving out "~Dummy-" ids.
        /// </summary>
        private RawMaterial[] GetRawMaterials()
        {
            Material[] all = GetModelableMaterials();
            ArrayList temp = new ArrayList();
            for ( int i = 0; i < all.Length; i++ )
            {
                Material m = all[i];
                if ( m.ID.IndexOf( "~Dummy-" ) != -1 ) continue;
                if ( m is RawMaterial ) temp.Add( m );
            }
            RawMaterial[] ret = new RawMaterial[temp.Count];
            temp.CopyTo( ret );
            return ret;
        }

        /// <summary>
        /// Expected purchases dated after plan start become fixed requirements; entries whose
        /// customer id is "~Optimization.SC" are left out, while a null customer id is kept. Order
        /// date and supplier shipment date stay at their defaults here. An empty array is returned
        /// when nothing qualifies.
        /// </summary>
        private MaterialRequirement[] GetFixedMaterialRequirements()
        {
            ArrayList requirements = new ArrayList();

            foreach ( MideVio.Neo.ModelData.Material rm in dataHolder.materials.Values )
            {
                if ( rm.ExpectedPurchases == null ) continue;
                for ( int i = 0; i < rm.ExpectedPurchases.Length; i++ )
                {
                    if ( "~Optimization.SC".Equals( rm.ExpectedPurchases[i].CustomerId ) ||
                        rm.ExpectedPurchases[i].ExpectedDate.CompareTo( this.GetModel().PlanStartDate ) <= 0 ) continue;
                    MaterialRequirement mr = new MaterialRequirement();
                    mr.CustomerId = rm.ExpectedPurchases[i].CustomerId;
                    mr.CustomerOrderID = rm.ExpectedPurchases[i].CustomerOrderId;
                    mr.MaterialId = rm.MaterialId;
                    mr.PurchaseOrderId = rm.ExpectedPurchases[i].PurchaseOrderId;
                    mr.Quantity = rm.ExpectedPurchases[i].ExpectedQuantity;
                    mr.RequiredDate = rm.ExpectedPurchases[i].ExpectedDate;
                    mr.SupplierId = rm.ExpectedPurchases[i].SupplierId;
                    requirements.Add( mr );
                }
            }

            MaterialRequirement[] re = new MaterialRequirement[requirements.Count];
            requirements.CopyTo( re, 0 );
            return re;
        }

        /// <summary>
        /// Builds material requirements from raw materials' supply and supplier variables, then
        /// appends fixed purchase requirements. Three regimes apply: ReorderPoint or MaxStockLevel
        /// with quota preference, the same policies without quota, and every other stock policy,
        /// which reads the supply variable directly.
        /// </summary>
        public MaterialRequirement[] GetMaterialRequirement()
        {
            RawMaterial[] all = GetRawMaterials();
            Cplex cplexConnection = OptimizerFactory.Cplex;
            ArrayList temp = new ArrayList();
            DateTime startOfDuration = model.PlanStartDate;
            for ( int i = 0; i < all.Length; i++ )
            {
                RawMaterial m = all[i];
                // Supplier variables are reset up front because the branches below read them by
                // range or by walking them.
                MaterialSupplier[] suppliers = m.GetSuppliers();
                for ( int j = 0; j < suppliers.Length; j++ )
                    suppliers[j].Variable.Reset();
                TimeBasedVariable tbv = m.GetSupplyVariable();
                tbv.Reset();
                if ( m.StockPolicy == RawMaterialStockPolicy.ReorderPoint || m.StockPolicy == RawMaterialStockPolicy.MaxStockLevel )
                {
                    // Quota: every supplier period is matched to supply variables ending between
                    // its start plus LeadTime minus 1 and its end plus LeadTime minus 1, and the
                    // supply value is scaled by the supplier's PreferenceValue. For a supplier
                    // period from 100 to 200 with LeadTime 30, supply variables ending between 129
                    // and 229 are used.
                    if ( m.SupplierPreference == SupplierPreferenceType.Quota )
                    {
                        IOrderDecomposition[] decomposedOrders = null;
                        if ( GetModel().IsCustomerBasedSchedule )
                            decomposedOrders = pegging.GetOrderDecomposition( tbv );
                        for ( int k = 0; k < suppliers.Length; k++ )
                        {
                            tbv.Reset();
                            suppliers[k].Variable.Reset();
                            while ( suppliers[k].Variable.HasMoreElements )
                            {
                                IVariable sv = suppliers[k].Variable.NextVariable();
                                Period currPeriod = suppliers[k].Variable.CurrentTimePeriod();
                                IVariable[] supplierVars = tbv.GetVariablesEndingBetween( currPeriod.StartTime + suppliers[k].LeadTime - 1, currPeriod.EndTime + suppliers[k].LeadTime - 1 );
                                for ( int i2 = 0; i2 < supplierVars.Length; i2++ )
                                {
                                    // Period of the supply variable; its end becomes the required
                                    // date.
                                    Period dPeriod = GetVariablePeriod( supplierVars[i2], tbv );
                                    double qty = supplierVars[i2].GetValue() * suppliers[k].PreferenceValue;
                                    qty = Math.Round( qty, 4 );
                                    if ( qty <= 0 ) continue;
                                    if ( GetModel().IsCustomerBasedSchedule )
                                    {
                                        for ( int j = 0; j < decomposedOrders.Length; j++ )
                                        {
                                            // Per-order quantities come from the order's variable
                                            // starting in the supply period, also scaled by
                                            // PreferenceValue.
                                            IVariable[] variablesStarting = decomposedOrders[j].Bi.GetVariablesStartingBetween( dPeriod, 0 );
                                            if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;
                                            if ( Math.Round( variablesStarting[0].GetValue(), 4 ) <= 0 ) continue;
                                            MaterialRequirement mr = new MaterialRequirement();
                                            mr.CustomerId = decomposedOrders[j].CustomerId;
                                            mr.CustomerOrderID = decomposedOrders[j].OrderId;
                                            mr.MaterialId = m.ID;
                                            mr.PurchaseOrderId = null;
                                            mr.Quantity = Math.Round( variablesStarting[0].GetValue() * suppliers[k].PreferenceValue, 4 );
                                            mr.RequiredDate = startOfDuration.AddSeconds( dPeriod.EndTime );

                                            MideVio.Neo.ModelData.Material materialData = GetMaterial( m.ID );
                                            SupplyDetail[] detail = materialData.SupplyDetails;
                                            int prodTime = 0;
                                            // Production time comes from the first supply detail
                                            // whose supplier id equals this supplier's id; with no
                                            // match it stays 0, so the order date equals the
                                            // supplier period start.
                                            for ( int i3 = 0; i3 < detail.Length; i3++ )
                                                if ( detail[i3].SupplierId.Equals( suppliers[k].SupplierId ) )
                                                {
                                                    prodTime = detail[i3].ProductionTime;
                                                    break;
                                                }

                                            mr.RequiredOrderDate = startOfDuration.AddSeconds( currPeriod.StartTime - prodTime );
                                            mr.RequiredSupplierShipmentDate = startOfDuration.AddSeconds( currPeriod.StartTime );
                                            // Requirements from the system supplier created in
                                            // GetSystemSupplier ("~MR") are reported without a
                                            // supplier id.
                                            if ( suppliers[k].SupplierId.IndexOf( "~MR" ) > -1 ) mr.SupplierId = null;
                                            else mr.SupplierId = suppliers[k].SupplierId;
                                            temp.Add( mr );
                                        }
                                    }
                                    else
                                    {
                                        MaterialRequirement mr = new MaterialRequirement();
                                        mr.MaterialId = m.ID;
                                        mr.PurchaseOrderId = null;
                                        mr.Quantity = qty;
                                        mr.RequiredDate = startOfDuration.AddSeconds( dPeriod.EndTime );

                                        MideVio.Neo.ModelData.Material materialData = GetMaterial( m.ID );
                                        SupplyDetail[] detail = materialData.SupplyDetails;
                                        int prodTime = 0;
                                        // Here the detail is matched when its id contains the
                                        // supplier id as a substring, unlike the equality check in
                                        // the customer-based branch.
                                        for ( int i3 = 0; i3 < detail.Length; i3++ )
                                            if ( detail[i3].SupplierId.IndexOf( suppliers[k].SupplierId ) != -1 )
                                            {
                                                prodTime = detail[i3].ProductionTime;
                                                break;
                                            }

                                        mr.RequiredOrderDate = startOfDuration.AddSeconds( currPeriod.StartTime - prodTime );
                                        mr.RequiredSupplierShipmentDate = startOfDuration.AddSeconds( currPeriod.StartTime );
                                        if ( suppliers[k].SupplierId.IndexOf( "~MR" ) > -1 ) mr.SupplierId = null;
                                        else mr.SupplierId = suppliers[k].SupplierId;
                                        temp.Add( mr );
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without quota, each supply period looks at every supplier's variables
                        // starting between period start minus LeadTime plus 1 and period end minus
                        // LeadTime plus 1; for a period from 100 to 200 and LeadTime 30, that
                        // range is 71 to 171.
                        while ( tbv.HasMoreElements )
                        {
                            IVariable sv = tbv.NextVariable();
                            Period currPeriod = tbv.CurrentTimePeriod();
                            for ( int j = 0; j < suppliers.Length; j++ )
                            {
                                IVariable[] supp = suppliers[j].Variable.GetVariablesStartingBetween( currPeriod.StartTime - suppliers[j].LeadTime + 1, currPeriod.EndTime - suppliers[j].LeadTime + 1 );
                                for ( int ii = 0; ii < supp.Length; ii++ )
                                {
                                    double qty = supp[ii].GetValue();
                                    qty = Math.Round( qty, 4 );
                                    if ( qty <= 0 ) continue;
                                    if ( GetModel().IsCustomerBasedSchedule )
                                    {
                                        IOrderDecomposition[] decomposedOrders = pegging.GetOrderDecomposition( suppliers[j].Variable );
                                        for ( int k = 0; k < decomposedOrders.Length; k++ )
                                        {
                                            IVariable[] variablesStarting = decomposedOrders[k].Bi.GetVariablesStartingBetween( GetVariablePeriod( supp[ii], suppliers[j].Variable ), 0 );
                                            if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;
                                            // Rounded to a whole number here, so per-order values
                                            // of 0.5 or less are skipped.
                                            if ( Math.Round( variablesStarting[0].GetValue() ) <= 0 ) continue;
                                            MaterialRequirement mr = new MaterialRequirement();
                                            mr.CustomerId = decomposedOrders[k].CustomerId;
                                            mr.CustomerOrderID = decomposedOrders[k].OrderId;
                                            mr.MaterialId = m.ID;
                                            mr.PurchaseOrderId = null;
                                            mr.Quantity = Math.Round( variablesStarting[0].GetValue(), 4 );
                                            mr.RequiredDate = startOfDuration.AddSeconds( currPeriod.EndTime );
                                            MideVio.Neo.ModelData.Material materialData = GetMaterial( m.ID );
                                            SupplyDetail[] detail = materialData.SupplyDetails;
                                            int prodTime = 0;
                                            for ( int i3 = 0; i3 < detail.Length; i3++ )
                                                if ( detail[i3].SupplierId.IndexOf( suppliers[j].SupplierId ) != -1 )
                                                {
                                                    prodTime = detail[i3].ProductionTime;
                                                    break;
                                                }

                                            // Order date is period end minus lead time minus
                                            // production time; the supplier shipment date omits
                                            // the production time.
                                            mr.RequiredOrderDate = startOfDuration.AddSeconds( currPeriod.EndTime - suppliers[j].LeadTime - prodTime );
                                            mr.RequiredSupplierShipmentDate = startOfDuration.AddSeconds( currPeriod.EndTime - suppliers[j].LeadTime );
                                            if ( suppliers[j].SupplierId.IndexOf( "~MR" ) > -1 ) mr.SupplierId = null;
                                            else mr.SupplierId = suppliers[j].SupplierId;
                                            temp.Add( mr );
                                        }
                                    }
                                    else
                                    {
                                        MaterialRequirement mr = new MaterialRequirement();
                                        mr.MaterialId = m.ID;
                                        mr.PurchaseOrderId = null;
                                        mr.Quantity = qty;
                                        mr.RequiredDate = startOfDuration.AddSeconds( currPeriod.EndTime );
                                        MideVio.Neo.ModelData.Material materialData = GetMaterial( m.ID );
                                        SupplyDetail[] detail = materialData.SupplyDetails;
                                        int prodTime = 0;
                                        for ( int i3 = 0; i3 < detail.Length; i3++ )
                                            if ( detail[i3].SupplierId.IndexOf( suppliers[j].SupplierId ) != -1 )
                                            {
                                                prodTime = detail[i3].ProductionTime;
                                                break;
                                            }
                                        mr.RequiredOrderDate = startOfDuration.AddSeconds( currPeriod.EndTime - suppliers[j].LeadTime - prodTime );
                                        mr.RequiredSupplierShipmentDate = startOfDuration.AddSeconds( currPeriod.EndTime - suppliers[j].LeadTime );
                                        if ( suppliers[j].SupplierId.IndexOf( "~MR" ) > -1 ) mr.SupplierId = null;
                                        else mr.SupplierId = suppliers[j].SupplierId;
                                        temp.Add( mr );
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Other stock policies report the supply variable itself, with no supplier,
                    // and order and shipment dates one second before the period start.
                    IVariable sv = null;

                    MaterialRequirement mr = null;
                    if ( GetModel().IsCustomerBasedSchedule )
                    {
                        IOrderDecomposition[] decomposedOrders = pegging.GetOrderDecomposition( tbv );
                        for ( int k = 0; k < decomposedOrders.Length; k++ )
                        {
                            TimeBasedVariable orderVariable = decomposedOrders[k].Bi;
                            orderVariable.Reset();
                            while ( orderVariable.HasMoreElements )
                            {
                                double qty = orderVariable.NextVariable().GetValue();
                                qty = Math.Round( qty, 4 );
                                if ( qty <= 0 ) continue;
                                mr = new MaterialRequirement();

                                mr.CustomerId = decomposedOrders[k].CustomerId;
                                mr.CustomerOrderID = decomposedOrders[k].OrderId;
                                mr.MaterialId = m.ID;
                                mr.PurchaseOrderId = null;
                                mr.Quantity = qty;
                                mr.RequiredDate = startOfDuration.AddSeconds( orderVariable.CurrentTimePeriod().StartTime );
                                mr.RequiredOrderDate = startOfDuration.AddSeconds( orderVariable.CurrentTimePeriod().StartTime - 1 );
                                mr.RequiredSupplierShipmentDate = startOfDuration.AddSeconds( orderVariable.CurrentTimePeriod().StartTime - 1 );
                                mr.SupplierId = null;

                                temp.Add( mr );
                            }
                        }
                    }
                    else
                    {
                        while ( tbv.HasMoreElements )
                        {
                            sv = tbv.NextVariable();
                            double qty = Math.Round( tbv.CurrentVariable().GetValue(), 4 );
                            if ( qty <= 0 ) continue;
                            mr = new MaterialRequirement();
                            mr.CustomerId = null;
                            mr.CustomerOrderID = null;
                            mr.MaterialId = m.ID;
                            mr.PurchaseOrderId = null;
                            mr.Quantity = qty;
                            mr.RequiredDate = startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime );
                            mr.RequiredOrderDate = startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime - 1 );
                            mr.RequiredSupplierShipmentDate = startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime - 1 );
                            mr.SupplierId = null;
                            temp.Add( mr );
                        }
                    }
                }
            }
            // Fixed purchases are appended after the solver requirements; in customer-based mode
            // each is replaced by one requirement per pegged order with a positive share, or kept
            // whole when pegging has no decomposition for its purchase order id.
            MaterialRequirement[] fixedRequirements = GetFixedMaterialRequirements();
            MaterialRequirement[] purchaseRequirements = null;
            if ( GetModel().IsCustomerBasedSchedule && fixedRequirements != null )
            {
                ArrayList requirements = new ArrayList();
                for ( int i = 0; i < fixedRequirements.Length; i++ )
                {
                    MaterialRequirement rm = fixedRequirements[i];
                    IOrderDecomposition[] decomposedOrders = pegging.GetPurchaseOrderDecomposition( rm.PurchaseOrderId );
                    if ( decomposedOrders == null ) requirements.Add( rm );
                    else
                    {
                        for ( int j = 0; j < decomposedOrders.Length; j++ )
                        {
                            double a = decomposedOrders[j].Bi.FirstVariable().GetValue();
                            a = Math.Round( a, 4 );
                            if ( a <= 0 )
                                continue;
                            MaterialRequirement newOne = new MaterialRequirement();
                            newOne.CustomerId = decomposedOrders[j].CustomerId;
                            newOne.CustomerOrderID = decomposedOrders[j].OrderId;
                            newOne.MaterialId = rm.MaterialId;
                            newOne.PurchaseOrderId = rm.PurchaseOrderId;
                            newOne.Quantity = a;
                            newOne.RequiredDate = rm.RequiredDate;
                            newOne.RequiredOrderDate = rm.RequiredOrderDate;
                            newOne.RequiredSupplierShipmentDate = rm.RequiredSupplierShipmentDate;
                            newOne.SupplierId = rm.SupplierId;
                            requirements.Add( newOne );
                        }
                    }
                }
                purchaseRequirements = new MaterialRequirement[requirements.Count];
                requirements.CopyTo( purchaseRequirements, 0 );
            }
            else purchaseRequirements = fixedRequirements;
            // Solver requirements come first, then fixed ones.
            MaterialRequirement[] ret = null;
            if ( purchaseRequirements != null )
            {
                ret = new MaterialRequirement[temp.Count + purchaseRequirements.Length];
                temp.CopyTo( ret );
                purchaseRequirements.CopyTo( ret, temp.Count );
            }
            else
            {
                ret = new MaterialRequirement[temp.Count];
                temp.CopyTo( ret );
            }
            return ret;
        }

        /// <summary>
        /// One stock forecast per inventory period for every non-dummy modelable material, dated at
        /// the period start. Values are multiplied by ScaleFactor, and for integer materials
        /// rounded to a whole number after scaling; for example 3.4 with a scale of 10 gives 34.
        /// </summary>
        public StockForecast[] GetStockForecast()
        {
            ArrayList temp = new ArrayList();
            Material[] materials = GetModelableMaterials();
            DateTime startOfDuration = model.PlanStartDate;
            Cplex cplexConnection = OptimizerFactory.Cplex;
            for ( int i = 0; i < materials.Length; i++ )
            {
                Material m = materials[i];
                if ( m.ID.IndexOf( "~Dummy-" ) != -1 )continue;
                TimeBasedVariable tbv = m.GetInventoryVariable();
                tbv.Reset();
                while ( tbv.HasMoreElements )
                {
                    IVariable v = tbv.NextVariable();
                    StockForecast sf = new StockForecast();
                    sf.MaterialId = m.ID;
                    sf.ForecastedDate = startOfDuration.AddSeconds( tbv.CurrentTimePeriod().StartTime );
                    if(m.UnitType == VariableType.Integer )
                        sf.ForecastedQuantity = Math.Round( v.GetValue() * m.ScaleFactor );
                    else
                        sf.ForecastedQuantity = v.GetValue() * m.ScaleFactor;
                    temp.Add( sf );
                }
            }
            StockForecast[] ret = new StockForecast[temp.Count];
            temp.CopyTo( ret );
            return ret;
        }

        /// <summary>
        /// Per workbench it reports setup change count, total setup time and utilization, read from
        /// the same mode variables GetSchedule uses. Each counted change adds the capacity at that
        /// time rather than 1, setup time is weighted by capacity, and utilization is running time
        /// divided by capacity-weighted period length.
        /// </summary>
        public PlanPerformance[] GetSchedulePerformance()
        {
            Cplex cplexConnection = OptimizerFactory.Cplex;
            ArrayList temp = new ArrayList();
            Workbench[] workbenches = this.GetModelableWorkbenches();
            for ( int i = 0; i < workbenches.Length; i++ )
            {
                PlanPerformance performance = new PlanPerformance();
                Workbench w = workbenches[i];
                IMode[] modes = w.GetModes();
                IMode[] tempModes = new IMode[modes.Length + 1];
                IMode idle = w.WorkbenchIdleMode;
                tempModes[0] = idle;
                modes.CopyTo( tempModes, 1 );
                bool inOnlyOneMode = true;
                // Same short-transition test as GetSchedule.
                for ( int j = 0; j < tempModes.Length; j++ )
                {
                    if ( inOnlyOneMode )
                    {
                        for ( int ii = 0; ii < tempModes.Length; ii++ )
                        {
                            if ( ii == j ) continue;
                            IMode from = tempModes[ii];
                            double transTime = 0;
                            IMode to = tempModes[j];
                            if ( j > 0 )
                                transTime = from.GetTransitionTime( to );
                            else
                                transTime = from.SetupGroup.ToIdle;
                            if ( transTime > 1 )
                            {
                                inOnlyOneMode = false;
                                break;
                            }
                        }
                    }
                    else
                        break;
                }
                int schedule = 0;
                double setup = 0;
                double running = 0;
                double totalTime = 0;
                if ( inOnlyOneMode )
                {
                    // Workbenches without idle mode variables get no performance record.
                    if ( w.WorkbenchIdleMode.P == null ) continue;
                    for ( int k = 0; k < tempModes.Length; k++ )
                        tempModes[k].P.Reset();
                    IMode currentMode = w.CurrentMode;
                    IMode lastMode = null;
                    while ( tempModes[0].P.HasMoreElements )
                    {
                        for ( int k = 0; k < tempModes.Length; k++ )
                        {
                            tempModes[k].P.NextVariable();
                            if ( k == 0 )
                                totalTime += tempModes[0].P.CurrentTimePeriod().Length * w.GetCapacityForTime( tempModes[0].P.CurrentTimePeriod().StartTime );
                            IVariable p = tempModes[k].P.CurrentVariable();
                            if ( p.GetValue() >= 1 - model.CplexParameters.IntegralityTolerance )
                            {
                                Period currPeriod = tempModes[k].P.CurrentTimePeriod();
                                lastMode = tempModes[k];
                                // When idle becomes active after another mode, the setup is
                                // FromIdle, ToIdle or the transition time depending on which side
                                // is idle, multiplied by TimeScale and capacity and truncated to
                                // an integer.
                                if ( k == 0 )
                                {
                                    if ( currentMode != lastMode )
                                    {
                                        double setTime = 0;
                                        if ( currentMode == w.WorkbenchIdleMode )
                                            setTime = lastMode.SetupGroup.FromIdle;
                                        else if ( lastMode == w.WorkbenchIdleMode )
                                            setTime = currentMode.SetupGroup.ToIdle;
                                        else
                                            setTime = currentMode.GetTransitionTime( lastMode );
                                        setup += (int)( Math.Round( setTime * w.WorkStation.TimeScale ) * w.GetCapacityForTime( currPeriod.StartTime ) );
                                        schedule += w.GetCapacityForTime( currPeriod.StartTime );
                                    }
                                    currentMode = lastMode;
                                }
                                else
                                {
                                    Operation[] operat = lastMode.SetupGroup.GetOperations();
                                    // A setup is counted only for the first operation after a mode
                                    // change.
                                    bool schedulable = currentMode == lastMode;
                                    for ( int j = 0; j < operat.Length; j++ )
                                    {
                                        IVariable[] variablesStarting = operat[j].B.GetVariablesStartingBetween( currPeriod, 0 );

                                        if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;

                                        IVariable bb = variablesStarting[0];

                                        double qty = bb.GetValue();
                                        qty = Math.Round( qty, 4 );
                                        if ( qty <= 0 ) continue;
                                        if ( !schedulable )
                                        {
                                            schedulable = true;
                                            setup += (int)( Math.Round( currentMode.GetTransitionTime( lastMode ) * w.WorkStation.TimeScale ) * w.GetCapacityForTime( currPeriod.StartTime ) );
                                            // A change whose rounded setup length is zero adds
                                            // setup time of zero and is not counted as a change.
                                            if ( Math.Round( currentMode.GetTransitionTime( lastMode ) * w.WorkStation.TimeScale ) > 0 )
                                                schedule += w.GetCapacityForTime( currPeriod.StartTime );
                                        }
                                        // Running time here is floor(qty / BaseQuantity *
                                        // OperationTime) without dividing by capacity, unlike the
                                        // schedule duration formula.
                                        running += Math.Floor( qty / operat[j].BaseQuantity * operat[j].OperationTime );
                                        currentMode = lastMode;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    IModeTransitionVariables[][] tVarMatrix = ConstructTransitionVariablesMatrix( w.GetModes(), w.WorkbenchIdleMode );
                    // Same skip rule as the matrix path in GetSchedule.
                    if ( tVarMatrix[0][1] == null || tVarMatrix[0][1].P == null ) continue;
                    // Available time is taken from the periods of mode 1's transition to idle
                    // only; each rise in a mode-to-idle variable counts one change with ToIdle
                    // setup.
                    for ( int toMode = 1; toMode < tVarMatrix.Length; toMode++ )
                    {
                        IVariable beginPropSwitch2 = tVarMatrix[toMode][0].P.FirstVariable();
                        Period beginPeriod2 = tVarMatrix[toMode][0].P.CurrentTimePeriod();
                        if ( toMode == 1 )
                            totalTime += beginPeriod2.Length * w.GetCapacityForTime( beginPeriod2.StartTime );
                        while ( tVarMatrix[toMode][0].P.HasMoreElements )
                        {
                            IVariable nextPropSwitch2 = tVarMatrix[toMode][0].P.NextVariable();
                            beginPeriod2 = tVarMatrix[toMode][0].P.CurrentTimePeriod();
                            if ( toMode == 1 )
                                totalTime += beginPeriod2.Length * w.GetCapacityForTime( beginPeriod2.StartTime );
                            if ( nextPropSwitch2.GetValue() > beginPropSwitch2.GetValue() )
                            {
                                schedule += w.GetCapacityForTime( beginPeriod2.StartTime );
                                setup += tempModes[toMode].SetupGroup.ToIdle * w.WorkStation.TimeScale * w.GetCapacityForTime( beginPeriod2.StartTime );
                            }
                            beginPropSwitch2 = nextPropSwitch2;
                        }
                    }
                    // Each rise in a transition variable counts a change, with setup from idle or
                    // from the source mode; running time accumulates without flooring for every
                    // period where the variable exceeds the tolerance.
                    for ( int toMode = 1; toMode < tVarMatrix.Length; toMode++ )
                    {
                        IMode to = tempModes[toMode];
                        Operation[] operat = to.SetupGroup.GetOperations();
                        for ( int fromMode = 0; fromMode < tVarMatrix[toMode].Length; fromMode++ )
                        {
                            if ( fromMode == toMode ) continue; //from mode can not be to mode
                            IVariable beginPropSwitch = tVarMatrix[fromMode][toMode].P.FirstVariable();
                            Period beginPeriod = tVarMatrix[fromMode][toMode].P.CurrentTimePeriod();
                            if ( beginPropSwitch.GetValue() > model.CplexParameters.IntegralityTolerance )
                            {
                                for ( int j = 0; j < operat.Length; j++ )
                                {
                                    Operation innerTemp = operat[j];
                                    IVariable[] variablesStarting = innerTemp.B.GetVariablesStartingBetween( beginPeriod, 0 );
                                    if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;
                                    IVariable bb = variablesStarting[0];
                                    double qty = bb.GetValue();
                                    qty = Math.Round( qty, 4 );
                                    if ( qty <= 0 ) continue;
                                    running += qty / innerTemp.BaseQuantity * innerTemp.OperationTime;
                                }
                            }
                            while ( tVarMatrix[fromMode][toMode].P.HasMoreElements )
                            {
                                IVariable prev = beginPropSwitch;
                                beginPropSwitch = tVarMatrix[fromMode][toMode].P.NextVariable();
                                beginPeriod = tVarMatrix[fromMode][toMode].P.CurrentTimePeriod();
                                if ( beginPropSwitch.GetValue() > prev.GetValue() )
                                {
                                    schedule += w.GetCapacityForTime( beginPeriod.StartTime );
                                    if ( fromMode == 0 )//idle to machine=>fromIdle
                                        setup += tempModes[0].GetTransitionTime( tempModes[toMode] ) * w.WorkStation.TimeScale * w.GetCapacityForTime( beginPeriod.StartTime );
                                    else//machine to machine
                                        setup += tempModes[fromMode].GetTransitionTime( tempModes[toMode] ) * w.WorkStation.TimeScale * w.GetCapacityForTime( beginPeriod.StartTime );
                                }
                                if ( beginPropSwitch.GetValue() > model.CplexParameters.IntegralityTolerance )
                                {
                                    for ( int j = 0; j < operat.Length; j++ )
                                    {
                                        Operation innerTemp = operat[j];
                                        IVariable[] variablesStarting = innerTemp.B.GetVariablesStartingBetween( beginPeriod, 0 );
                                        if ( variablesStarting == null || variablesStarting.Length == 0 ) continue;
                                        IVariable bb = variablesStarting[0];
                                        double qty = bb.GetValue();
                                        qty = Math.Round( qty, 4 );
                                        if ( qty <= 0 ) continue;
                                        running += qty / innerTemp.BaseQuantity * innerTemp.OperationTime;
                                    }
                                }
                            }
                        }
                    }
                }
                performance.MachineId = w.ID;
                performance.SetupChangeCount = schedule;
                performance.TotalSetupTime = (int)Math.Round( setup );
                // Double division, so a zero totalTime yields Infinity or NaN rather than an
                // exception.
                performance.UtilizationRate = running / totalTime;
                temp.Add( performance );
            }
            PlanPerformance[] ret = new PlanPerformance[temp.Count];
            temp.CopyTo( ret );
            return ret;
        }

        /// <summary>
        /// Demandable materials from the modelable table, leaving out "~Dummy-" ids.
        /// </summary>
        private DemandableMaterial[] GetDemandableMaterials()
        {
            Material[] all = GetModelableMaterials();
            ArrayList temp = new ArrayList();
            for ( int i = 0; i < all.Length; i++ )
            {
                Material m = all[i];
                if ( m.ID.IndexOf( "~Dummy-" ) != -1 ) continue;
                if ( m is DemandableMaterial ) temp.Add( m );
            }
            DemandableMaterial[] ret = new DemandableMaterial[temp.Count];
            temp.CopyTo( ret );
            return ret;
        }

        /// <summary>
        /// Returns true when timePoint lies in some period's half-open range from start to end. The
        /// scan stops early at the first period starting after timePoint, which relies on periods
        /// being in ascending order. For periods 0 to 60 and 60 to 120, 60 falls in the second. tbv
        /// is reset and left partly walked.
        /// </summary>
        private bool isEncapsulatedBy( int timePoint, TimeBasedVariable tbv )
        {
            tbv.Reset();
            bool res = false;
            while ( tbv.HasMoreElements )
            {
                tbv.NextVariable();
                Period currP = tbv.CurrentTimePeriod();
                if ( timePoint >= currP.StartTime && timePoint < currP.EndTime )
                {
                    res = true;
                    break;
                }
                if ( currP.StartTime > timePoint )
                    break;
            }
            return res;
        }

        /// <summary>
        /// Collects plan alerts in four passes: supplier order size and coverage for ReorderPoint
        /// or MaxStockLevel raw materials, unmet customer demand, inventory below safety stock or
        /// above maximum, and negative inventory from allowance variables. Alerts are added only
        /// when the violation is positive after rounding to four decimals.
        /// </summary>
        public PlanAlert[] GetPlanAlerts()
        {
            ArrayList al = new ArrayList();
            Cplex cplexConnection = OptimizerFactory.Cplex;
            DateTime startOfDuration = this.model.PlanStartDate;

            RawMaterial[] rwAll = GetRawMaterials();
            for ( int i = 0; i < rwAll.Length; i++ )
            {
                RawMaterial r = rwAll[i];
                if ( r.StockPolicy == RawMaterialStockPolicy.ReorderPoint || r.StockPolicy == RawMaterialStockPolicy.MaxStockLevel )
                {
                    MaterialSupplier[] ms = r.GetSuppliers();

                    TimeBasedVariable tbv = r.GetSupplyVariable();
                    tbv.Reset();
                    if ( r.SupplierPreference == SupplierPreferenceType.Quota )
                    {
                        // For quota suppliers, each positive supplier order is checked against
                        // MinOrder, then MaxOrder; a limit of 0 or below turns that check off, and
                        // at most one of the two alerts is raised per period.
                        for ( int j = 0; j < ms.Length; j++ )
                        {
                            ms[j].Variable.Reset();
                            while ( ms[j].Variable.HasMoreElements )
                            {
                                IVariable v = ms[j].Variable.NextVariable();
                                Period currPeriod = ms[j].Variable.CurrentTimePeriod();
                                double value = v.GetValue();
                                value = Math.Round( value, 4 );
                                if ( value <= 0 ) continue;
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.Supplier;
                                pa.MaterialId = r.ID;
                                pa.SourceId = ms[j].SupplierId;
                                MideVio.Neo.ModelData.Material materialData = GetMaterial( r.ID );
                                SupplyDetail[] detail = materialData.SupplyDetails;
                                int prodTime = 0;
                                for ( int i3 = 0; i3 < detail.Length; i3++ )
                                    if ( detail[i3].SupplierId.IndexOf( ms[j].SupplierId ) != -1 )
                                    {
                                        prodTime = detail[i3].ProductionTime;
                                        break;
                                    }
                                // The alert time is the supplier period start minus the matched
                                // supplier's production time.
                                pa.ViolationTime = startOfDuration.AddSeconds( currPeriod.StartTime - prodTime );
                                if ( value < ms[j].MinOrder && ms[j].MinOrder > 0 )
                                {
                                    pa.Description = "Order size is lower than the minimum allowed level";
                                    pa.Quantity = ms[j].MinOrder - value;
                                    pa.ViolatedConstraint = ViolatedConstraintType.MinOrderViolation;
                                    if ( Math.Round( ms[j].MinOrder - value, 4 ) > 0 ) al.Add( pa );
                                }
                                else if ( value > ms[j].MaxOrder && ms[j].MaxOrder > 0 )
                                {
                                    pa.Description = "Order size is higher than the maximum allowed level";
                                    pa.Quantity = value - ms[j].MaxOrder;
                                    pa.ViolatedConstraint = ViolatedConstraintType.FixedParameterViolation;
                                    if ( Math.Round( value - ms[j].MaxOrder, 4 ) > 0 ) al.Add( pa );
                                }
                            }
                        }
                        // The supply variable is walked again to find supplier periods that cannot
                        // cover a positive requirement.
                        tbv.Reset();
                        while ( tbv.HasMoreElements )
                        {
                            IVariable sv = tbv.NextVariable();
                            double qty = sv.GetValue();
                            qty = Math.Round( qty, 4 );
                            if ( qty <= 0 ) continue;
                            Period currPeriod = tbv.CurrentTimePeriod();
                            for ( int j = 0; j < ms.Length; j++ )
                            {
                                // A supplier gets an alert when no period of its variable contains
                                // the requirement's end minus that supplier's lead time; the
                                // quantity is the requirement times its PreferenceValue.
                                if ( isEncapsulatedBy( currPeriod.EndTime - ms[j].LeadTime, ms[j].Variable ) ) continue;
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.Supplier;
                                pa.Description = "Supplier does not have a supply period for assigning material demand at current required time";
                                pa.MaterialId = r.ID;
                                pa.Quantity = qty * ms[j].PreferenceValue;
                                pa.SourceId = ms[j].SupplierId;
                                pa.ViolatedConstraint = ViolatedConstraintType.FixedParameterViolation;
                                pa.ViolationTime = startOfDuration.AddSeconds( currPeriod.EndTime );
                                al.Add( pa );
                            }
                        }
                    }
                    else
                    {
                        // Without quota, supplier amounts starting in the lead-time window (same
                        // window as GetMaterialRequirement) are summed, and any shortfall against
                        // the required supply is one alert without a supplier id.
                        while ( tbv.HasMoreElements )
                        {
                            IVariable sv = tbv.NextVariable();
                            Period currPeriod = tbv.CurrentTimePeriod();
                            double value = sv.GetValue();
                            double val = 0;
                            for ( int j = 0; j < ms.Length; j++ )
                            {
                                IVariable[] supp = ms[j].Variable.GetVariablesStartingBetween( currPeriod.StartTime - ms[j].LeadTime + 1, currPeriod.EndTime - ms[j].LeadTime + 1 );
                                for ( int ii = 0; ii < supp.Length; ii++ )
                                    val += supp[ii].GetValue();
                            }
                            if ( val < value )
                            {
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.Supplier;
                                pa.Description = "Not enough supplier capacity to meet the required material supply level";
                                pa.MaterialId = r.ID;
                                pa.Quantity = value - val;
                                pa.SourceId = null;
                                pa.ViolatedConstraint = ViolatedConstraintType.FixedParameterViolation;
                                pa.ViolationTime = startOfDuration.AddSeconds( currPeriod.EndTime );
                                if ( Math.Round( value - val, 4 ) > 0 ) al.Add( pa );
                            }
                        }
                    }
                }
            }
            DemandableMaterial[] demMaterials = GetDemandableMaterials();
            for ( int i = 0; i < demMaterials.Length; i++ )
            {
                DemandableMaterial m = demMaterials[i];
                Demand[] demands = m.GetDemands();
                if ( demands == null ) continue;
                for ( int j = 0; j < demands.Length; j++ )
                {
                    TimeBasedVariable tbv = demands[j].Customer.GetMaterialShipmentVar( m );
                    tbv.Reset();
                    DiscreteParameter param = demands[j].DemandParameter;

                    while ( tbv.HasMoreElements )
                    {
                        IVariable v = tbv.NextVariable();
                        Period p = tbv.CurrentTimePeriod();
                        // The demand compared is the parameter's value at the period start, so
                        // demand spread inside a period is not counted.
                        double qty = param.GetSumValueBetween( p.StartTime, p.StartTime );
                        double val = v.GetValue();
                        if ( val < qty )
                        {
                            PlanAlert pa = new PlanAlert();
                            pa.AlertSource = AlertSourceType.Customer;
                            pa.Description = "Customer demand not fully met";
                            pa.MaterialId = m.ID;
                            pa.Quantity = qty - val;
                            pa.SourceId = demands[j].Customer.ID;
                            pa.ViolatedConstraint = ViolatedConstraintType.DemandableQuantityNotConsumed;
                            pa.ViolationTime = startOfDuration.AddSeconds( p.StartTime );
                            if ( Math.Round( qty - val, 4 ) > 0 ) al.Add( pa );
                        }
                    }
                }
            }

            // Inventory checks cover all semi or finished materials, and raw materials only under
            // MaxStockLevel, ReorderPoint or OrderQuantity policy.
            Material[] all = GetModelableMaterials();
            for ( int i = 0; i < all.Length; i++ )
            {
                Material m = all[i];
                if ( m.ID.IndexOf( "~Dummy-" ) != -1 ) continue;
                RawMaterial rm = null;
                SemiOrFinishedMaterial sfm = null;
                bool isRaw = true;
                if ( m is SemiOrFinishedMaterial )
                {
                    sfm = (SemiOrFinishedMaterial)m;
                    isRaw = false;
                }
                else
                    rm = (RawMaterial)m;
                if ( !isRaw || ( rm.StockPolicy == RawMaterialStockPolicy.MaxStockLevel || rm.StockPolicy == RawMaterialStockPolicy.ReorderPoint || rm.StockPolicy == RawMaterialStockPolicy.OrderQuantity ) )
                {
                    TimeBasedVariable tbv = m.GetInventoryVariable();
                    tbv.Reset();
                    while ( tbv.HasMoreElements )
                    {
                        IVariable v = tbv.NextVariable();
                        Period p = tbv.CurrentTimePeriod();
                        double value = v.GetValue() * m.ScaleFactor;

                        if ( isRaw )
                        {
                            // Safety stock is checked first; the maximum is checked only when
                            // inventory is not below safety stock. A limit of 0 or below turns the
                            // check off.
                            if ( value < rm.SafetyStock && rm.SafetyStock > 0 )
                            {
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.InventoryLevel;
                                pa.Description = "Inventory level lower than safety stock level";
                                pa.MaterialId = rm.ID;
                                pa.Quantity = rm.SafetyStock - value;
                                pa.SourceId = rm.ID;
                                pa.ViolatedConstraint = ViolatedConstraintType.SafetyStockViolation;
                                pa.ViolationTime = startOfDuration.AddSeconds( p.StartTime );
                                if ( Math.Round( rm.SafetyStock - value, 4 ) > 0 ) al.Add( pa );
                            }
                            else if ( rm.StockPolicy == RawMaterialStockPolicy.MaxStockLevel && value > rm.StockPolicyValue && rm.StockPolicyValue > 0 )
                            {
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.InventoryLevel;
                                pa.Description = "Inventory level higher than maximum stock level";
                                pa.MaterialId = rm.ID;
                                pa.Quantity = value - rm.StockPolicyValue;
                                pa.SourceId = rm.ID;
                                pa.ViolatedConstraint = ViolatedConstraintType.InventoryHigherThanMaxStockLevel;
                                pa.ViolationTime = startOfDuration.AddSeconds( p.StartTime );
                                if ( Math.Round( value - rm.StockPolicyValue, 4 ) > 0 ) al.Add( pa );
                            }
                        }
                        else
                        {
                            if ( value < sfm.SafetyStock && sfm.SafetyStock > 0 )
                            {
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.InventoryLevel;
                                pa.Description = "Inventory level lower than safety stock level";
                                pa.MaterialId = sfm.ID;
                                pa.Quantity = sfm.SafetyStock - value;
                                pa.SourceId = sfm.ID;
                                pa.ViolatedConstraint = ViolatedConstraintType.SafetyStockViolation;
                                pa.ViolationTime = startOfDuration.AddSeconds( p.StartTime );
                                if ( Math.Round( sfm.SafetyStock - value, 4 ) > 0 ) al.Add( pa );
                            }
                            else if ( value > sfm.MaxStockLevel && sfm.MaxStockLevel > 0 )
                            {
                                PlanAlert pa = new PlanAlert();
                                pa.AlertSource = AlertSourceType.InventoryLevel;
                                pa.Description = "Inventory level higher than maximum stock level";
                                pa.MaterialId = sfm.ID;
                                pa.Quantity = value - sfm.MaxStockLevel;
                                pa.SourceId = sfm.ID;
                                pa.ViolatedConstraint = ViolatedConstraintType.InventoryHigherThanMaxStockLevel;
                                pa.ViolationTime = startOfDuration.AddSeconds( p.StartTime );
                                if ( Math.Round( value - sfm.MaxStockLevel, 4 ) > 0 ) al.Add( pa );
                            }
                        }
                    }
                }
            }
            // Allowance variables mark negative inventory; materials without one are skipped.
            for ( int i = 0; i < all.Length; i++ )
            {
                Material m = all[i];
                if ( m.ID.IndexOf("~Dummy-") != -1 ) continue;
                TimeBasedVariable tbv = m.GetAllowanceVariable();
                if ( tbv == null )
                    continue;
                IOrderDecomposition[] customerOrders = null;
                if ( GetModel().IsCustomerBasedSchedule )
                    customerOrders = pegging.GetOrderDecomposition( tbv );
                tbv.Reset();
                while ( tbv.HasMoreElements )
                {
                    IVariable v = tbv.NextVariable();
                    Period p = tbv.CurrentTimePeriod();
                    double value = 0;
                    // In customer-based mode the per-order amounts at the period start are summed
                    // without ScaleFactor; otherwise the allowance value is scaled.
                    if ( GetModel().IsCustomerBasedSchedule )
                    {
                        for ( int k = 0; k < customerOrders.Length; k++ )
                            value += customerOrders[k].Bi.GetVariablesStartingBetween( p, 0 )[0].GetValue();
                    }
                    else
                        value = v.GetValue() * m.ScaleFactor;
                    value = Math.Round( value, 4 );
                    if ( value > 0 )
                    {
                        PlanAlert pa = new PlanAlert();
                        pa.AlertSource = AlertSourceType.InventoryLevel;
                        pa.Description = "Negative inventory level";
                        pa.MaterialId = m.ID;
                        // Quantity is reported as a negative number.
                        pa.Quantity = -value;
                        pa.SourceId = m.ID;
                        pa.ViolatedConstraint = ViolatedConstraintType.NegativeInventory;
                        pa.ViolationTime = startOfDuration.AddSeconds( p.StartTime );
                        al.Add( pa );
                    }
                }
            }
            PlanAlert[] ret = new PlanAlert[al.Count];
            al.CopyTo( ret );
            return ret;
        }

        public DataIntegrityAlert[] GetDataIntegrityAlerts()
        {
            // Returns a copy, so later additions do not change an array already handed out.
            if ( warningsAndErrors == null ) return null;
            DataIntegrityAlert[] retVal = new DataIntegrityAlert[warningsAndErrors.Count];
            warningsAndErrors.CopyTo( retVal );
            return retVal;
        }
    	#endregion
    	
        #region Getters&Setters & Modelable Methods

        /// <summary>
        /// Routes by runtime type name: exactly "Workbench" or "Resource" go to their tables, and
        /// every other type, including subclasses with other names, goes to the material table.
        /// Hashtable.Add throws if the ID is already registered in that table.
        /// </summary>
        public void AddModelable( IModelable modelable )
		{
			if ( modelable.GetType().Name.Equals( "Workbench" ) )
				mh.workbench.Add( modelable.ID, modelable );
			else if ( modelable.GetType().Name.Equals( "Resource" ) )
				mh.resource.Add( modelable.ID, modelable );
			else
				mh.material.Add( modelable.ID, modelable );
		}
		/// <summary>
		/// Removal uses the same type-name routing; removing an unknown ID does nothing.
		/// </summary>
		public void RemoveModelable( IModelable modelable )
		{
			if ( modelable.GetType().Name.Equals( "Workbench" ) )
				mh.workbench.Remove( modelable.ID );
			else if ( modelable.GetType().Name.Equals( "Resource" ) )
				mh.resource.Remove( modelable.ID );
			else
				mh.material.Remove( modelable.ID );
		}
		/// <summary>
		/// Returns null for an unknown id, since the Hashtable indexer returns null for a missing
		/// key.
		/// </summary>
		public Workbench GetModelableWorkbench( string id )
		{
			return (Workbench)mh.workbench[id];
		}
		public Material GetModelableMaterial( string id )
		{
			return (Material)mh.material[id];
		}
		
		/// <summary>
		/// Order follows Hashtable enumeration and is not stable across runs.
		/// </summary>
		public Workbench[] GetModelableWorkbenches()
		{
			Workbench[] wbA = new Workbench[mh.workbench.Count];
			mh.workbench.Values.CopyTo( wbA, 0 );
			return wbA;
		}
		public Material[] GetModelableMaterials()
		{
			Material[] mA = new Material[mh.material.Count];
			mh.material.Values.CopyTo( mA, 0 );
			return mA;
		}
		public void SetRouteGraph( Graph g )
		{
			this.routeGraph = g;
		}
		public Graph GetRouteGraph()
		{
			return this.routeGraph;
		}
	    public void AddWarningAndError( MideVio.Neo.ModelData.DataIntegrityAlert alert )
	    {
	        warningsAndErrors.Add( alert );
	    }
		/// <summary>
		/// Builds an alert from the message's code and text and the given source, then stores it
		/// through the overload above.
		/// </summary>
		public void AddWarningAndError(AppMessage appMsg, string sourceId, DataIntegrityAlertSourceType type, AlertSeverityType severity)
		{
			MideVio.Neo.ModelData.DataIntegrityAlert alert = new MideVio.Neo.ModelData.DataIntegrityAlert();
			alert.SourceType = type;
			alert.SourceId = sourceId;
			alert.MessageCode = appMsg.MessageCode;
			alert.Message = appMsg.Message;
			alert.Severity = severity;
			
			AddWarningAndError( alert );
		}
		/// <summary>
		/// Null when no workstation table is loaded; otherwise a copy of the values in Hashtable
		/// order.
		/// </summary>
		public MideVio.Neo.ModelData.Workstation[] GetWorkstations()
		{
			if ( dataHolder.workstations == null ) return null;
			MideVio.Neo.ModelData.Workstation[] retVal = new MideVio.Neo.ModelData.Workstation[dataHolder.workstations.Count];
			dataHolder.workstations.Values.CopyTo( retVal, 0 );
			return retVal;
		}

		public MideVio.Neo.ModelData.Workstation GetWorkstation( string id )
		{
			if ( dataHolder.workstations == null ) return null;
			MideVio.Neo.ModelData.Workstation wb = (MideVio.Neo.ModelData.Workstation) dataHolder.workstations[id];
			return wb;
		}
        /// <summary>
        /// Null when no shift table is loaded or the id is unknown.
        /// </summary>
        public Shift GetShift(string id)
        {
            if ( dataHolder.shifts == null ) return null;
            Shift shift = (Shift)dataHolder.shifts[id];
            return shift;
        }
		/// <summary>
		/// Returns one version per operation id: the first version in key order, and only when it
		/// starts before the detailed schedule horizon. An id whose first version starts at or
		/// after the horizon is left out entirely, even if it has no other version. Needs model
		/// set.
		/// </summary>
		public MideVio.Neo.ModelData.Operation[] GetOperations()
		{
			if ( dataHolder.operations == null ) return null;
			IDictionaryEnumerator enumerat = dataHolder.operations.GetEnumerator();
			enumerat.Reset();
			ArrayList ar = new ArrayList();
			for ( int ii = 0; ii < dataHolder.operations.Count; ii++ )
			{
				enumerat.MoveNext();
				SortedList sl = (SortedList)enumerat.Value;
				if ( sl == null || sl.Count == 0 ) continue;
				for ( int i = 0; i < sl.Count;i++ )
				{
					MideVio.Neo.ModelData.Operation opInner = (MideVio.Neo.ModelData.Operation)sl.GetByIndex( i );
					if ( opInner.ValidityStartTime >= this.model.DetailedScheduleDuration )
						break;
					ar.Add(opInner);
					break;
				}
			}
			MideVio.Neo.ModelData.Operation[] retVal = new MideVio.Neo.ModelData.Operation[ar.Count];
			ar.CopyTo( retVal );
			return retVal;
		}
		/// <summary>
		/// Versions of one operation that start before the detailed schedule horizon.
		/// </summary>
		public MideVio.Neo.ModelData.Operation[] GetOperation( string id )
		{
            return GetOperationBeforeTime( id, model.DetailedScheduleDuration );
		}
		/// <summary>
		/// Versions in SortedList key order; time 0 returns every version. Null for an unknown id
		/// or empty list; an empty array when no version starts before time.
		/// </summary>
		public MideVio.Neo.ModelData.Operation[] GetOperationBeforeTime( string id, int time )
		{
			if ( dataHolder.operations == null ) return null;
			SortedList sl = (SortedList)dataHolder.operations[id];
			if ( sl == null || sl.Count == 0 ) return null;
			ArrayList temp = new ArrayList(sl.Count);
			for ( int i = 0; i < sl.Count; i++ )
			{
				MideVio.Neo.ModelData.Operation opInner = (MideVio.Neo.ModelData.Operation)sl.GetByIndex( i );
				if ( time == 0 ) temp.Add( opInner );
				else if ( opInner.ValidityStartTime < time )
					temp.Add( opInner );
			}
			MideVio.Neo.ModelData.Operation[] retVal = new MideVio.Neo.ModelData.Operation[temp.Count];
			temp.CopyTo( retVal );
			return retVal;
		}
		/// <summary>
		/// Null when no resource table is loaded.
		/// </summary>
		public MideVio.Neo.ModelData.Resource[] GetResources()
		{
			if ( dataHolder.resources == null ) return null;
			MideVio.Neo.ModelData.Resource[] retVal = new MideVio.Neo.ModelData.Resource[dataHolder.resources.Count];
			dataHolder.resources.Values.CopyTo( retVal, 0 );
			return retVal;
		}
		public MideVio.Neo.ModelData.Resource GetResource( string id )
		{
			if ( dataHolder.resources == null ) return null;
			MideVio.Neo.ModelData.Resource r = (MideVio.Neo.ModelData.Resource) dataHolder.resources[id];
			return r;
		}
		/// <summary>
		/// Null when no route table is loaded.
		/// </summary>
		public MideVio.Neo.ModelData.Route[] GetRoutes()
		{
			if ( dataHolder.routes == null ) return null;
			MideVio.Neo.ModelData.Route[] retVal = new MideVio.Neo.ModelData.Route[dataHolder.routes.Count];
			dataHolder.routes.Values.CopyTo( retVal, 0 );
			return retVal;
		}
		public MideVio.Neo.ModelData.Route GetRoute( string id )
		{
			if ( dataHolder.routes == null ) return null;
			MideVio.Neo.ModelData.Route r = (MideVio.Neo.ModelData.Route) dataHolder.routes[id];
			return r;
		}
		/// <summary>
		/// Null when no material table is loaded; FilterByWorkshop can set it back to null.
		/// </summary>
		public MideVio.Neo.ModelData.Material[] GetMaterials()
		{
			if ( dataHolder.materials == null ) return null;
			MideVio.Neo.ModelData.Material[] retVal = new MideVio.Neo.ModelData.Material[dataHolder.materials.Count];
			dataHolder.materials.Values.CopyTo( retVal, 0 );
			return retVal;
		}
		public MideVio.Neo.ModelData.Material GetMaterial( string id )
		{
			if ( dataHolder.materials == null ) return null;
			MideVio.Neo.ModelData.Material m = (MideVio.Neo.ModelData.Material) dataHolder.materials[id];
			return m;
		}
		public MideVio.Neo.ModelData.Supplier[] GetSuppliers()
		{
			if ( dataHolder.suppliers == null ) return null;
			MideVio.Neo.ModelData.Supplier[] retVal = new MideVio.Neo.ModelData.Supplier[dataHolder.suppliers.Count];
			dataHolder.suppliers.Values.CopyTo( retVal, 0 );
			return retVal;
		}
		public MideVio.Neo.ModelData.Supplier GetSupplier( string id )
		{
			if ( dataHolder.suppliers == null ) return null;
			MideVio.Neo.ModelData.Supplier s = (MideVio.Neo.ModelData.Supplier) dataHolder.suppliers[id];
			return s;
		}
		public MideVio.Neo.ModelData.Customer[] GetCustomers()
		{
			if ( dataHolder.customers == null ) return null;
			MideVio.Neo.ModelData.Customer[] retVal = new MideVio.Neo.ModelData.Customer[dataHolder.customers.Count];
			dataHolder.customers.Values.CopyTo( retVal, 0 );
			return retVal;
		}
		public MideVio.Neo.ModelData.Customer GetCustomer( string id )
		{
			if ( dataHolder.customers == null ) return null;
			MideVio.Neo.ModelData.Customer c = (MideVio.Neo.ModelData.Customer) dataHolder.customers[id];
			return c;
		}
		/// <summary>
		/// Returns the stored array itself, so changes by the caller affect the held data.
		/// </summary>
		public MideVio.Neo.ModelData.LocationLink[] GetLocationLinks()
		{
			return this.dataHolder.interLocation;
		}
        public MideVio.Neo.ModelData.OffTimeCalendar GetCalendar(string id)
        {
            // A null id or unknown id gives null.
            if ( id == null || !dataHolder.calendars.ContainsKey( id ) ) return null;
            return (MideVio.Neo.ModelData.OffTimeCalendar)dataHolder.calendars[id];
        }
        public MideVio.Neo.ModelData.PlannedProductionOrder[] GetPlannedOrders()
        {
            if ( dataHolder.fixedOrders == null ) return null;
            MideVio.Neo.ModelData.PlannedProductionOrder[] retVal = new MideVio.Neo.ModelData.PlannedProductionOrder[dataHolder.fixedOrders.Count];
            dataHolder.fixedOrders.Values.CopyTo( retVal, 0 );
            return retVal;
        }
        /// <summary>
        /// Pegging knows a planned order by its work order id, while the table is keyed by
        /// ProdOrderID, so the order is found by WorkOrderId.
        /// </summary>
	    public MideVio.Neo.ModelData.PlannedProductionOrder GetPlannedOrder( string id )
	    {
            // Scans all planned orders and returns the first whose WorkOrderId matches, or null.
            if ( dataHolder.fixedOrders == null ) return null;
            foreach ( MideVio.Neo.ModelData.PlannedProductionOrder order in dataHolder.fixedOrders.Values )
                if ( order.WorkOrderId == id ) return order;
            return null;
	    }
		/// <summary>
		/// Null when the operation has no versions before the horizon.
		/// </summary>
		public Period[] OpDefinitionIntervals( string opId )
		{
			MideVio.Neo.ModelData.Operation[] op = GetOperation( opId );
			if ( op == null ) return null;
			return OpDefinitionIntervals( op );
		}
		/// <summary>
		/// Merges the validity windows of all given versions through Period.Combine, starting from
		/// null; an empty array gives null.
		/// </summary>
		public Period[] OpDefinitionIntervals( MideVio.Neo.ModelData.Operation[] op )
		{
			Period[] retVal = null;
			for ( int i = 0; i < op.Length; i++ )
			{
				Period currentInterval = new Period( op[i].ValidityStartTime, op[i].ValidityEndTime );
				retVal = currentInterval.Combine( retVal );
			}
			return retVal;
		}
		public MideVio.Neo.ModelData.Model GetModel()
		{
			return model;
		}
		/// <summary>
		/// Creates the fallback supply detail used for materials with no supplier: id "~MR", no
		/// production time, pack size 1, and -1 for maximum order, quota and cost. A matching dummy
		/// supplier is added to the current suppliers table once, which must already exist.
		/// GetMaterialRequirement reports "~MR" requirements with a null supplier id.
		/// </summary>
		public MideVio.Neo.ModelData.SupplyDetail GetSystemSupplier()
		{
			MideVio.Neo.ModelData.SupplyDetail sd = new MideVio.Neo.ModelData.SupplyDetail();
			sd.MaxOrderQty = -1;
			sd.MinOrderQty = 0;
			sd.PackQty = 1;
			sd.ProductionTime = 0;
			sd.SupplierId = "~MR";
			sd.LoadPeriod = new LoadPeriod();
			sd.LoadPeriod.Type = PeriodType.NonPeriodic;
			sd.Quota = -1;
			sd.PurchasingCost = -1;
			sd.Priority = PriorityType.None;
			MideVio.Neo.ModelData.Supplier dummy = new MideVio.Neo.ModelData.Supplier();
			dummy.CalendarId = null;
			dummy.SupplierId = "~MR";
			if ( !dataHolder.suppliers.ContainsKey( sd.SupplierId ) )
				dataHolder.suppliers.Add( dummy.SupplierId, dummy );
			return sd;
		}

		public void DeleteRoute( string routeId )
		{
			dataHolder.routes.Remove( routeId );
		}
		
		public void DeleteOperation( string opId )
		{
			dataHolder.operations.Remove( opId );
		}
		
        #endregion

        #region Helper Methods

        /// <summary>
        /// Builds the Pegging helper from the material modelables, the production graph for the
        /// whole horizon and this optimizer, then registers every order source: planned orders,
        /// customer demands in the horizon, expected purchases, and safety stock shortfalls.
        /// </summary>
        private Pegging ConstructPegging()
        {
            Pegging result = new Pegging( mh.material, this.PrepareProductionGraph(), this );
            PlannedProductionOrder[] plannedOrders = GetPlannedOrders();
            if ( plannedOrders != null && plannedOrders.Length > 0 )
            {
                for ( int i = 0; i < plannedOrders.Length; i++ )
                {
                    MideVio.Neo.ModelData.Operation[] o = GetOperation( plannedOrders[i].OperationId );
                    // Planned orders count only when their operation's first version has an
                    // InProcessProduct and the order ends after time 0.
                    if ( o[0].InProcessProduct == null || plannedOrders[i].OperationEndTime <= 0 ) continue;
                    result.AddOrder( plannedOrders[i], o[0].InProcessProduct );
                }
            }
            MideVio.Neo.ModelData.Material[] modelMaterials = GetMaterials();
            for ( int i = 0; i < modelMaterials.Length; i++ )
            {
                if ( modelMaterials[i].Demands != null && modelMaterials[i].Demands.Count > 0 )
                    for ( int j = 0; j < modelMaterials[i].Demands.Count; j++ )
                        if ( modelMaterials[i].Demands[j].ShipDate > this.model.PlanStartDate &&
                            modelMaterials[i].Demands[j].ShipDate <= this.model.PlanStartDate.AddSeconds( this.model.DetailedScheduleDuration ) )
                            result.AddOrder( modelMaterials[i].Demands[j] );
                if ( modelMaterials[i].ExpectedPurchases != null && modelMaterials[i].ExpectedPurchases.Length > 0 )
                    for ( int j = 0; j < modelMaterials[i].ExpectedPurchases.Length; j++ )
                        if ( modelMaterials[i].ExpectedPurchases[j].ExpectedDate > this.model.PlanStartDate )
                            if ( modelMaterials[i].ExpectedPurchases[j].CustomerId == null || !modelMaterials[i].ExpectedPurchases[j].CustomerId.Equals( "~Optimization.SC" ) )
                                result.AddOrder( modelMaterials[i].ExpectedPurchases[j], modelMaterials[i].MaterialId );
                // Shortfall is registered as an order of SafetyStock minus CurrentStock, without
                // clamping negative stock: stock 20 and safety 50 gives 30, stock -10 gives 60.
                if ( modelMaterials[i].CurrentStockQty < modelMaterials[i].SafetyStockQty )
                    result.AddOrder( modelMaterials[i], modelMaterials[i].SafetyStockQty - modelMaterials[i].CurrentStockQty );
            }
            return result;
        }

        /// <summary>
        /// True when at least one workstation is excluded from the schedule.
        /// </summary>
        public bool IsWorkshopFilterRequired()
        {
            IDictionaryEnumerator ide = dataHolder.workstations.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
                if ( !( (MideVio.Neo.ModelData.Workstation)ide.Value ).IsIncludedInSchedule ) return true;
            return false;
        }

		/// <summary>
		/// Cuts the data tables down to what is reachable from the plan roots: materials with
		/// demands up to time (any time when 0), materials below safety stock, and products of
		/// fixed orders. TraceMaterials then walks routes, operations, resources and input
		/// materials from those roots, and the remaining tables are rebuilt from what was found.
		/// Fixed orders that ended at or before 0, or that start at or after time when time is
		/// positive, are dropped.
		/// </summary>
		public void FilterData( int time )
		{
			Hashtable materials = new Hashtable();
			Hashtable routes = new Hashtable();
			Hashtable operations = new Hashtable();
			Hashtable resources = new Hashtable();
            
            // FindEndProducts also removes demands dated before plan start and lowers current
            // stock by their quantity, so repeated filtering does not subtract them twice.
            MideVio.Neo.ModelData.Material[] materialsWithDemands = FindEndProducts(time);
            MideVio.Neo.ModelData.Material[] safetyStockBelow = FindSafetyStockMaterials();
            string[] materialsOnFixedOrders = FindMaterialsForFixedOrders();
            Hashtable allOfMaterials = new Hashtable((materialsWithDemands == null ? 0 : materialsWithDemands.Length) +
                (safetyStockBelow == null ? 0: safetyStockBelow.Length));
            if (materialsWithDemands != null)
            {
                for ( int i = 0; i < materialsWithDemands.Length; i++ )
                    allOfMaterials.Add( materialsWithDemands[i].MaterialId, null );
                materialsWithDemands = null;
            }
            if (safetyStockBelow != null)
            {
                for ( int i = 0; i < safetyStockBelow.Length; i++ )
                    if(!allOfMaterials.ContainsKey(safetyStockBelow[i].MaterialId))
                        allOfMaterials.Add( safetyStockBelow[i].MaterialId, null );
                safetyStockBelow = null;
            }
            if ( materialsOnFixedOrders != null )
            {
                for ( int i = 0; i < materialsOnFixedOrders.Length; i++ )
                    if ( !allOfMaterials.ContainsKey( materialsOnFixedOrders[i] ) )
                        allOfMaterials.Add( materialsOnFixedOrders[i], null );
                materialsOnFixedOrders = null;
            }
            string[] finalList = new string[allOfMaterials.Count];
            allOfMaterials.Keys.CopyTo( finalList, 0 );
            allOfMaterials = null;
            this.TraceMaterials( finalList, routes, operations, materials, resources, time );
            finalList = null;

			// Tables are replaced before the lookups below, since FindWorkstations reads
			// operations through the new table.
			dataHolder.materials = materials;
			dataHolder.routes = routes;
			dataHolder.operations = operations;
			dataHolder.resources = resources;
			
			string[] usedOprs = new string[operations.Count];
			operations.Keys.CopyTo(usedOprs, 0);
			// Time 0 means workstations of all kept operation versions are kept.
			MideVio.Neo.ModelData.Workstation[] usedWbs = FindWorkstations(usedOprs, 0);
			usedOprs = null;
            
            Hashtable wrkstnTable = new Hashtable();
            if ( usedWbs != null && usedWbs.Length > 0 )
                for ( int i = 0; i < usedWbs.Length; i++ )
                    wrkstnTable.Add( usedWbs[i].WorkstationId, usedWbs[i] );
            dataHolder.workstations = wrkstnTable;

            string[] shifts = FindShifts( usedWbs );
            usedWbs = null;

            Hashtable finalShifts = new Hashtable();
            if ( shifts != null && shifts.Length > 0 )
                for ( int i = 0; i < shifts.Length; i++ )
                    finalShifts.Add( shifts[i], dataHolder.shifts[shifts[i]] );
            dataHolder.shifts = finalShifts;
            shifts = null;

			MideVio.Neo.ModelData.Material[] usedMaterials = new MideVio.Neo.ModelData.Material[dataHolder.materials.Count];
			dataHolder.materials.Values.CopyTo( usedMaterials, 0 );
			MideVio.Neo.ModelData.Supplier[] usedSuppliers = FindSuppliers(usedMaterials);
			string[] usedCustomers = FindCustomers(usedMaterials);
			usedMaterials = null;

            Hashtable customersTable = new Hashtable();
            if ( usedCustomers != null )
            {
                for ( int i = 0; i < usedCustomers.Length; i++ )
                {
                    // Customers are looked up in the old table before it is replaced below, which
                    // is why this block runs before the assignment.
                    MideVio.Neo.ModelData.Customer cus = this.GetCustomer( usedCustomers[i] );
                    if ( cus != null )
                        customersTable.Add( usedCustomers[i], cus );
                }
            }
            dataHolder.customers = customersTable;
            usedCustomers = null;

            Hashtable supplierTable = new Hashtable();
            if ( usedSuppliers != null )
                for ( int i = 0; i < usedSuppliers.Length; i++ )
                    supplierTable.Add( usedSuppliers[i].SupplierId, usedSuppliers[i] );
            dataHolder.suppliers = supplierTable;
            // Suppliers are resolved against the old table inside FindSuppliers before the new
            // table replaces it; calendars follow the same order.
            string[] calendars = FindCalendars( usedSuppliers );
            usedSuppliers = null;

            Hashtable finalCalendars = new Hashtable();
            if ( calendars != null )
                for ( int i = 0; i < calendars.Length; i++ )
                    finalCalendars.Add( calendars[i], dataHolder.calendars[calendars[i]] );
            dataHolder.calendars = finalCalendars;
            calendars = null;
            ArrayList removables = new ArrayList();
            if ( dataHolder.fixedOrders != null )
            {
                IDictionaryEnumerator ide = dataHolder.fixedOrders.GetEnumerator();
                ide.Reset();
                while ( ide.MoveNext() )
                {
                    PlannedProductionOrder ppo = (PlannedProductionOrder)ide.Value;
                    // Removals are collected first because a Hashtable cannot be changed while it
                    // is enumerated.
                    if ( ppo.OperationEndTime <= 0 || ( time > 0 && ppo.OperationStartTime >= time ) )
                        removables.Add( ppo.ProdOrderID );
                }
                for ( int i = 0; i < removables.Count; i++ )
                    dataHolder.fixedOrders.Remove( removables[i] );
            }
        }

        /// <summary>
        /// Full filtering sequence: drop out-of-horizon routes, filter over the whole time range,
        /// snapshot into mrpData, apply the workshop filter when any workstation is excluded, trim
        /// operation versions, and filter again bounded by the detailed schedule duration. Needs
        /// model set, since the route filter reads the horizon.
        /// </summary>
        public void FilterData()
        {
            FilterOldRoutes();
			FilterData(0);
            mrpData = (ModelDataHolder)dataHolder.Clone();

            if ( IsWorkshopFilterRequired() )
                FilterByWorkshop();

            FilterOldOperations();
			FilterData( model.DetailedScheduleDuration );
        }

        /// <summary>
        /// Builds a production graph with one root per plan root material (demands up to time,
        /// safety stock shortfall, fixed-order products) and expands each root through
        /// PrepareGraphForMaterial. Returns null when there are no roots.
        /// </summary>
        public ProductionGraph PrepareProductionGraph( int time )
        {
            MideVio.Neo.ModelData.Material[] rootProductList = FindEndProducts(time);
            Hashtable rootProductTable = new Hashtable();
            if ( rootProductList != null && rootProductList.Length > 0 )
                for ( int i = 0; i < rootProductList.Length; i++ )
                    rootProductTable.Add( rootProductList[i].MaterialId, rootProductList[i] );
            // The same list variable is reused for safety stock materials; ones already added as
            // end products are not added twice.
            rootProductList = FindSafetyStockMaterials();
            if ( rootProductList != null && rootProductList.Length > 0 )
                for ( int i = 0; i < rootProductList.Length; i++ )
                    if ( !rootProductTable.ContainsKey( rootProductList[i].MaterialId ) )
                        rootProductTable.Add( rootProductList[i].MaterialId, rootProductList[i] );
            rootProductList = null;
            string[] materialsOnFixedOrders = FindMaterialsForFixedOrders();
            if ( materialsOnFixedOrders != null && materialsOnFixedOrders.Length > 0 )
            {
                for ( int i = 0; i < materialsOnFixedOrders.Length; i++ )
                {
                    MideVio.Neo.ModelData.Material r = this.GetMaterial( materialsOnFixedOrders[i] );
                    // Fixed-order products missing from the material table are left out.
                    if ( r != null && !rootProductTable.ContainsKey( materialsOnFixedOrders[i] ) )
                        rootProductTable.Add( materialsOnFixedOrders[i], r );
                }
            }
            if ( rootProductTable.Count == 0 ) return null;
            ProductionGraph productionGraph = new ProductionGraph();
            IDictionaryEnumerator enumerat = rootProductTable.GetEnumerator();
            enumerat.Reset();
            while ( enumerat.MoveNext() )
                this.PrepareGraphForMaterial( productionGraph.AddRoot(), (MideVio.Neo.ModelData.Material)enumerat.Value, time );
            return productionGraph;
        }

        public ProductionGraph PrepareProductionGraph()
        {
            return this.PrepareProductionGraph( 0 );
        }

        /// <summary>
        /// Removes entries whose value is null. Keys are collected first because a Hashtable cannot
        /// be changed during enumeration; a null table is ignored.
        /// </summary>
        private void FilterInvalidKeys( Hashtable table )
        {
            ArrayList removables = new ArrayList();
            if ( table == null ) return;
            IDictionaryEnumerator ide = table.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
                if ( ide.Value == null ) removables.Add( ide.Key );
            for ( int i = 0; i < removables.Count; i++ )
                table.Remove( removables[i] );
        }

        /// <summary>
        /// Drops routes that cannot act inside the detailed schedule horizon and then drops
        /// operations used only by those routes. Routes without details are removed outright. A
        /// route with ValidityEndTime of 0 or more is kept if any of its operations has a validity
        /// window meeting the range 0 to the horizon; a route with a negative ValidityEndTime is
        /// always removed. Operations still used by a surviving route are kept, and operations on
        /// no route are not touched.
        /// </summary>
        private void FilterOldRoutes()
        {
            MideVio.Neo.ModelData.Route[] allOfRoutes = this.GetRoutes();
            if ( allOfRoutes == null || allOfRoutes.Length == 0 ) return;
            Hashtable oldOps = new Hashtable();
            for ( int i = 0; i < allOfRoutes.Length; i++ )
            {
                if ( allOfRoutes[i].RouteDetails == null || allOfRoutes[i].RouteDetails.Length == 0 )
                    dataHolder.routes.Remove( allOfRoutes[i].RouteId );
                else if ( allOfRoutes[i].ValidityEndTime >= 0 )
                {
                    bool canBeRemoved = true;
                    for ( int j = 0; j < allOfRoutes[i].RouteDetails.Length; j++ )
                        if ( ( new Period( 0, this.model.DetailedScheduleDuration ).Intersection( this.OpDefinitionIntervals( allOfRoutes[i].RouteDetails[j].OperationIdBefore ) ) ) != null )
                        {
                            canBeRemoved = false;
                            break;
                        }
                    // The last detail's OperationIdAfter is checked too, since it is the route's
                    // final operation and not listed as any OperationIdBefore.
                    if ( ( new Period( 0, this.model.DetailedScheduleDuration ).Intersection( this.OpDefinitionIntervals( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter ) ) ) != null )
                        canBeRemoved = false;
                    if ( canBeRemoved )
                    {
                        for ( int j = 0; j < allOfRoutes[i].RouteDetails.Length; j++ )
                            if ( !oldOps.ContainsKey( allOfRoutes[i].RouteDetails[j].OperationIdBefore ) )
                                oldOps.Add( allOfRoutes[i].RouteDetails[j].OperationIdBefore, null );
                        if ( !oldOps.ContainsKey( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter ) )
                            oldOps.Add( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter, null );
                        dataHolder.routes.Remove( allOfRoutes[i].RouteId );
                    }
                }
                else
                {
                    for ( int j = 0; j < allOfRoutes[i].RouteDetails.Length; j++ )
                        if ( !oldOps.ContainsKey( allOfRoutes[i].RouteDetails[j].OperationIdBefore ) )
                            oldOps.Add( allOfRoutes[i].RouteDetails[j].OperationIdBefore, null );
                    if ( !oldOps.ContainsKey( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter ) )
                        oldOps.Add( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter, null );
                    dataHolder.routes.Remove( allOfRoutes[i].RouteId );
                }
            }
            // Every remaining route has at least one detail, because empty routes were removed
            // above, so reading the last detail is safe here.
            allOfRoutes = this.GetRoutes();
            for ( int i = 0; i < allOfRoutes.Length; i++ )
            {
                if ( allOfRoutes[i].RouteDetails != null )
                {
                    for ( int j = 0; j < allOfRoutes[i].RouteDetails.Length; j++ )
                        if ( oldOps.ContainsKey( allOfRoutes[i].RouteDetails[j].OperationIdBefore ) )
                            oldOps.Remove( allOfRoutes[i].RouteDetails[j].OperationIdBefore );
                    if ( oldOps.ContainsKey( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter ) )
                        oldOps.Remove( allOfRoutes[i].RouteDetails[allOfRoutes[i].RouteDetails.Length - 1].OperationIdAfter );
                }
            }
            IDictionaryEnumerator ide = oldOps.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
                dataHolder.operations.Remove( ide.Key );
        }

        /// <summary>
        /// Keeps only versions with ValidityEndTime &gt; 0. When none qualifies, the last version
        /// in key order is kept, since lastKey and lastVersion end up holding it, so every
        /// operation id keeps at least one version. The new lists are written back only after
        /// enumeration ends.
        /// </summary>
        private void FilterOldOperations()
        {
            // Each id must hold at least one version: with an empty list lastKey stays null, and
            // SortedList.Add rejects a null key with ArgumentNullException.
            IDictionaryEnumerator ide = dataHolder.operations.GetEnumerator();
            ide.Reset();
            Hashtable table = new Hashtable();
            while ( ide.MoveNext() )
            {
                SortedList versions = (SortedList)ide.Value;
                SortedList remainingOps = new SortedList();
                IDictionaryEnumerator innerIDE = versions.GetEnumerator();
                innerIDE.Reset();
                object lastKey = null;
                object lastVersion = null;
                while ( innerIDE.MoveNext() )
                {
                    lastKey = innerIDE.Key;
                    lastVersion = innerIDE.Value;
                    MideVio.Neo.ModelData.Operation op = (MideVio.Neo.ModelData.Operation)innerIDE.Value;
                    if ( op.ValidityEndTime > 0 )
                    {
                        remainingOps.Add( innerIDE.Key, innerIDE.Value );
                    }
                }
                if(remainingOps.Count == 0)
                    remainingOps.Add( lastKey, lastVersion );
                table.Add( ide.Key, remainingOps );
            }
            ide = table.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
            {
                dataHolder.operations.Remove( ide.Key );
                dataHolder.operations.Add( ide.Key, ide.Value );
            }
        }

        /// <summary>
        /// Limits the data to routes and operations that touch workstations included in the
        /// schedule. Excluded workstations used by those operations are switched to included, input
        /// materials that no kept operation produces get the system supplier when they have no
        /// supplier, and demands from higher-level materials produced inside the kept set are
        /// removed. Materials, operations and routes are then rebuilt from what was found, and
        /// workstations still excluded are removed. When nothing is found, materials, operations
        /// and routes are set to null.
        /// </summary>
        private void FilterByWorkshop()
        {
            RoutesAndOperations retVal = this.FindRoutesAndOperationsOnWorkstations( 0 );
            if ( retVal == null )
            {
                dataHolder.operations = null;
                dataHolder.routes = null;
                dataHolder.materials = null;
                return;
            }
            // FindInputMaterials also trims each version's input list to inputs valid during that
            // version.
            string[] usedMaterialList = FindInputMaterials( retVal.Operations, 0 );
            Hashtable usedMaterialHash = new Hashtable(usedMaterialList.Length);
            int i;
            for ( i = 0; i < usedMaterialList.Length; i++ )
                usedMaterialHash.Add( usedMaterialList[i], null );
            Hashtable productsOfOperations = new Hashtable(retVal.Operations.Length);
            for ( i = 0; i < retVal.Operations.Length; i++ )
            {
                MideVio.Neo.ModelData.Operation[] r = this.GetOperation( retVal.Operations[i] );
                if ( r != null && !productsOfOperations.ContainsKey( r[0].ProductId ) )
                    productsOfOperations.Add( r[0].ProductId, null );
            }
            IDictionaryEnumerator ide = usedMaterialHash.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
            {
                MideVio.Neo.ModelData.Material m = this.GetMaterial( (string)ide.Key );
                if ( m == null ) continue;
                if ( !productsOfOperations.ContainsKey( m.MaterialId ) )
                {
                    if ( m.SupplyDetails == null || m.SupplyDetails.Length == 0 )
                    {
                        // Gives purchased-only materials a fallback source so they stay feasible
                        // without their producing operations.
                        m.SupplyDetails = new SupplyDetail[1] { this.GetSystemSupplier() };
                    }
                }
                if ( m.Demands != null && m.Demands.Count > 0 )
                {
                    // Removing at k and stepping k back keeps the index on the next demand after
                    // the list shrinks.
                    for ( int k = 0; k < m.Demands.Count; k++ )
                        if ( m.Demands[k].HigherLevelMaterialId != null && productsOfOperations.ContainsKey( m.Demands[k].HigherLevelMaterialId ) )
                        {
                            m.Demands.RemoveAt( k );
                            k--;
                        }
                    // An emptied demand list is stored as null, which the demand checks elsewhere
                    // treat as no demands.
                    if ( m.Demands.Count == 0 )
                        m.Demands = null;
                }
            }

            // Products of kept operations are added to the material set so their own data remains
            // available.
            ide = productsOfOperations.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
                if ( !usedMaterialHash.ContainsKey( ide.Key ) )
                    usedMaterialHash.Add( ide.Key, null );
            Hashtable newMaterialHash = new Hashtable();
            ide = usedMaterialHash.GetEnumerator();
            ide.Reset();
            while ( ide.MoveNext() )
                newMaterialHash.Add( ide.Key, this.GetMaterial( (string)ide.Key ) );
            dataHolder.materials = newMaterialHash;

            Hashtable newOperations = new Hashtable(retVal.Operations.Length);
            for ( i = 0; i < retVal.Operations.Length; i++ )
                newOperations.Add( retVal.Operations[i], dataHolder.operations[retVal.Operations[i]] );
            dataHolder.operations = newOperations;

            Hashtable newRoutes = new Hashtable(retVal.Routes.Length);
            for ( i = 0; i < retVal.Routes.Length; i++ )
                newRoutes.Add( retVal.Routes[i], dataHolder.routes[retVal.Routes[i]] );
            dataHolder.routes = newRoutes;

            MideVio.Neo.ModelData.Workstation[] all = this.GetWorkstations();
            for ( i = 0; i < all.Length; i++ )
                if ( !all[i].IsIncludedInSchedule )
                    dataHolder.workstations.Remove( all[i].WorkstationId );
        }

        #region FindMethods

        /// <summary>
        /// Returns materials with at least one demand shipping at or after plan start, and up to
        /// plan start plus beforeTime when beforeTime is positive. Demands before plan start are
        /// removed as it goes and their quantity is subtracted from current stock: stock 100 with a
        /// past demand of 30 becomes 70. Null when no material qualifies.
        /// </summary>
        private MideVio.Neo.ModelData.Material[] FindEndProducts( int beforeTime )
        {
            ArrayList ret = new ArrayList();
            MideVio.Neo.ModelData.Material[] all = this.GetMaterials();
            if ( all == null ) return null;
            for ( int i = 0; i < all.Length; i++ )
            {
                if ( all[i].Demands != null && all[i].Demands.Count > 0 )
                {
                    for ( int j = 0; j < all[i].Demands.Count; j++ )
                        if ( all[i].Demands[j].ShipDate >= this.model.PlanStartDate )
                        {
                            // A demand beyond the horizon does not make the material an end
                            // product, but the scan continues so past demands later in the list
                            // are still removed.
                            if ( beforeTime == 0 || ( beforeTime > 0 && all[i].Demands[j].ShipDate <= this.model.PlanStartDate.AddSeconds( beforeTime ) ) )
                            {
                                ret.Add( all[i] );
                                // After the material qualifies, the rest of its list is cleared of
                                // past demands, then the scan stops.
                                for ( int k = j; k < all[i].Demands.Count; k++ )
                                    if ( all[i].Demands[k].ShipDate < this.model.PlanStartDate )
                                    {
                                        all[i].CurrentStockQty -= all[i].Demands[k].Quantity;
                                        all[i].Demands.RemoveAt( k );
                                        k--;
                                    }
                                break;
                            }
                        }
                        else
                        {
                            all[i].CurrentStockQty -= all[i].Demands[j].Quantity;
                            all[i].Demands.RemoveAt( j );
                            j--;
                        }
                }
            }
            if ( ret.Count == 0 ) return null;
            all = new MideVio.Neo.ModelData.Material[ret.Count];
            ret.CopyTo( all );
            return all;
        }

        /// <summary>
        /// Finds routes and standalone operations that can run on included workstations within the
        /// detailed schedule horizon. A route is taken when any of its operations has a version
        /// overlapping the range 0 to the horizon on an included workstation; all of its operations
        /// are then taken, and the excluded workstations they use are recorded. Operations not on
        /// any visited route are taken the same way. Recorded workstations are set to included
        /// before returning. Null when nothing is found.
        /// </summary>
        private RoutesAndOperations FindRoutesAndOperationsOnWorkstations( int beforeDuration )
        {
            Hashtable operationFound = new Hashtable();
            Hashtable operationChecked = new Hashtable();
            Hashtable physicalWbFound = new Hashtable();
            ArrayList routesFound = new ArrayList();
            RoutesAndOperations retVal = new RoutesAndOperations();

            MideVio.Neo.ModelData.Route[] all = this.GetRoutes();
            if ( all != null && all.Length > 0 )
                for ( int i = 0; i < all.Length; i++ )
                {
                    if ( all[i].RouteDetails == null || all[i].RouteDetails.Length == 0 ) continue;
                    // A positive beforeDuration skips routes that start at or after it; 0 disables
                    // that check.
                    if (beforeDuration > 0 && all[i].ValidityStartTime >= beforeDuration) continue;
                    bool routeReadyForFilter = false;
                    // The operation list of a route is every OperationIdBefore plus the last
                    // OperationIdAfter.
                    string[] ops = new string[all[i].RouteDetails.Length + 1];
                    for ( int j = 0; j < all[i].RouteDetails.Length; j++ )
                        ops[j] = all[i].RouteDetails[j].OperationIdBefore;
                    ops[ops.Length - 1] = all[i].RouteDetails[all[i].RouteDetails.Length - 1].OperationIdAfter;
                    for ( int j = 0; j < ops.Length; j++ )
                    {
                        MideVio.Neo.ModelData.Operation[] operationBrief = this.GetOperation( ops[j] );
                        if ( !operationChecked.ContainsKey( ops[j] ) )
                            operationChecked.Add( ops[j], null );
                        if ( operationBrief != null && operationBrief.Length > 0 )
                        {
                            for ( int k = 0; k < operationBrief.Length; k++ )
                            {
                                if ( ( new Period(0, this.model.DetailedScheduleDuration) ).Intersection( new Period( operationBrief[k].ValidityStartTime, operationBrief[k].ValidityEndTime ) ) == null ) continue;
                                MideVio.Neo.ModelData.Workstation wbTemp = this.GetWorkstation( operationBrief[k].WorkstationId );
                                if ( wbTemp != null && wbTemp.IsIncludedInSchedule )
                                {
                                    routesFound.Add(all[i].RouteId);
                                    for ( int k1 = 0; k1 < ops.Length; k1++ )
                                        if ( !operationFound.ContainsKey( ops[k1] ) )
                                        {
                                            operationFound.Add( ops[k1], null );
                                            operationBrief = this.GetOperation( ops[k1] );
                                            if ( operationBrief == null || operationBrief.Length == 0 )
                                                continue;
                                            for ( int l = 0; l < operationBrief.Length; l++ )
                                            {
                                                MideVio.Neo.ModelData.Workstation nonFiltered = this.GetWorkstation( operationBrief[l].WorkstationId );
                                                if ( nonFiltered != null && !nonFiltered.IsIncludedInSchedule )
                                                    if ( !physicalWbFound.ContainsKey( nonFiltered.WorkstationId ) )
                                                        physicalWbFound.Add( nonFiltered.WorkstationId, nonFiltered );
                                            }
                                        }
                                    routeReadyForFilter = true;
                                    break;
                                }
                            }
                        }
                        if ( routeReadyForFilter ) break;
                    }
                }
            MideVio.Neo.ModelData.Operation[] allOfOperations = this.GetOperations();
            for ( int i = 0; i < allOfOperations.Length; i++ )
            {
                if ( operationChecked.ContainsKey( allOfOperations[i].OperationId ) ||
                    operationFound.ContainsKey( allOfOperations[i].OperationId ) )
                    continue;
                MideVio.Neo.ModelData.Operation[] opSet = this.GetOperation( allOfOperations[i].OperationId );
                for ( int j = 0; j < opSet.Length;j++ )
                {
                    MideVio.Neo.ModelData.Workstation workstation = this.GetWorkstation( opSet[j].WorkstationId );
                    if ( workstation != null && workstation.IsIncludedInSchedule && 
                        ( new Period( 0, this.model.DetailedScheduleDuration )).Intersection( new Period( opSet[j].ValidityStartTime, opSet[j].ValidityEndTime ) ) != null )
                    {
                        operationFound.Add( allOfOperations[i].OperationId, null );
                        // Reuses j to scan every version of this operation for excluded
                        // workstations, then leaves the version loop.
                        j = 0;
                        for ( ; j < opSet.Length; j++ )
                        {
                            workstation = this.GetWorkstation( opSet[j].WorkstationId );
                            if ( workstation != null && !workstation.IsIncludedInSchedule &&
                                !physicalWbFound.ContainsKey( workstation.WorkstationId ) )
                                physicalWbFound.Add( workstation.WorkstationId, workstation );
                        }
                        break;
                    }
                }
            }

            // Null only when neither a route nor an operation was found.
            if ( ( routesFound == null || routesFound.Count == 0 ) )
                if ( ( operationFound == null || operationFound.Count == 0 ) )
			    return null;
            IDictionaryEnumerator ide = physicalWbFound.GetEnumerator();
            ide.Reset();
            // Switching these workstations to included keeps all operations of a taken route
            // schedulable.
            while ( ide.MoveNext() )
                ( (MideVio.Neo.ModelData.Workstation)ide.Value ).IsIncludedInSchedule = true;
            string[] finalRoutes = new string[routesFound.Count];
            routesFound.CopyTo( finalRoutes );
            routesFound = null;
            retVal.Routes = finalRoutes;
            string[] finalOperations = new string[operationFound.Count];
            operationFound.Keys.CopyTo(finalOperations, 0);
            retVal.Operations = finalOperations;
            return retVal;
        }

        /// <summary>
        /// Finds routes and operations that make any material in m. A route is taken when its first
        /// operation with versions before the horizon has a first version producing one of those
        /// materials; all of the route's operations are then taken. Operations listed by
        /// GetOperations whose product is in m are added as well. Routes are null when no routes
        /// table exists, and the result is null when nothing is found.
        /// </summary>
        private RoutesAndOperations FindRoutesAndOperations( string[] m, int beforeDuration )
		{
            Hashtable found = new Hashtable();
            ArrayList routesFound = new ArrayList();
            RoutesAndOperations retVal = new RoutesAndOperations();
			
			MideVio.Neo.ModelData.Route[] all = this.GetRoutes();
			if ( all != null && all.Length > 0 )
			{
				for ( int i = 0; i < all.Length; i++ )
				{
					if ( all[i].RouteDetails == null || all[i].RouteDetails.Length == 0 ) continue;
                    if ( beforeDuration > 0 && all[i].ValidityStartTime >= beforeDuration ) continue;
					for ( int j = 0; j < all[i].RouteDetails.Length; j++ )
					{
						MideVio.Neo.ModelData.Operation[] operationBrief = this.GetOperation( all[i].RouteDetails[j].OperationIdBefore );
						if ( operationBrief == null || operationBrief.Length == 0 ) continue;
						else
						{
							for ( int k = 0; k < m.Length; k++ )
								if ( m[k].Equals( operationBrief[0].ProductId ) )
								{
									routesFound.Add(all[i].RouteId);
									for ( int l = 0; l < all[i].RouteDetails.Length; l++ )
									{
										if ( !found.ContainsKey( all[i].RouteDetails[l].OperationIdBefore ) )
											found.Add( all[i].RouteDetails[l].OperationIdBefore, null );
										if ( !found.ContainsKey( all[i].RouteDetails[l].OperationIdAfter ) )
											found.Add( all[i].RouteDetails[l].OperationIdAfter, null );
									}
								}
							// Only the first resolvable operation of a route decides whether the
							// route is taken.
							break;
						}
					}
				}
                string[] finalRoutes = new string[routesFound.Count];
                routesFound.CopyTo( finalRoutes );
                routesFound = null;
                retVal.Routes = finalRoutes;
			}
			MideVio.Neo.ModelData.Operation[] allOfOperations = this.GetOperations();
			for ( int i = 0; i < allOfOperations.Length; i++ )
				for ( int j = 0; j < m.Length; j++ )
				{
					if ( !allOfOperations[i].ProductId.Equals( m[j] ) )
						continue;
					if ( found.ContainsKey( allOfOperations[i].OperationId ) )
						continue;
					found.Add( allOfOperations[i].OperationId, null );
				}
			if ( ( routesFound == null || routesFound.Count == 0 ) )
				if ( ( found == null || found.Count == 0 ) )
					return null;
			string[] finalOperations = new string[found.Count];
			found.Keys.CopyTo( finalOperations, 0 );
			retVal.Operations = finalOperations;
			return retVal;
		}
		/// <summary>
		/// Distinct workstations used by the given operations' versions before time, with 0 meaning
		/// all versions. Unknown workstation ids are skipped; null when none is found.
		/// </summary>
		private MideVio.Neo.ModelData.Workstation[] FindWorkstations( string[] oprs, int time )
		{
			if ( oprs == null || oprs.Length == 0 ) return null;
			Hashtable ws = new Hashtable();
			for ( int i = 0; i < oprs.Length; i++ )
			{
				MideVio.Neo.ModelData.Operation[] o = this.GetOperationBeforeTime( oprs[i], time );
				if ( o == null )
					continue;
				for ( int j = 0; j < o.Length; j++ )
					if ( !ws.ContainsKey( o[j].WorkstationId ) )
					{
						MideVio.Neo.ModelData.Workstation wbTemp = this.GetWorkstation( o[j].WorkstationId );
						if ( wbTemp != null )
							ws.Add( o[j].WorkstationId, wbTemp );
					}
			}
			if ( ws.Count == 0 ) return null;
			MideVio.Neo.ModelData.Workstation[] retVal = new MideVio.Neo.ModelData.Workstation[ws.Count];
			ws.Values.CopyTo( retVal, 0 );
			return retVal;
		}
		/// <summary>
		/// Distinct resource ids used by versions before the horizon; null when none.
		/// </summary>
		private string[] FindResources( string[] oprs )
		{
			if ( oprs == null || oprs.Length == 0 ) return null;
			Hashtable retVal = new Hashtable();
			for ( int i = 0; i < oprs.Length; i++ )
			{
				MideVio.Neo.ModelData.Operation[] o = this.GetOperation( oprs[i] );
				if ( o == null )
					continue;
				for ( int j = 0; j < o.Length; j++ )
				{
					if ( o[j].ResourceIds == null )
						continue;
					for ( int k = 0; k < o[j].ResourceIds.Length; k++ )
						if ( !retVal.ContainsKey( o[j].ResourceIds[k] ) )
							retVal.Add( o[j].ResourceIds[k], null );
				}
			}
			if ( retVal.Count == 0 ) return null;
			string[] result = new string[retVal.Count];
			retVal.Keys.CopyTo( result, 0 );
			return result;
		}

		/// <summary>
		/// Collects distinct input material ids of versions before time. Each version's input list
		/// is overwritten with only the inputs whose validity overlaps the version's own validity,
		/// so every later reader sees the trimmed list. Null for an empty operation list; an empty
		/// array when no input qualifies.
		/// </summary>
		private string[] FindInputMaterials( string[] op, int time )
		{
			if ( op == null || op.Length == 0 ) return null;
			Hashtable retVal = new Hashtable();
			for ( int i = 0; i < op.Length; i++ )
			{
				MideVio.Neo.ModelData.Operation[] ops = this.GetOperationBeforeTime( op[i], time );
				if ( ops == null || ops.Length == 0 ) continue;

				for ( int j = 0; j < ops.Length; j++ )
				{
					if ( ops[j].OperationInputMaterials == null || ops[j].OperationInputMaterials.Length == 0 ) continue;
                    ArrayList ar = new ArrayList(ops[j].OperationInputMaterials.Length);
					for ( int k = 0; k < ops[j].OperationInputMaterials.Length; k++ )
					{
						Period p1 = new Period( ops[j].OperationInputMaterials[k].ValidityStartTime, ops[j].OperationInputMaterials[k].ValidityEndTime );
						Period p2 = new Period( ops[j].ValidityStartTime, ops[j].ValidityEndTime );
						if ( p1.Intersection( p2 ) != null )
						{
                            ar.Add( ops[j].OperationInputMaterials[k] );
							if ( !retVal.ContainsKey( ops[j].OperationInputMaterials[k].MaterialId ) )
								retVal.Add( ops[j].OperationInputMaterials[k].MaterialId, null );
						}
					}
                    ops[j].OperationInputMaterials = new OperationInputMaterial[ar.Count];
                    ar.CopyTo( ops[j].OperationInputMaterials );
				}
			}
			string[] result = new string[retVal.Count];
			retVal.Keys.CopyTo( result, 0 );
			return result;
		}
        /// <summary>
        /// Collects distinct shift ids from each workstation's shift calendar, whose values are
        /// arrays of WorkstationShift; days without shifts are skipped.
        /// </summary>
        private string[] FindShifts( MideVio.Neo.ModelData.Workstation[] w )
        {
            if ( w == null || w.Length == 0 ) return null;
            Hashtable shiftIds = new Hashtable();
            for ( int i = 0; i < w.Length; i++ )
            {
                IDictionaryEnumerator ide = w[i].ShiftCalendar.GetEnumerator();
                ide.Reset();
                while ( ide.MoveNext() )
                {
                    WorkstationShift[] dayShifts = (WorkstationShift[])ide.Value;
                    if ( dayShifts == null || dayShifts.Length == 0 ) continue;
                    for ( int j = 0; j < dayShifts.Length; j++ )
                    {
                        if ( !shiftIds.ContainsKey( dayShifts[j].ShiftId ) )
                            shiftIds.Add( dayShifts[j].ShiftId, null );
                    }
                }
            }
            string[] ret = new string[shiftIds.Count];
            shiftIds.Keys.CopyTo( ret, 0 );
            return ret;
        }
        /// <summary>
        /// Distinct customer ids taken from the demands of the given materials.
        /// </summary>
        private string[] FindCustomers( MideVio.Neo.ModelData.Material[] m )
		{
			if ( m == null || m.Length == 0 ) return null;
			Hashtable found = new Hashtable();
			for ( int i = 0; i < m.Length; i++ )
			{
				if ( m[i].Demands == null || m[i].Demands.Count == 0 ) continue;
				for ( int j = 0; j < m[i].Demands.Count; j++ )
					if ( !found.ContainsKey( m[i].Demands[j].CustomerId ) )
						found.Add( m[i].Demands[j].CustomerId, null );
			}
			string[] retVal = new string[found.Count];
			found.Keys.CopyTo( retVal, 0 );
			return retVal;
		}
		/// <summary>
		/// Distinct suppliers named in the materials' supply details, resolved against the current
		/// suppliers table; ids not found there are skipped.
		/// </summary>
		private MideVio.Neo.ModelData.Supplier[] FindSuppliers( MideVio.Neo.ModelData.Material[] m )
		{
			if ( m == null || m.Length == 0 ) return null;
			Hashtable found = new Hashtable();
			for ( int i = 0; i < m.Length; i++ )
			{
				if ( m[i].SupplyDetails == null || m[i].SupplyDetails.Length == 0 ) continue;
				for ( int j = 0; j < m[i].SupplyDetails.Length; j++ )
				{
					MideVio.Neo.ModelData.Supplier s = this.GetSupplier( m[i].SupplyDetails[j].SupplierId );
					if ( s != null && !found.ContainsKey( m[i].SupplyDetails[j].SupplierId ) )
						found.Add( m[i].SupplyDetails[j].SupplierId, s );
				}
			}
			MideVio.Neo.ModelData.Supplier[] retVal = new MideVio.Neo.ModelData.Supplier[found.Count];
			found.Values.CopyTo( retVal, 0 );
			return retVal;
		}
        /// <summary>
        /// Distinct calendar ids of the given suppliers; null and empty ids are skipped.
        /// </summary>
        private string[] FindCalendars( MideVio.Neo.ModelData.Supplier[] s )
        {
            if ( s == null || s.Length == 0 ) return null;
            Hashtable found = new Hashtable();
            for ( int i = 0; i < s.Length; i++ )
            {
                if ( s[i].CalendarId == null || s[i].CalendarId.Equals( "" ) ) continue;
                if (!found.ContainsKey(s[i].CalendarId))
                    found.Add( s[i].CalendarId, null );
            }
            string[] retVal = new string[found.Count];
            found.Keys.CopyTo( retVal, 0 );
            return retVal;
        }
		/// <summary>
		/// Negative current stock is treated as 0 when compared, so stock -5 with safety 10
		/// qualifies, while stock 10 with safety 10 does not. Null when no material qualifies.
		/// </summary>
		private MideVio.Neo.ModelData.Material[] FindSafetyStockMaterials()
		{
			MideVio.Neo.ModelData.Material[] m = GetMaterials();
			ArrayList al = new ArrayList();
			if ( m == null ) return null;
			for ( int i = 0; i < m.Length; i++ )
				if ( (( m[i].CurrentStockQty < 0 ) ? 0 : m[i].CurrentStockQty ) < m[i].SafetyStockQty )
					al.Add( m[i] );
			if ( al.Count == 0 ) return null;
			m = new MideVio.Neo.ModelData.Material[al.Count];
			al.CopyTo( m );
			return m;
		}
        /// <summary>
        /// Products made by planned orders that end after time 0, read from each order's first
        /// operation version. Null when there are no planned orders; an empty array when none
        /// qualify.
        /// </summary>
        private string[] FindMaterialsForFixedOrders()
        {
            MideVio.Neo.ModelData.PlannedProductionOrder[] plannedOrders = GetPlannedOrders();
            if ( plannedOrders == null || plannedOrders.Length == 0 ) return null;
            Hashtable products = new Hashtable();
            for ( int i = 0; i < plannedOrders.Length; i++ )
                if ( plannedOrders[i].OperationEndTime > 0 )
                {
                    MideVio.Neo.ModelData.Operation[] versions = this.GetOperation( plannedOrders[i].OperationId );
                    if ( versions != null && !products.ContainsKey( versions[0].ProductId ) )
                        products.Add( versions[0].ProductId, null );
                }
            string[] ret = new string[products.Count];
            products.Keys.CopyTo( ret, 0 );
            return ret;
        }

        /// <summary>
        /// Adds the given materials, then the routes and operations that make them, their
        /// resources, and recurses on their input materials level by level. Recursion stops only
        /// when a level has no input materials, and materials already traced are traced again, so
        /// the material structure must contain no cycles.
        /// </summary>
        private void TraceMaterials( string[] m, Hashtable routes, Hashtable oprs, Hashtable materials,
									Hashtable resources, int time )
		{
			if ( m == null || m.Length == 0 ) return;
			for ( int i = 0; i < m.Length; i++ )
			{
				MideVio.Neo.ModelData.Material mt = this.GetMaterial( m[i] );
				if ( !materials.ContainsKey( m[i] ) && mt != null )
					materials.Add( m[i], mt );
			}
			RoutesAndOperations routesAndOperations = this.FindRoutesAndOperations( m, time );
			// Stops when no route or operation makes any of these materials.
			if ( routesAndOperations == null || ( routesAndOperations.Routes == null && routesAndOperations.Operations == null ) ) return;
			if ( routesAndOperations.Routes != null && routesAndOperations.Routes.Length > 0 )
				for ( int i = 0; i < routesAndOperations.Routes.Length; i++ )
					if ( !routes.ContainsKey( routesAndOperations.Routes[i] ) )
						routes.Add( routesAndOperations.Routes[i], dataHolder.routes[routesAndOperations.Routes[i]] );
			for ( int i = 0; i < routesAndOperations.Operations.Length; i++ )
				if ( !oprs.ContainsKey( routesAndOperations.Operations[i] ) )
					oprs.Add( routesAndOperations.Operations[i], dataHolder.operations[routesAndOperations.Operations[i]] );
			string[] res = this.FindResources( routesAndOperations.Operations );
			if ( res != null && res.Length > 0 )
				for ( int j = 0; j < res.Length; j++ )
					if ( !resources.ContainsKey( res[j] ) )
						resources.Add( res[j], dataHolder.resources[res[j]] );
            string[] inner = this.FindInputMaterials(routesAndOperations.Operations, time);
            if ( inner == null || inner.Length == 0 ) return;
			this.TraceMaterials( inner, routes, oprs, materials,
					resources, time );
		}
		/// <summary>
		/// Fills node n for material m with its routes and operations, links route graph nodes for
		/// operations whose first version has an InProcessProduct, and adds one sub node per input
		/// material, recursing with the same time. The same no-cycle requirement as TraceMaterials
		/// applies.
		/// </summary>
		private void PrepareGraphForMaterial( IProductionNode n, MideVio.Neo.ModelData.Material m, int time )
		{
			n.ProductId = m.MaterialId;

			RoutesAndOperations retVal = this.FindRoutesAndOperations( new string[] { m.MaterialId }, time );
			// Materials with no producing operation stay leaf nodes.
			if ( retVal == null || retVal.Operations == null ) return;
			n.RouteIds = retVal.Routes;
			n.OperationIds = retVal.Operations;
			for ( int i = 0; i < retVal.Operations.Length; i++ )
				if ( this.GetOperation( retVal.Operations[i] )[0].InProcessProduct != null )
					n.AddRouteInformation( this.routeGraph.GetNode( retVal.Operations[i] ) );

			string[] inputs = FindInputMaterials( retVal.Operations, time );
            if ( inputs == null || inputs.Length == 0 ) return;
            for ( int i = 0; i < inputs.Length; i++ )
            {
                MideVio.Neo.ModelData.Material a = this.GetMaterial( inputs[i] );
                PrepareGraphForMaterial( n.AddSubNode(), a, time );
            }
		}
        #endregion
        #endregion

        #region Member Fields
        /// <summary>
        /// Static: set by Solve and shared by every Optimizer in the process; -1 until the first
        /// Solve.
        /// </summary>
        private static int lastPoint = -1;
        /// <summary>
        /// Static slot for the objective being built; Solve sets it before construction and for
        /// pegging.
        /// </summary>
        private static Objective obj = null;
        internal static Objective ObjectiveFunction
        {
	        get
	        {
                return Optimizer.obj;
	        }
	        set
	        {
                Optimizer.obj = value;
	        }
        }
        /// <summary>
        /// Detailed schedule duration from the last Solve; reading it before any Solve throws
        /// InvalidOperationException.
        /// </summary>
        internal static int PlanEndPoint
        {
			get
			{
				if ( lastPoint < 0 ) throw new InvalidOperationException( "Model parameter has not been set" );
				return lastPoint;
			}
        }
        #endregion
    }
}
