/*
 * Runs a set of child commands once for each element of an array found at a numeric path inside an
 * MCP message. A path string such as "3/7/2" is split into integers held in a PathChain. Execute
 * walks every id except the last as a nested group, then reads the last id as an element array. It
 * calls each child command with new CommandArgs built from that entry's group, the original MQ
 * message and the shared State. A missing element is ignored unless the command is required, in
 * which case it throws.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace AlmeZo.CALLEDOR.LogProcessor
{
    public class ForEachCommand : ICommand
    {
        bool m_isRequired = false;
        /// <summary>
        /// Separator for path strings; with empty pieces dropped, "/3//7/" yields 3 and 7.
        /// </summary>
        readonly char[] LOG_META_Path_Splitter = new char[] { '/' };
        readonly PathChain m_pathChain = new PathChain();
        List<ICommand> m_inserterCmds = new List<ICommand>();

        public ForEachCommand(string path) {
            if (path == null) {
                throw new ArgumentNullException();
            }
            // int.Parse throws FormatException on a non-numeric segment, so a bad path fails at
            // construction time.
            this.splitPathChain(path);
            
        }

        public ForEachCommand(string path, bool isRequired) {
            if (path == null) {
                throw new ArgumentNullException();
            }
            splitPathChain(path);

            m_isRequired = isRequired;
        }

        public PathChain PathChain
        {
            get { return m_pathChain; }
        }

        public bool IsRequired
        {
            get { return m_isRequired; }
        }

        /// <summary>
        /// Child commands run in the order they were added.
        /// </summary>
        public void AddBulkInsert(ICommand cmd)
        {
            if (cmd == null) {
                throw new ArgumentNullException();
            }

            m_inserterCmds.Add(cmd);
        }

        private void splitPathChain(string path)
        {
            string[] tagNumStrs = path.Split(LOG_META_Path_Splitter, 
                StringSplitOptions.RemoveEmptyEntries);

            foreach (string str in tagNumStrs) {
                m_pathChain.Add(int.Parse(str));                
            }
        }

        public void Execute(ICommandArgs args)
        {
            if (args == null) {
                throw new ArgumentNullException();
            }

            bool isValid = true;
            AlmeZo.CALLEDOR.MCP.Message currGroup = args.MCPMessage;
            // Stops one short of the end because the last id names the array, not a group.
            for (int i = 0; i < m_pathChain.Count - 1; ++i) {
                if (currGroup.Elements.Contains(m_pathChain[i])) {
                    currGroup = currGroup.Elements.GetById(m_pathChain[i]).GetGroup();
                    continue;
                }

                // A non-required miss only clears isValid; the loop finishes, but no child command
                // runs afterwards.
                isValid = false;
                if (m_isRequired) {
                    // Throws an exception if we cannot find the target path.
                    string errMsg = String.Format("Cannot find MCP Message element in following path [{0}]", m_pathChain.ToString());
                    // The message shows the chain in slash form, for example "3/7/2".
                    throw new ArgumentNullException(errMsg);
                }
            }

            if (isValid) {
                AlmeZo.CALLEDOR.MCP.IMsgElementArray elmArray = null;
                if (currGroup.Elements.Contains(m_pathChain[m_pathChain.Count - 1])) {
                    elmArray = currGroup.Elements.GetById(m_pathChain[m_pathChain.Count - 1]).GetElementArray();

                    // Each entry is read as a group; all child commands run for entry 0, then all
                    // of them for entry 1, and so on, and an empty array runs none.
                    for (int count = 0; count < elmArray.Count; ++count) {
                        CommandArgs cmdArgs = new CommandArgs(args.MQMessage, elmArray[count].GetGroup(), args.State);
                        foreach (ICommand cmd in m_inserterCmds) {
                            cmd.Execute(cmdArgs);
                        }
                    }
                } else {
                    // A present path whose final array id is missing is treated the same way as a
                    // missing group.
                    if (m_isRequired) {
                        // Throws an exception if we cannot find the target path.
                        string errMsg = String.Format("Cannot find MCP Message element in following path [{0}]", m_pathChain.ToString());
                        throw new ArgumentNullException(errMsg);
                    }
                }
            }
        }
        public List<ICommand> ChildBatchCmds
        {
            get {return m_inserterCmds;}
        }
    }
}
