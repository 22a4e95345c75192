/*
 * Contract for model parts built by Construct that copy assigned values into their variables.
 */
using MideVio.Neo.ModelData;
namespace MideVio.Neo.Optimization.ModelComponents
{
	public interface IModelable
	{
		void Construct();
		string ID{get;}
		void CopyAssignedValuesToVariables();
	}
}
