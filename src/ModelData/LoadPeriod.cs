/*
 * Wraps a single PeriodType, which reads Daily when unset.
 */
namespace MideVio.Neo.ModelData
{
	public class LoadPeriod
	{
		public PeriodType Type { get; set; }
	}
}
