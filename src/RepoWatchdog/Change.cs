/*
 * Collapses a group of audit rows about one item into a single change record for templates. The
 * item, action style and user are taken from the group's first row. The columns of all rows are
 * then merged into one old/new pair per column name, sorted by name. Being a DotLiquid drop lets
 * templates read its public properties.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RepositoryAccess;
using DotLiquid;

namespace RepoWatchdog
{
	internal class Change: Drop
	{
		#region Fields
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		#endregion
		
		#region Constructor
		
		internal Change(List<EAAuditLogRecordAffectedRow> changeGroup)
		{
			if (changeGroup == null) {
				throw new ArgumentNullException("changeGroup");
			}
			
			// The list is built only when info logging is on, so the row identifiers cost nothing
			// otherwise.
			if (log.IsInfoEnabled)
			{
				List<string> id = new List<string>();
				foreach(EAAuditLogRecordAffectedRow row in changeGroup)
					id.Add((row.Parent as EAAuditLogRecord).SnapshotID + "." + row.Number);
				log.Info("Creating a change using following rows: " + string.Join(", ", id));
			}

			// The group must not be empty: First() throws InvalidOperationException on an empty
			// list. Later rows are assumed to describe the same item and user.
			Type = (changeGroup.First().Parent as EAAuditLogRecord).Style;
			ItemName = changeGroup.First().ItemName;
			ItemType =changeGroup.First().ItemType;
			ItemGUID = changeGroup.First().ItemGUID;
			UserName = (changeGroup.First().Parent as EAAuditLogRecord).User;
			
			log.Info("Change parameters: " + Type + " of " + ItemType + " \"" + ItemName + "\" (" + ItemGUID + ") performed by \"" + UserName + "\".");

			// retrieve changed properties (keep the first old value and last new value)
			var properties = new SortedDictionary<string, Tuple<string, string>>();
			foreach (EAAuditLogRecordAffectedRow aarow in changeGroup) {
				foreach (EAAuditLogRecordAffectedColumn column in aarow.AffectedColumns) {
					// For New or Delete each column is simply overwritten, so the last row
					// mentioning a column wins.
					if ((Type == EAAuditLogRecord.StyleValue.New.ToString()) || (Type == EAAuditLogRecord.StyleValue.Delete.ToString())) {
						// merge, changes that have old and new value do not appear separatelty so when the reported change is "New" or "Delete" it is OK to simply log the column's old and new values
						properties[column.Name] = new Tuple<string, string>(column.OldValue, column.NewValue);
					} else {
						// For other styles the first row seen for a column fixes the old value and
						// later rows move only the new value, e.g. rows giving A "x"→"y" then A
						// "y"→"z" yield A "x"→"z".
						if (!properties.Keys.Contains(column.Name)) {
							properties[column.Name] = new Tuple<string, string>(column.OldValue, column.NewValue);
						} else {
							// retain the original old value but update the new value
							properties[column.Name] = new Tuple<string, string>(properties[column.Name].Item1, column.NewValue);
						}
					}
				}
			}

			// The sorted dictionary lists properties alphabetically by column name. A column whose
			// old or new value is null makes ChangedProperty throw, and so aborts this
			// constructor.
			Properties = new List<ChangedProperty>();
			foreach (string name in properties.Keys)
				Properties.Add(new ChangedProperty(name, properties[name].Item1, properties[name].Item2));
			
			if (log.IsDebugEnabled)
			{
				List<string> p = new List<string>();
				foreach(ChangedProperty property in Properties)
					p.Add(property.Name + "," + property.OldValue + "," + property.NewValue);
				log.Debug("Changed properties: " + string.Join("|", p));
			}
		}

		#endregion
		
		#region Publicly exposed properties

		public string Type { get; private set; }

		public string ItemName { get; private set; }

		public string ItemGUID { get; private set; }
		
		public string ItemType { get; private set; }

		public string UserName { get; private set; }

		public List<ChangedProperty> Properties { get; private set; }
		
		#endregion
	}
}
