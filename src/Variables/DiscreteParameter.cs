/*
 * A time-based parameter of point values that can sum them over an inclusive time range.
 */
namespace MideVio.Neo.Optimization.Variables
{
	/// <summary>
	/// Summary description for DiscreteParameter.
	/// </summary>
	public class DiscreteParameter: TimeBasedParameter
	{
		public DiscreteParameter():base(){}
		public DiscreteParameter(int time,double val):base(time,val){}

		public double GetSumValueBetween(int startTime,int endTime)
		{
			// Reset moves the shared cursor, and the loop stops at the first entry past endTime,
			// so any later entries are skipped. Entries at 0, 5 and 12 summed over 0..9 give the
			// first two.
			Reset();
			double sum=0;

			while(HasMoreElements)
			{
				Next();
				if(CurrentTime>endTime)
					return sum;
				if(CurrentTime>=startTime && CurrentTime<=endTime)
					sum+=CurrentValue;
			}

			return sum;
		}
		public new bool ModifyValueAtTime(int time,double valueAtTime)
		{
			return base.ModifyValueAtTime (time, valueAtTime);
		}
	}
}
