/*
 * Describes one version of an operation: product, workstation, setup group, an integer validity
 * window, duration, base quantity, staff count, resources and input materials.
 */
namespace MideVio.Neo.ModelData
{
	public class Operation
	{
		public string OperationId { get; set; }
		public string ProductId { get; set; }
		public string InProcessProduct { get; set; }
		public string WorkstationId { get; set; }
		public string SetupGroupId { get; set; }
		public int ValidityStartTime { get; set; }
		public int ValidityEndTime { get; set; }
		public double Duration { get; set; }
		public double BaseQty { get; set; }
		public int HRCount { get; set; }
		public string[] ResourceIds { get; set; }
		public OperationInputMaterial[] OperationInputMaterials { get; set; }
	}
}
