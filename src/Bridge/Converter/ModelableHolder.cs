/*
 * Groups three Hashtables for workbench, material and resource entries, each created empty in the
 * constructor so callers can add to them at once.
 */
using System;
using System.Collections;
using MideVio.Neo.Optimization.ModelComponents;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
    class ModelableHolder
    {
        public Hashtable workbench;
        public Hashtable material;
        public Hashtable resource;

        public ModelableHolder()
        {
            workbench = new Hashtable();
            material = new Hashtable();
            resource = new Hashtable();
        }
    }
}
