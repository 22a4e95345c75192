/*
 * Carries the run-wide settings handed to Solve: plan start, schedule length, run-time limit,
 * solver parameters and flags. CompletionType reads ConvergentSolutionOnly, its only named member,
 * unless set otherwise.
 */
using System;
using MideVio.Neo.SharedLibrary.Configuration;

namespace MideVio.Neo.ModelData
{
	public class Model
	{
		public DateTime PlanStartDate { get; set; }
		public int DetailedScheduleDuration { get; set; }
		public double MaxRunTime { get; set; }
		public CplexParameters CplexParameters { get; set; }
		public object ContextInfo { get; set; }
		public OptimizationCompletionType CompletionType { get; set; }
		public bool IsCustomerBasedSchedule { get; set; }
		public string IdleSetupGroupId { get; set; }
		public bool UseCurrentState { get; set; }
		public bool FixProductionOrder { get; set; }
		public string CompanyCode { get; set; }
		public string OrderIdForMakeToStock { get; set; }
	}
}
