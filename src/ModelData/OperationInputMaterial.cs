/*
 * Names one input material and its quantity with an integer validity window of its own.
 */
namespace MideVio.Neo.ModelData
{
	public class OperationInputMaterial
	{
		public string MaterialId { get; set; }
		public double Quantity { get; set; }
		public int ValidityStartTime { get; set; }
		public int ValidityEndTime { get; set; }
	}
}
