/*
 * Pairs a supplier id with the id of an off-time calendar.
 */
namespace MideVio.Neo.ModelData
{
	public class Supplier
	{
		public string SupplierId { get; set; }
		public string CalendarId { get; set; }
	}
}
