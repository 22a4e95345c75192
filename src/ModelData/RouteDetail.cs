/*
 * Holds one ordered pair of operation ids, the one before and the one after.
 */
namespace MideVio.Neo.ModelData
{
	public class RouteDetail
	{
		public string OperationIdBefore { get; set; }
		public string OperationIdAfter { get; set; }
	}
}
