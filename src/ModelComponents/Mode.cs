/*
 * Mode is an IdleMode bound to a SetupGroup, which supplies its transition time to other modes.
 */
namespace MideVio.Neo.Optimization.ModelComponents
{
	internal class Mode : IdleMode, IMode
	{
		private SetupGroup sg;

		public override SetupGroup SetupGroup
		{
			get{return sg;}
		}

		public Mode(SetupGroup sg)
		{
			this.sg = sg;
		}
		public override double GetTransitionTime(IMode m)
		{
			if(Equals(m)) return 0;
			return sg.GetTransitionTime(m.SetupGroup);
		}
	}
}
