/*
 * Reports one plan violation: source kind and id, material, quantity, time and the kind of
 * constraint broken.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class PlanAlert
	{
		public AlertSourceType AlertSource { get; set; }
		public string Description { get; set; }
		public string MaterialId { get; set; }
		public string SourceId { get; set; }
		public double Quantity { get; set; }
		public ViolatedConstraintType ViolatedConstraint { get; set; }
		public DateTime ViolationTime { get; set; }
	}
}
