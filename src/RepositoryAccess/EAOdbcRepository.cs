using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Xml.Linq;

namespace RepositoryAccess
{
	/// <summary>
	/// Reads the audit log (table t_snapshot) of a repository database through ODBC.
	/// </summary>
	public class EAOdbcRepository
	{
		private OdbcConnection connection;

		/// <summary>
		/// Returns false when the connection cannot be opened.
		/// </summary>
		public bool OpenFile(string connectionString)
		{
			try
			{
				connection = new OdbcConnection(connectionString);
				connection.Open();
				return true;
			}
			catch (Exception)
			{
				Exit();
				return false;
			}
		}

		public void CloseFile()
		{
			if (connection != null)
				connection.Close();
		}

		public void Exit()
		{
			if (connection != null)
				connection.Dispose();
			connection = null;
		}

		/// <summary>
		/// The records with fromPosition &lt;= Position &lt;= toPosition, in ascending SnapshotID order. The user is
		/// kept in Notes and the affected rows in StrContent, as
		/// &lt;Rows&gt;&lt;Row Number ItemType ItemName ItemGUID&gt;&lt;Column Name OldValue NewValue/&gt;&lt;/Row&gt;&lt;/Rows&gt;.
		/// </summary>
		public IReadOnlyList<EAAuditLogRecord> GetAuditLogRecords(int fromPosition, int toPosition)
		{
			List<EAAuditLogRecord> records = new List<EAAuditLogRecord>();
			using (OdbcCommand command = new OdbcCommand("SELECT SnapshotID, SnapshotName, Style, Notes, StrContent FROM t_snapshot WHERE Position >= ? AND Position <= ? ORDER BY SnapshotID", connection))
			{
				command.Parameters.AddWithValue("from", fromPosition);
				command.Parameters.AddWithValue("to", toPosition);
				using (OdbcDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
					{
						EAAuditLogRecord record = new EAAuditLogRecord
						{
							SnapshotID = Convert.ToString(reader[0]),
							SnapshotName = Convert.ToString(reader[1]),
							Style = Convert.ToString(reader[2]),
							User = Convert.ToString(reader[3])
						};
						string content = Convert.ToString(reader[4]);
						if (content != "")
						{
							foreach (XElement rowElement in XElement.Parse(content).Elements("Row"))
							{
								EAAuditLogRecordAffectedRow row = new EAAuditLogRecordAffectedRow
								{
									Parent = record,
									Number = (int?)rowElement.Attribute("Number") ?? 0,
									ItemType = (string)rowElement.Attribute("ItemType") ?? "",
									ItemName = (string)rowElement.Attribute("ItemName") ?? "",
									ItemGUID = (string)rowElement.Attribute("ItemGUID") ?? ""
								};
								foreach (XElement columnElement in rowElement.Elements("Column"))
								{
									row.AffectedColumns.Add(new EAAuditLogRecordAffectedColumn
									{
										Name = (string)columnElement.Attribute("Name") ?? "",
										OldValue = (string)columnElement.Attribute("OldValue") ?? "",
										NewValue = (string)columnElement.Attribute("NewValue") ?? ""
									});
								}
								record.AffectedRows.Add(row);
							}
						}
						records.Add(record);
					}
				}
			}
			return records;
		}
	}
}
