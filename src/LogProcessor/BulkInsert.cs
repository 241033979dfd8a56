/*
 * Adds one row per message to a named table in the DataSet passed as command state, creating the
 * table from the factory on first use. Field commanders run in the order they were added and fill
 * the row from the message, then GenURLKey may set a URL correlation key before the row is
 * appended.
 */
using System;
using AlmeZo.CALLEDOR.MCP;
using System.Collections.Generic;

namespace AlmeZo.CALLEDOR.LogProcessor {
	public class BulkInsert : ICommand {
		public List<IFieldCommander> FieldCommands {
			get { return m_fieldCommands; }
		}


		public string TableName {
			get { return m_tableName; }
		}

		/// <summary>
		/// Only the table name is checked, and a null or empty one throws; the factory is stored
		/// unchecked and is first used when Execute meets a DataSet lacking the table.
		/// </summary>
		public BulkInsert(string tableName, IDataTableFactory tableFac) {
			if (string.IsNullOrEmpty(tableName))
				throw new ArgumentNullException();

			m_tableName = tableName;
			m_tableFactory = tableFac;
		}

		private List<IFieldCommander> m_fieldCommands = new List<IFieldCommander>();
		private IDataTableFactory m_tableFactory;
		private string m_tableName = string.Empty;

		public void AddFieldCommands(IFieldCommander cmd) {
			if (cmd == null)
				throw new ArgumentNullException();

			m_fieldCommands.Add(cmd);
		}

		public void Execute(ICommandArgs args) {
			System.Data.DataSet dataSet = (System.Data.DataSet)args.State;

			if (!dataSet.Tables.Contains(m_tableName))
				dataSet.Tables.Add(m_tableFactory.GetDataTable(m_tableName));

			System.Data.DataRow dataRow = dataSet.Tables[m_tableName].NewRow();

			foreach (IFieldCommander fd in m_fieldCommands)
				fd.Execute(args.MCPMessage, dataRow);

			URLNormalizer.GenURLKey(ref dataRow);
			dataSet.Tables[m_tableName].Rows.Add(dataRow);
		}
	}
}
