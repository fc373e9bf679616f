using System;
using System.Collections.Generic;

namespace RepositoryAccess
{
	/// <summary>
	/// Repository tables whose audit log records are announced.
	/// </summary>
	public enum DBTableName
	{
		t_object,
		t_diagram,
		t_connector,
		t_object_properties,
		t_diagram_objects,
		t_xref
	}

	/// <summary>
	/// One record of the repository's audit log: an edit of one table, with the rows it affected.
	/// </summary>
	public class EAAuditLogRecord
	{
		/// <summary>
		/// Kinds of edit recorded in the Style column.
		/// </summary>
		public enum StyleValue
		{
			UPDT,
			INST,
			DELT,
			New,
			Delete
		}

		public string SnapshotID { get; internal set; }

		/// <summary>
		/// The edited table.
		/// </summary>
		public string SnapshotName { get; internal set; }

		public string Style { get; internal set; }

		public string User { get; internal set; }

		public List<EAAuditLogRecordAffectedRow> AffectedRows { get; } = new List<EAAuditLogRecordAffectedRow>();

		/// <summary>
		/// Audit log positions count whole thousandths of a day since 1899-12-30.
		/// </summary>
		public static int DatetimeToPosition(DateTime time)
		{
			return (int)(time.ToOADate() * 1000);
		}
	}

	public class EAAuditLogRecordAffectedRow
	{
		/// <summary>
		/// The record this row belongs to.
		/// </summary>
		public object Parent { get; internal set; }

		public int Number { get; internal set; }

		public string ItemType { get; internal set; }

		public string ItemName { get; internal set; }

		public string ItemGUID { get; internal set; }

		public List<EAAuditLogRecordAffectedColumn> AffectedColumns { get; } = new List<EAAuditLogRecordAffectedColumn>();
	}

	public class EAAuditLogRecordAffectedColumn
	{
		public string Name { get; internal set; }

		public string OldValue { get; internal set; }

		public string NewValue { get; internal set; }
	}
}
