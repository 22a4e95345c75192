/*
 * Immutable pairing of an input material with its quantity, as stored by
 * Operation.AddInputMaterial.
 */
namespace MideVio.Neo.Optimization.ModelComponents
{
	/// <summary>
	/// Summary description for MaterialInput.
	/// </summary>
	public class MaterialInput
	{
		private Material material;
		private double qty;

		public Material Material
		{
			get{return material;}
		}

		public double Quantity
		{
			get{return qty;}
		}

		public MaterialInput(Material material,double qty)
		{
			this.material=material;
			this.qty=qty;
		}
	}
}
