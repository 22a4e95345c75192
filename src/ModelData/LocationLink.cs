/*
 * Holds a link kind, a source location id and an integer transportation time.
 */
namespace MideVio.Neo.ModelData
{
	public class LocationLink
	{
		public LocationLinkType LinkType { get; set; }
		public string SourceLocationId { get; set; }
		public int TransportationTime { get; set; }
	}
}
