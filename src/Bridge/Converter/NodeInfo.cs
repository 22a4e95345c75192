/*
 * Wraps a Node together with a TracedDown flag, which is the only state that can change after
 * construction.
 */
using MideVio.Neo.Optimization.Bridge.Converter.GraphComponents;
using MideVio.Neo.Optimization.ModelComponents;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
    class NodeInfo
    {
        private Node node;
        bool tracedDown = false;
        public NodeInfo(Node n)
        {
            node = n;
            // Repeats the field initializer, so each new instance starts untraced.
            tracedDown = false;
        }
        /// <summary>
        /// Only callers change the flag; this class never resets it.
        /// </summary>
        public bool TracedDown
        {
            set
            {
                tracedDown = value;
            }
            get
            {
                return tracedDown;
            }
        }
        public Node MaterialNode
        {
            get
            {
                return node;
            }
        }
    }
}
