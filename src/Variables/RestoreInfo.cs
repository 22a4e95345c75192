/*
 * Stores two saved cursor positions, one in a time pattern and one in time periods. -1 means not
 * set, and Reset returns both to -1.
 */
namespace MideVio.Neo.Optimization.Variables
{
	public class RestoreInfo
	{
		private int timePatternPosition			=-1;
		private int timePeriodsPosition=-1;

		public RestoreInfo()
		{
			Reset();
		}

		public RestoreInfo(int timePatternPosition, int timePeriodsPosition)
		{
			this.timePatternPosition=timePatternPosition;
			this.timePeriodsPosition=timePeriodsPosition;
		}

		public void Reset()
		{
			timePatternPosition=-1;
			timePeriodsPosition=-1;
		}

		public int TimePatternPosition
		{
			get {return timePatternPosition;}
			set {timePatternPosition=value;}
		}

		public int TimePeriodsPosition
		{
			get {return timePeriodsPosition;}
			set {timePeriodsPosition=value;}
		}
	}
}
