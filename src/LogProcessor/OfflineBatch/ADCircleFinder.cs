/*
 * Detects cycles in the manager chain of directory user accounts loaded from the database and
 * reports them. FindCircles loads the nodes, walks from each unvisited node along its manager
 * links, and collects the members of each cycle. It then writes the joined account names to
 * tb_SystemEventLog and mails them to members of a fixed group, replacing addresses from Active
 * Directory for rows with category "3". Sending depends on a trigger flag and SMTP settings read
 * from system configuration. The static pool is shared by all instances and must be set through
 * SetConnectionPool first.
 */
using System.Collections.Generic;
using System;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Text;
using log4net;
using AlmeZo.CALLEDOR.Utilities;
using AlmeZo.CALLEDOR.Utilities.DB;
using AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility;

namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    public class ADCircleFinder
    {
        static ILog m_log = log4net.LogManager.GetLogger(typeof(ADCircleFinder));
        private static IConnectionPool m_dbConnPool = null;

        public static void SetConnectionPool(TmConnectionPool connPool)
        {
            m_dbConnPool = connPool;
            m_log.Debug("[ADCircleFinder] Set connection pool");
        }

        /// <summary>
        /// Returns true on every path, because failures are only logged, including a manager DN
        /// that is not among the loaded nodes; the result therefore says nothing about whether
        /// cycles were found or reported.
        /// </summary>
        public bool FindCircles()
        {
            try
            {
                m_log.Debug("[ADCircleFinder] Start to find the Circles");
                List<Node> nodes = GetNodesFromDB();
                List<Node> circles = FindCircles(nodes);
                if (circles.Count <= 0)
                {
                    m_log.Warn("[ADCircleFinder] No Circle in the AD");
                    return true;
                }

                // The count covers every account on every cycle found, not the number of cycles.
                m_log.WarnFormat("[ADCircleFinder] Number of accounts in the Circles: {0}", circles.Count);

                string accountsInCircle = CombineAllAccounts(circles);

                // The event log is written before the group is queried, so the record is kept even
                // if mailing fails later.
                WriteToCalledorSystemEventLog(accountsInCircle);

                List<UserAccount> users = GetUnexpectedEventGroupUsersFromDB();
                if (users.Count > 0)
                {
                    GetEmailForADUsers(ref users);
                    SendEmailToUsers(accountsInCircle, users);
                }
                else
                {
                    m_log.WarnFormat("[ADCircleFinder] There is no account in the Unexpected Event Group");
                }
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[ADCircleFinder] Exception occur, ex: {0}", ex.ToString());
            }

            return true;
        }

        /// <summary>
        /// Assumes at least one node, which the caller's count check ensures; names a, b and c give
        /// "a; b; c".
        /// </summary>
        private string CombineAllAccounts(List<Node> CircleNodes)
        {
            string accounts = CircleNodes[0].name;
            for (int i = 1; i < CircleNodes.Count; i++)
            {
                accounts += "; " + CircleNodes[i].name;
            }
            
            return accounts;
        }

        private void SendEmailToUsers(string accountsInCircle, List<UserAccount> users)
        {           
            SystemConfigurationXmlWrapper wrapper = new SystemConfigurationXmlWrapper();
            wrapper.LoadFromFile(string.Empty);

            // If the value is 0, that means the trigger is OFF. OFF means that the email will not be sent
            if (wrapper.GetValueByParameterName("m_bADCircleMailSendingTrigger") == "0")
            {
                m_log.Warn("[ADCircleFinder] The mail sending trigger is OFF, the mail will not be sent.");
                return;
            }

            m_log.Debug("[ADCircleFinder] Send mail to Unexpected Event Group");

            string smtpServer = wrapper.GetValueByParameterName("m_strSMTPServerName");
            string smtpPort = wrapper.GetValueByParameterName("m_strSMTPServerPort");
            string sender = wrapper.GetValueByParameterName("m_strAdminEMailAddress");

            m_log.DebugFormat("[ADCircleFinder] server: {0}, port: {1}, from: {2}", smtpServer, smtpPort, sender);

            // Only empty values stop the send here; a non-numeric port makes int.Parse throw, and
            // FindCircles catches that.
            if (smtpServer == string.Empty || smtpPort == string.Empty)
            {
                m_log.Error("[ADCircleFinder] SMTP Server is not set correctly");
                return;
            }

            SmtpSender mail = new SmtpSender(smtpServer, int.Parse(smtpPort));       
            mail.Sender = new PostAddress(string.Empty, sender);
            // Users without an address are skipped; if every user is skipped, Send is still called
            // with an empty recipient list.
            foreach (UserAccount user in users)
            {
                m_log.DebugFormat("[ADCircleFinder] The mail will send to {0}", user.mail);
                if (string.IsNullOrEmpty(user.mail))
                {
                    m_log.WarnFormat("[ADCircleFinder] The mail address of user {0} is empty", user.name);
                    continue;
                }
                mail.MailList.Add(new PostAddress(user.name, user.mail));
            }

            mail.Subject = GetEmailSubject();
            mail.Body = GetEmailContent(accountsInCircle);
            mail.Send();

            // Any status other than "DONE" is logged as a failure.
            if (mail.Status == "DONE")
            {
                m_log.Debug("[ADCircleFinder] The mail is sent");
            }
            else
            {
                m_log.ErrorFormat("[ADCircleFinder] The mail sending failed, status: {0}", mail.Status);
            }
        }
       
        /// <summary>
        /// Reads the members of the fixed group from a stored procedure as name, mail and category
        /// strings; a DBNull column becomes an empty string through ToString.
        /// </summary>
        private List<UserAccount> GetUnexpectedEventGroupUsersFromDB()
        {
            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                string query = "sp_GetMailsInGroup";
                using (SqlCommand command = new SqlCommand(query, conn.SqlConn))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.Add("@GroupID", SqlDbType.VarChar, 38).Value = "(G)Unexpected_Event";
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        DataTable table = new DataTable();
                        table.Load(reader);

                        List<UserAccount> users = new List<UserAccount>();
                        foreach (DataRow row in table.Rows)
                        {
                            UserAccount user = new UserAccount();
                            user.name = row["Name"].ToString();
                            user.mail = row["Mail"].ToString();
                            user.category = row["Category"].ToString();
                            users.Add(user);
                        }

                        return users;
                    }
                }
            }
        }

        /// <summary>
        /// Only category "3" rows get their address from Active Directory, and the other rows keep
        /// the database value. A failed lookup is logged and leaves that user's mail unchanged, so
        /// the remaining users are still processed.
        /// </summary>
        private void GetEmailForADUsers(ref List<UserAccount> users)
        {
            for (int i = 0; i < users.Count; i++)
            {
                if (users[i].category == "3")
                {
                    try
                    {
                        m_log.WarnFormat("[ADCircleFinder] try to get mail for AD user {0}", users[i].name);
                        string accountName = RemoveDomain(users[i].name);
                        // When Active Directory has no match, the mail becomes empty, and
                        // SendEmailToUsers then skips the user.
                        users[i].mail = GetEmailFromAD(accountName);
                    }
                    catch (Exception ex)
                    {
                        m_log.ErrorFormat("[ADCircleFinder] Exception occur, ex: {0}", ex.ToString());
                    }
                }
            }
        }

        private string GetEmailFromAD(string account)
        {
            // A searcher created without a root searches from the current domain's default naming
            // context; FindOne returns the first match or null.
            DirectorySearcher searcher = new DirectorySearcher();
            DirectoryEntry root = new DirectoryEntry(searcher.SearchRoot.Path);
            searcher.Filter = string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(account));
            searcher.PropertiesToLoad.Add("mail");
            SearchResult result = searcher.FindOne();

            if (result != null)
            {
                return result.Properties["mail"][0].ToString();
            }
            m_log.WarnFormat("[ADCircleFinder] Unable to get mail of {0} from the AD", account);

            return string.Empty;
        }

        /// <summary>
        /// Escapes backslash, asterisk, parentheses and NUL as a backslash followed by two hex
        /// digits, so an account name cannot change the filter's structure; e.g. "a*b(c)" becomes
        /// "a\2ab\28c\29". Null or empty input is returned unchanged.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder();
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(ch); break;
                }
            }

            return escaped.ToString();
        }

        private string RemoveDomain(string account)
        {
            //                                                  domain\account
            //know issue, "\" is not allowed character so that it will not be in the account name
            return account.Substring(account.IndexOf('\\') + 1);   
        }

        private void WriteToCalledorSystemEventLog(string accountsInCircle)
        {
            m_log.Debug("[ADCircleFinder] Write to tb_SystemEventLog");
            //max length of the log message is nvarchar(1024), so the output of the log may not be complete
            string logString = string.Format("AD Circle is found, accounts in Circle: {0}", accountsInCircle);

            // Truncation keeps the first 1024 characters to fit the NVarChar(1024) parameter; e.g.
            // an 1100-character string loses its last 76.
            if (logString.Length > 1024)
            {
                m_log.Warn("[ADCircleFinder] The accounts in circle is too long, it will be truncated before inserting to database");
                logString = logString.Substring(0, 1024);
            }
            
            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                // The insert has no column list, so it depends on the table's column order: the
                // current time, two zeros, then the message.
                string command = "INSERT INTO tb_SystemEventLog VALUES(GETDATE(), 0, 0, @message)";
                using (SqlCommand cmd = new SqlCommand(command, conn.SqlConn))
                {
                    cmd.Parameters.Add("@message", SqlDbType.NVarChar, 1024).Value = logString;
                    cmd.ExecuteNonQuery();
                }
            }
        }
       
        private string GetEmailSubject()
        {
            StringTableXmlWrapper wrapper = new StringTableXmlWrapper();
            wrapper.LoadFromFile("StringTable.xml");

            return wrapper.GetDisplayNameByID("ADCircle_Email_Subject",
                                              "SLF_PRODUCT_TVCS", 
                                              "ADCircleRelationDetection");
        }

        private string GetEmailContent(string accountsInCircle)
        {
            StringTableXmlWrapper wrapper = new StringTableXmlWrapper();
            wrapper.LoadFromFile("StringTable.xml");

            string part1 = wrapper.GetDisplayNameByID("ADCircle_Email_Content_Part1", 
                                                      "SLF_PRODUCT_TVCS", 
                                                      "ADCircleRelationDetection");
            string part2 = wrapper.GetDisplayNameByID("ADCircle_Email_Content_Part2",
                                                      "SLF_PRODUCT_TVCS",
                                                      "ADCircleRelationDetection");
            string part3 = wrapper.GetDisplayNameByID("ADCircle_Email_Content_Part3",
                                                      "SLF_PRODUCT_TVCS",
                                                      "ADCircleRelationDetection");
            
            StringBuilder content = new StringBuilder(part1);
            content.Append("\n\n");
            content.Append(part2);
            content.Append("\n");
            content.Append(accountsInCircle);
            content.Append("\n\n");
            content.Append(part3);

            return content.ToString();
        }

        /// <summary>
        /// Loads every candidate node as account name, own DN and manager DN, limited by a join on
        /// a fixed manager GUID. A null ManagerDN becomes an empty string, which the walk treats as
        /// a top-level user.
        /// </summary>
        private List<Node> GetNodesFromDB()
        {
            using (IAutoConn conn = m_dbConnPool.GetConnection())
            {
                string query = @"SELECT tmp.SAMAccountName,
	                                      tmp.DN,
	                                      tmp.ManagerDN
                                   FROM v_AD_AllUserTmp AS tmp
                                   INNER JOIN v_AD_User AS alluser ON tmp.ObjGuid = alluser.[GUID]
                                   WHERE alluser.ManagerGUID = 'AAAAAAAA-CCCC-0000-0000-000000000000'";
                using (SqlCommand command = new SqlCommand(query, conn.SqlConn))
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        DataTable table = new DataTable();
                        table.Load(reader);

                        List<Node> nodes = new List<Node>();
                        foreach (DataRow row in table.Rows)
                        {
                            Node node = new Node();
                            node.name = row["SAMAccountName"].ToString();
                            node.dnMe = row["DN"].ToString();
                            node.dnManager = row["ManagerDN"].ToString();
                            nodes.Add(node);
                        }

                        return nodes;
                    }
                }
            }
        }

        /// <summary>
        /// Each walk follows one manager link per step, so the queue holds at most one node at a
        /// time. Reaching an already visited node means the chain has joined an earlier walk or
        /// closed a loop, and GetAllNodesInCircle decides which. Example: A to B, B to C, C to B.
        /// The walk visits A, B and C, then dequeues B again, and GetAllNodesInCircle(B) returns
        /// [C, B]. Later, B and C are already visited and are skipped.
        /// </summary>
        private List<Node> FindCircles(List<Node> nodes)
        {
            Queue<Node> queue = new Queue<Node>();
            List<Node> foundNodes = new List<Node>();

            for(int i=0; i<nodes.Count; i++)
            {
                if (!nodes[i].isVisited)
                {
                    queue.Enqueue(nodes[i]);
                    while(queue.Count != 0)
                    {
                        Node currNode = queue.Dequeue();
                        if (currNode.isVisited)
                        {
                            List<Node> nodesInCircle = GetAllNodesInCircle(currNode, nodes, foundNodes);
                            if(nodesInCircle != null && nodesInCircle.Count > 0)
                            {
                                foundNodes.AddRange(nodesInCircle);
                            }
                            // Nothing is enqueued after a visited node, so the current walk ends
                            // here.
                            continue;
                        }
                        
                        Node managerNode;
                        if (currNode.dnManager != string.Empty)
                        {
                            managerNode = FindManager(currNode.dnManager, nodes);
                            // FindManager throws when the manager DN is not among the loaded
                            // nodes, which aborts the whole search through FindCircles' catch.
                            queue.Enqueue(managerNode);
                        }

                        currNode.isVisited = true;
                    }
                }
            }

            return foundNodes;
        }

        /// <summary>
        /// Linear search by own DN; when no node matches, it throws ArgumentNullException with "DN
        /// does not exist".
        /// </summary>
        private Node FindManager(string dnMgr, List<Node> nodes)
        {
            foreach (Node node in nodes)
            {
                if (node.dnMe == dnMgr)
                {
                    return node;
                }
            }

            throw new ArgumentNullException("DN does not exist");
        }

        /// <summary>
        /// Follows manager links from startNode, adding each manager, until the walk returns to
        /// startNode; the list then ends with startNode. It returns null when the chain reaches an
        /// already found node, a top-level user, or a loop that excludes startNode. Example: from A
        /// with A to B, B to C, C to B, it collects B and C, meets B again, and returns null.
        /// </summary>
        private List<Node> GetAllNodesInCircle(Node startNode, List<Node> allNodes, List<Node> foundNodes)
        {
            List<Node> circleNode = new List<Node>();
            Node currNode = startNode;
            // The anonymous method captures the variable currNode itself, so each Exists call
            // tests the node the walk has currently reached, not startNode.
            Predicate<Node> match = delegate(Node n) {
                if (n.dnMe == currNode.dnMe)
                    return true;
                else
                    return false;
            };

            do
            {
                //Already in the circle
                if (foundNodes.Exists(match))
                    return null;

                //A top-level user: the start node is not on a circle
                if (currNode.dnManager == string.Empty)
                    return null;

                foreach (Node node in allNodes)
                {
                    if (currNode.dnManager == node.dnMe)
                    {
                        //A circle that the start node only leads into
                        if (circleNode.Contains(node))
                            return null;
                        circleNode.Add(node);
                        currNode = node;
                        break;
                    }
                }
            } while (startNode != currNode);

            return circleNode;
            
        }
    }
}
