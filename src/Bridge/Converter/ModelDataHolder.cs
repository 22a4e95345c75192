/*
 * Bundles the converter's lookup tables for workstations, resources, operations, routes,
 * materials, suppliers, customers, shifts, calendars and fixed orders, plus an array of
 * inter-location links, so they can be passed around together. All fields start as null and are
 * filled by the code that builds the model.
 */
using System;
using System.Collections;
using MideVio.Neo.ModelData;
using MideVio.Neo.Optimization.ModelComponents;
using MideVio.Neo.Optimization.Common;

namespace MideVio.Neo.Optimization.Bridge.Converter
{
	internal class ModelDataHolder : ICloneable
	{
		public Hashtable workstations = null;
		public Hashtable resources = null;
		public Hashtable operations = null;
		public Hashtable routes = null;
		public Hashtable materials = null;
		public Hashtable suppliers = null;
		public Hashtable customers = null;

		public Hashtable shifts = null;
		public Hashtable calendars = null;
		public LocationLink[] interLocation = null;
		public Hashtable fixedOrders = null;

		public ModelDataHolder()
		{
		}

		#region ICloneable Members
		/// <summary>
		/// The copy is shallow: the new holder points at the same Hashtable and array objects, so
		/// changing an entry through either holder is visible through both.
		/// </summary>
		public object Clone()
		{
			ModelDataHolder o = new ModelDataHolder();
			o.calendars = this.calendars;
			o.customers = this.customers;
			o.fixedOrders = this.fixedOrders;
			o.interLocation = this.interLocation;
			o.materials = this.materials;
			o.operations = this.operations;
			o.resources = this.resources;
			o.routes = this.routes;
			o.shifts= this.shifts;
			o.suppliers = this.suppliers;
			o.workstations = this.workstations;
			return o;
		}
		#endregion
	}
	
}
