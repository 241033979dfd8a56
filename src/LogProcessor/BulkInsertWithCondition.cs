/*
 * Builds and appends rows like BulkInsert, but only for messages whose elements pass a list of
 * conditions joined by "AND" or "OR". Execute asks IsConditionMatched, which looks up each
 * condition's element by the numeric slfid, and IsValueMatched reads that element as signed,
 * unsigned or string data by the condition's type and compares it through one of the Is*Matched
 * helpers. A bad number, type, comparison or combination throws inside that check and is caught
 * there, so the message is skipped instead of failing Execute.
 */
using System;
using AlmeZo.CALLEDOR.MCP;
using System.Collections.Generic;
using System.Text;

namespace AlmeZo.CALLEDOR.LogProcessor
{
	public class BulkInsertWithCondition : ICommand
	{
		private IDataTableFactory m_tableFactory;
		private List<IFieldCommander> m_fieldCommands;
		private List<Condition> m_conditions;
		private string m_tableName = string.Empty;
		private string m_combination = string.Empty;

		/// <summary>
		/// Only the table name and combination are checked; the field and condition lists are kept
		/// by reference, and the conditions list must not be null because its Count is read outside
		/// the try.
		/// </summary>
		public BulkInsertWithCondition(string tableName, string combination, IDataTableFactory tableFac,
							 List<IFieldCommander> fieldCmds, List<Condition> conditions)
		{
			if (string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(combination))
				throw new ArgumentNullException();

			m_tableName = tableName;
			m_combination = combination;
			m_tableFactory = tableFac;
			m_fieldCommands = fieldCmds;
			m_conditions = conditions;
		}

		#region ICommand Members
		public void Execute(ICommandArgs args)
		{
			if (!IsConditionMatched(args.MCPMessage.Elements))
			{
				Logger.Instance.Debug("[BulkInsertWithCondition] condition not matched, the log will not be inserted to the database.");
				return;
			}

			System.Data.DataSet dataSet = (System.Data.DataSet)args.State;

			if (!dataSet.Tables.Contains(m_tableName))
				dataSet.Tables.Add(m_tableFactory.GetDataTable(m_tableName));

			System.Data.DataRow dataRow = dataSet.Tables[m_tableName].NewRow();

			foreach (IFieldCommander fd in m_fieldCommands)
				fd.Execute(args.MCPMessage, dataRow);

			URLNormalizer.GenURLKey(ref dataRow);
			dataSet.Tables[m_tableName].Rows.Add(dataRow);
		}
		#endregion
		#region private members
		private bool IsConditionMatched(MessageElementCollection mcpMessages)
		{
			// An empty condition list counts as a match, so every message is inserted after a
			// warning.
			if (m_conditions.Count == 0)
			{
				Logger.Instance.WarnFormat("[BulkInsertWithCondition] There is no condition tag", new object[] { });
				return true;
			}

			try
			{
				// Conditions short-circuit: under "OR" the first match returns true, under "AND"
				// the first miss returns false; with A matching and B not, "OR" returns at A and
				// "AND" returns false at B.
				foreach (Condition cond in m_conditions)
				{
					MsgElement element = mcpMessages.GetById(Int32.Parse(cond.slfid));
					if (IsValueMatched(cond, element))
					{
						if (m_combination == "OR")
							return true;
					}
					else if (m_combination == "AND")
						return false;
				}
				// Getting here means no early return: under "AND" every condition matched, under
				// "OR" none did, and any other combination string throws after all conditions were
				// checked.
				if (m_combination == "AND")
					return true;
				else if (m_combination == "OR")
					return false;
				else
					throw new ArgumentException();
			}
			catch (Exception e)
			{
				// Parse failures of slfid or a condition value, unknown types, comparisons or
				// combinations all end here as a no-match.
				Logger.Instance.Error("[BulkInsertWithCondition] exception: " + e.ToString());
				return false;
			}
		}

		private bool IsValueMatched(Condition cond, MsgElement element)
		{
			// All signed widths are widened to Int64 and compared as such; a non-numeric condition
			// value makes Int64.Parse throw.
			if (cond.type == "X_INT16" || cond.type == "X_INT32" || cond.type == "X_INT64")
			{
				Int64 valueFromCond = Int64.Parse(cond.value);
				Int64 valueFromLog = element.GetInt64();
				Logger.Instance.InfoFormat("{0} ({2}) {1}", valueFromLog, valueFromCond, cond.comparison);
				return IsIntMatched(valueFromLog, valueFromCond, cond.comparison);
			}
			// Strings allow only equality tests, using C#'s case-sensitive ordinal ==.
			if (cond.type == "X_STRING" || cond.type == "X_WSTRING")
			{
				string valueFromCond = cond.value;
				string valueFromLog = element.GetString();
				Logger.Instance.InfoFormat("{0} ({2}) {1}", valueFromLog, valueFromCond, cond.comparison);
				return IsStringMatched(valueFromLog, valueFromCond, cond.comparison);
			}
			if (cond.type == "X_UINT16" || cond.type == "X_UINT32" || cond.type == "X_UINT64")
			{
				UInt64 valueFromCond = UInt64.Parse(cond.value);
				UInt64 valueFromLog = element.GetUint64();
				Logger.Instance.InfoFormat("{0} ({2}) {1}", valueFromLog, valueFromCond, cond.comparison);
				return IsUIntMatched(valueFromLog, valueFromCond, cond.comparison);
			}
			// Any other type string throws, which the caller turns into a no-match.
			throw new ArgumentException();
		}
		private bool IsIntMatched(Int64 valueFromLog, Int64 valueFromCond, string comparison)
		{
			// The log value is the left operand, so log 5 against condition 3 with "GREAT_THAN" is
			// true.
			switch (comparison)
			{
				case "EQUAL":
					return valueFromLog == valueFromCond;
				case "NOT_EQUAL":
					return valueFromLog != valueFromCond;
				case "GREAT_THAN":
					return valueFromLog > valueFromCond;
				case "LESS_THAN":
					return valueFromLog < valueFromCond;
				default:
					throw new ArgumentException();
			}
		}
		/// <summary>
		/// Same rules as IsIntMatched, for unsigned values read as UInt64.
		/// </summary>
		private bool IsUIntMatched(UInt64 valueFromLog, UInt64 valueFromCond, string comparison)
		{
			switch (comparison)
			{
				case "EQUAL":
					return valueFromLog == valueFromCond;
				case "NOT_EQUAL":
					return valueFromLog != valueFromCond;
				case "GREAT_THAN":
					return valueFromLog > valueFromCond;
				case "LESS_THAN":
					return valueFromLog < valueFromCond;
				default:
					throw new ArgumentException();
			}
		}
		private bool IsStringMatched(string valueFromLog, string valueFromCond, string comparison)
		{
			switch (comparison)
			{
				case "EQUAL":
					return valueFromLog == valueFromCond;
				case "NOT_EQUAL":
					return valueFromLog != valueFromCond;
				default:
					throw new ArgumentException();
			}
		}
		#endregion
	}
}
