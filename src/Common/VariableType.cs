/*
 * Kinds of decision variable: continuous, binary, integer or semi-continuous.
 */
namespace MideVio.Neo.Optimization.Common
{
	public enum VariableType
	{
		Continuous,
		Binary,
		Integer,
		SemiContinuous
	}
}
