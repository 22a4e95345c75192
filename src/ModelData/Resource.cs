/*
 * Declares an empty class that holds no data of its own.
 */
namespace MideVio.Neo.ModelData
{
	public class Resource
	{
	}
}
