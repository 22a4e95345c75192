/*
 * Immutable pairing of a mode with an integer time, set only by the constructor.
 */
namespace MideVio.Neo.Optimization.ModelComponents
{
	internal class ModeAtTime
	{
		private IMode mode;
		private int time;

		public IMode Mode
		{
			get{return mode;}
		}
		public int Time
		{
			get{return time;}
		}
		public ModeAtTime(IMode mode, int time)
		{
			this.mode = mode;
			this.time = time;
		}
	}
}
