/*
 * Lists four solver emphasis settings numbered 0 to 3; an unset CplexParameters.MipEmphasis reads
 * Optimality.
 */
namespace MideVio.Neo.SharedLibrary.Configuration
{
	public enum SolverEmphasis
	{
		Optimality,
		Feasibility,
		Balanced,
		MaximumOptimality
	}
}
