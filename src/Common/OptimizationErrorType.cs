namespace MideVio.Neo.Optimization.Common
{
	/// <summary>
	/// The last member covers a corrupt solver as well as licence problems.
	/// </summary>
	public enum OptimizationErrorType
	{
		// Datagroup is missing. A Template must be provided.
		MissingDataGroup,

		// General purpose data integrity problem.
		DataIntegrity,

		// Data need something that optimization cannot provide.
		NotSupported,

		// Unlogical or incompatible input
		InvalidData,

		// License is expired.
		InvalidLicenseOrCorruptSolver,

		// A setup transition is given twice with different times.
		TransitionTimeError
	}
}
