/*
 * Holds an array of dates; nothing here sorts or deduplicates them.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class OffTimeCalendar
	{
		public DateTime[] Dates { get; set; }
	}
}
