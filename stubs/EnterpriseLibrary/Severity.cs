// Stand-in for the Severity enum of Microsoft Enterprise Library's logging block, which is not
// served by any package registry. Only the members the optimizer passes to WriteLog.
namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
	public enum Severity
	{
		Information,
		Warning,
		Error
	}
}
