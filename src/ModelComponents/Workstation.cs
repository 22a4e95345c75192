/*
 * Workstation keeps an id, a limited-capacity flag and a time scale fixed at construction, plus an
 * efficiency parameter set later, and creates Workbench objects linked back to itself.
 */
using MideVio.Neo.Optimization.Variables;

namespace MideVio.Neo.Optimization.ModelComponents
{
	public class Workstation
	{
		private string id;
		private ContinuousParameter shiftEfficiency;
		private bool isLimitedCapacity;
		private int timeScale;
		public string ID{
			get{return id;}
		}
		public bool IsLimited
		{
			get{return isLimitedCapacity;}
		}
		public int TimeScale
		{
			get{return timeScale;}
		}

		public Workstation(string wid, bool isLimited, int timeScale)
		{
			id = wid;
			isLimitedCapacity = isLimited;
			this.timeScale = timeScale;
		}

		public void SetEfficiency(ContinuousParameter eff)
		{
			shiftEfficiency = eff;
		}
		
		/// <summary>
		/// SetEfficiency must run first, since the efficiency field starts out null.
		/// </summary>
		public double GetEfficiency(int time)
		{
			return shiftEfficiency.GetValueForTime(time);
		}

		public Workbench CreateWorkbench(string id, TimePeriods[] periods, ContinuousParameter capacity)
		{
			Workbench wb = new Workbench(id, periods, capacity, this);
			return wb;
		}
	}
}
