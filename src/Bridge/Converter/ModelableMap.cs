/*
 * Links a string ID to an array of IModelable items; both are set once in the constructor and read
 * back through getters.
 */
namespace MideVio.Neo.Optimization.Bridge.Converter
{
    class ModelableMap
    {
        private string id;
        private MideVio.Neo.Optimization.ModelComponents.IModelable[] modelable;
        public string ID
        {
            get
            {
                return id;
            }
        }
        public MideVio.Neo.Optimization.ModelComponents.IModelable[] ModelableList
        {
            get
            {
                return modelable;
            }
        }
        /// <summary>
        /// The array reference is kept as passed, so any element changes made through it also
        /// appear in ModelableList.
        /// </summary>
        public ModelableMap(string id, MideVio.Neo.Optimization.ModelComponents.IModelable[] list)
        {
            this.id = id;
            this.modelable = list;
        }
    }
}
