/*
 * Carries one column's name with its old and new value as a DotLiquid drop, so a template can show
 * them for each Change.
 */
using DotLiquid;
using System;

namespace RepoWatchdog
{
	internal class ChangedProperty: Drop
	{
		#region Constructor
		
		internal ChangedProperty(string name, string oldvalue, string newvalue)
		{
			// All three values must be non-null; a null here surfaces as ArgumentNullException
			// from the Change constructor.
			if (name == null) {
				throw new ArgumentNullException("name");
			}
			if (oldvalue == null) {
				throw new ArgumentNullException("oldvalue");
			}
			if (newvalue == null) {
				throw new ArgumentNullException("newvalue");
			}
			Name = name;
			OldValue = oldvalue;
			NewValue = newvalue;
		}

		#endregion
		
		#region Publicly exposed properties

		public string Name { get; private set; }

		public string OldValue { get; private set; }

		public string NewValue { get; private set; }
		
		#endregion
	}
}
