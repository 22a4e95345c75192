/*
 * Exception tagged with an OptimizationErrorType; the constructor is private, so instances come
 * only from Throw, which sets the type and always throws.
 */
using System;
using MideVio.Neo.Optimization.Common;

namespace MideVio.Neo.Optimization.Exceptions
{
	/// <summary>
	/// Summary description for OptimizationException.
	/// </summary>
	public class OptimizationException:Exception
	{
		OptimizationErrorType type;

		private OptimizationException(string message) : base(message)
		{}

		public OptimizationErrorType Type
		{
			get{return type;}
		}

		public static void Throw(OptimizationErrorType type,string description)
		{
			OptimizationException ex=new OptimizationException(description);
			ex.type=type;

			throw ex;
		}

	}
}
