using System;

namespace MideVio.Neo.Optimization.Exceptions
{
	/// <summary>
	/// This exception is thrown when two or more time intervals overlap each other.
	/// </summary>
	public class TimeOverlapException : ArgumentException
	{
		/// <summary>
		/// This method takes a <see cref="String"/> argument containing an information that explains
		/// the thrown exception. The message will be most probably about one of the time intervals' 
		/// overlapping with another.
		/// </summary>
		/// <param name="message">This parameter is a string with which to associate the thrown exception.</param>
		public TimeOverlapException(String message)
			: base(message) { }
	}
}
