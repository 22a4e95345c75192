/*
 * Pairs a material id with a quantity; it is the element type of Schedule.InputMaterials.
 */
namespace MideVio.Neo.ModelData
{
	public class ScheduleInputMaterial
	{
		public string MaterialId { get; set; }
		public double Quantity { get; set; }
	}
}
