/*
 * Carries a pair of string arrays, one for routes and one for operations, through plain get/set
 * properties. Both stay null until a caller assigns them.
 */
using System;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
    class RoutesAndOperations
    {
        private string[] routes;
        private string[] op;
        public string[] Routes
        {
            get { return routes; }
            set { routes = value; }
        }

        public string[] Operations
        {
            get { return op; }
            set { op = value; }
        }

        public RoutesAndOperations()
        {
            routes = null;
            op = null;
        }
    }
}
