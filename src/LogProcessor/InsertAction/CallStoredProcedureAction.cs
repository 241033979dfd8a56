/*
 * Runs a named stored procedure on the connection carried in a command argument's state. Callers
 * register bindings first; each Execute builds a fresh command from stored name-and-type
 * templates, lets each binding fill its parameter, and runs it.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;
using System;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
	public class CallStoredProcedureAction : ICommand
	{
		readonly string m_procedureName;

		/// <summary>
		/// Kept parallel to m_parameters: entry i binds the parameter whose template is entry i
		/// there.
		/// </summary>
		readonly List<IParameterBinding> m_paramBindings = new List<IParameterBinding>();

		readonly List<SqlParameter> m_parameters = new List<SqlParameter>();

		public CallStoredProcedureAction(string procedureName)
		{
			if (procedureName == null) throw new ArgumentNullException();

			m_procedureName = procedureName;
		}

		public void AddParamBinding(SqlDbType dbType, IParameterBinding binding)
		{
			if (binding == null) throw new ArgumentNullException();

			SqlParameter param = new SqlParameter(
				binding.ParameterName,
				dbType);

			m_parameters.Add(param);
			m_paramBindings.Add(binding);
		}

		public string Procedure
		{
			get { return m_procedureName; }
		}

		#region ICommand Members

		public void Execute(ICommandArgs args)
		{
			if (args == null) throw new ArgumentNullException();
			try
			{
				OneByOneCommandArgs oCommandArgs = (OneByOneCommandArgs)args.State;

				using (SqlCommand sp_ins_log = new SqlCommand(m_procedureName, oCommandArgs.Connection))
				{
					sp_ins_log.CommandType = CommandType.StoredProcedure;

					foreach (SqlParameter p in m_parameters)
					{
						// Copies the template rather than reusing it, since a SqlParameter can
						// belong to only one command's collection at a time.
						sp_ins_log.Parameters.Add(new SqlParameter(p.ParameterName, p.SqlDbType));
					}

					foreach (IParameterBinding binding in m_paramBindings)
					{
						SqlParameter param = sp_ins_log.Parameters[binding.ParameterName];
						binding.BindParameter(param, args);
					}

					sp_ins_log.EndExecuteNonQuery(sp_ins_log.BeginExecuteNonQuery());
				}
			}
			catch (Exception e)
			{
				// Any failure, including a State that is not OneByOneCommandArgs, is rethrown
				// naming the procedure, with the original as inner exception.
				throw new Exception("Unable to execute stored procedure: " + Procedure, e);
			}
		}

		#endregion
	}
}
