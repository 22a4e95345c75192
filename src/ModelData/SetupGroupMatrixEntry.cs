/*
 * Gives the integer transition duration from one setup group to another; the example leaves it 0.
 */
namespace MideVio.Neo.ModelData
{
	public class SetupGroupMatrixEntry
	{
		public string SetupGroupIdBefore { get; set; }
		public string SetupGroupIdAfter { get; set; }
		public int TransitionDuration { get; set; }
	}
}
