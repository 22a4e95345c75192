/*
 * Carries one alert: source kind and id, a numeric code with its text, and a severity.
 */
namespace MideVio.Neo.ModelData
{
	public class DataIntegrityAlert
	{
		public DataIntegrityAlertSourceType SourceType { get; set; }
		public string SourceId { get; set; }
		public int MessageCode { get; set; }
		public string Message { get; set; }
		public AlertSeverityType Severity { get; set; }
	}
}
