/*
 * Holds a forecasted quantity of a material on a given date.
 */
using System;

namespace MideVio.Neo.ModelData
{
	public class StockForecast
	{
		public string MaterialId { get; set; }
		public DateTime ForecastedDate { get; set; }
		public double ForecastedQuantity { get; set; }
	}
}
