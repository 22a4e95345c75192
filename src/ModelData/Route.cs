/*
 * Holds a route id, its before/after operation pairs and an integer validity window.
 */
namespace MideVio.Neo.ModelData
{
	public class Route
	{
		public string RouteId { get; set; }
		public RouteDetail[] RouteDetails { get; set; }
		public int ValidityStartTime { get; set; }
		public int ValidityEndTime { get; set; }
	}
}
