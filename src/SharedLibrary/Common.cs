/*
 * Writes each log entry as one formatted line to System.Diagnostics.Trace, both overloads ending
 * in the same format.
 */
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace MideVio.Neo.SharedLibrary
{
	public class Common
	{
		/// <summary>
		/// Example: Warning, 1009, "Validation", "Check", "Done" writes "Warning 1009 [Validation]
		/// Check: Done", the severity printed by member name.
		/// </summary>
		public static void WriteLog(object contextInfo, string message, string category, int priority, int eventId, Severity severity, string title)
		{
			Trace.WriteLine(string.Format("{0} {1} [{2}] {3}: {4}", severity, eventId, category, title, message));
		}

		public static void WriteLog(object contextInfo, string message, string category, int priority, int eventId, Severity severity, string title, object extendedProperties)
		{
			WriteLog(contextInfo, message, category, priority, eventId, severity, title);
		}
	}
}
