/*
 * Runs a list of child commands once for every group found at a numeric element path inside a log
 * message, then runs the exit command once if any group was found. The path is split into integer
 * ids at construction and walked from the message root at execution. A missing step yields an
 * empty array, or a LogFieldNotFoundException when Required is set.
 */
using System.Collections.Generic;
using System;
using AlmeZo.CALLEDOR.MCP;

namespace AlmeZo.CALLEDOR.LogProcessor.InsertAction
{
	/// <summary>
	/// Empty array returned for an absent, optional path; its Count of 0 keeps Execute from ever
	/// indexing it.
	/// </summary>
	class NullMsgElements : IMsgElementArray
	{
		#region IMsgElementArray Members

		public int Count
		{
			get { return 0; }
		}

		public MsgElement this[int index]
		{
			get
			{
				throw new ArgumentOutOfRangeException();
			}
		}

		#endregion
	}

	public class LogFieldNotFoundException : Exception
	{
		public LogFieldNotFoundException(string msg)
			: base(msg) { }
	}

	public class ForEachAction : ICommand
	{
		readonly string m_path;
		bool m_required = false;
		readonly List<Int32> m_pathChain = new List<int>();
		List<ICommand> m_actions = new List<ICommand>();
	

		ICommand m_exitLoopAction = NullAction.Instance;

		public ForEachAction(
			string path
			)
		{
			if (path == null) throw new ArgumentNullException();

			m_path = path;

			// Path "3/7" becomes chain [3, 7] and extra slashes are dropped. A non-integer segment
			// makes int.Parse throw here, and the path needs at least one id because lookup always
			// reads the last one.
			string[] parts = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string p in parts)
			{ m_pathChain.Add(int.Parse(p)); }
		}

		public void AddAction(ICommand act)
		{
			if (act == null) throw new ArgumentNullException();

			m_actions.Add(act);
		}

		public ICommand WhenExitLoop
		{
			get { return m_exitLoopAction; }
			set { m_exitLoopAction = value; }
		}

        #region ICommand Members

        public void Execute(ICommandArgs args)
        {
            if (args == null) throw new ArgumentNullException();

            OneByOneCommandArgs oCommandArgs = (OneByOneCommandArgs)args.State;
            IMsgElementArray elementArray = getAllSpecifiedGroups(args.MCPMessage);
            // One context is shared by every iteration and by the exit action; it keeps the
            // caller's connection but not its processing context.
            OneByOneCommandArgs newCommandArgs = new OneByOneCommandArgs(oCommandArgs.Connection, new ProcessingContext());
            for (int i = 0; i < elementArray.Count; i++)
            {
                CommandArgs cmdArgs = new CommandArgs(args.MQMessage, elementArray[i].GetGroup(), newCommandArgs);
                foreach (ICommand cmd in m_actions)
                {
                    cmd.Execute(cmdArgs);
                }
            }

            if (elementArray.Count > 0)
            {
                m_exitLoopAction.Execute(new CommandArgs(args.MQMessage, args.MCPMessage, newCommandArgs));
            }
        }

		#endregion

		IMsgElementArray getAllSpecifiedGroups(Message msg)
		{
			Message currentMsg = msg;
			// Descends through every id but the last, replacing the message with that element's
			// group at each step; with chain [3, 7] this moves into group 3 only.
			for (int i = 0;
				i < m_pathChain.Count - 1 && currentMsg != null;
				++i)
			{
				if (currentMsg.Elements.Contains(m_pathChain[i]))
				{
					currentMsg = currentMsg.Elements.GetById(m_pathChain[i]).GetGroup();
				}
				else
				{
					if (!m_required) return new NullMsgElements();

					throw new LogFieldNotFoundException("Required " +
							"group " + m_path + " is not found in the log.");
				}
			}

			if (currentMsg == null || !currentMsg.Elements.Contains(m_pathChain[m_pathChain.Count - 1]))
			{
				if (m_required)
				{ throw new LogFieldNotFoundException("Required group " + m_path + " is not found in the log."); }

				return new NullMsgElements();
			}

            return currentMsg.Elements.GetById(m_pathChain[m_pathChain.Count - 1]).GetElementArray();
		}

		public bool Required
		{
			get { return m_required; }
			set { m_required = value; }
		}

		public string Path
		{
			get { return m_path; }
		}
	}
}
