// Part of the System.Data.SqlClient stand-in (see SqlConnection.cs): adapts the T-SQL that
// LogProcessor sends to PostgreSQL, and runs IF [NOT] EXISTS / BEGIN ... END batches itself.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;

namespace System.Data.SqlClient
{
    /// <summary>
    /// Runs T-SQL on PostgreSQL: Adapt rewrites the text with regular expressions, and Parse splits
    /// a batch into plain statements, IF [NOT] EXISTS branches and BEGIN ... END blocks that
    /// Batch.Run executes in order through Npgsql. Unlike the real SqlClient, which sends the
    /// command text to SQL Server as written, every statement here passes through Adapt before it
    /// reaches the server, and each IF condition is checked with its own SELECT EXISTS query before
    /// the chosen branch is sent.
    /// </summary>
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>T-SQL construct → PostgreSQL (compatibility functions ship in stubs/sql/compat.sql).</summary>
        private static readonly KeyValuePair<Regex, string>[] Rules =
        {
            Rule(@"\bWITH\s*\(\s*NOLOCK\s*\)", ""),
            Rule(@"\bISNULL\s*\(", "COALESCE("),
            Rule(@"\bGETDATE\s*\(\s*\)", "LOCALTIMESTAMP"),
            Rule(@"@@IDENTITY\b", "lastval()"),
            Rule(@"\[(\w+)\]", "$1"),
            Rule(@"\b\w+\.\.(\w+)", "$1"),
            Rule(@"\bAS\s+'([^']*)'", "AS \"$1\""),
            Rule(@"\bDELETE\s+(?!FROM\b)(?=[\w.]+\s+WHERE\b)", "DELETE FROM "),
            Rule(@"\bCONVERT\s*\(\s*N?VARCHAR\s*\(\s*(\d+)\s*\)\s*,", "tsql_convert($1, "),
            Rule(@"\bDATEADD\s*\(\s*(\w+)\s*,", "tsql_dateadd('$1', "),
        };

        private static readonly Regex Top = new Regex(@"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?", Options);

        private static KeyValuePair<Regex, string> Rule(string pattern, string replacement)
        {
            return new KeyValuePair<Regex, string>(new Regex(pattern, Options), replacement);
        }

        public static string Adapt(string sql)
        {
            foreach (KeyValuePair<Regex, string> rule in Rules)
            {
                sql = rule.Key.Replace(sql, rule.Value);
            }
            string limit = null;
            sql = Top.Replace(sql, m => { limit = m.Groups[2].Value; return "SELECT " + m.Groups[1].Value; });
            // Unlike SQL Server, which applies each TOP where it stands, a TOP anywhere in the
            // text, even in a subquery, turns into one LIMIT appended to the end of the whole
            // statement, and with several TOPs only the last count is kept. For example, "SELECT
            // TOP 5 a FROM t;" loses its semicolon and ends in " LIMIT 5".
            return limit == null ? sql : sql.TrimEnd().TrimEnd(';') + " LIMIT " + limit;
        }

        public static Batch Parse(string sql)
        {
            Parser parser = new Parser(sql);
            List<Node> nodes = new List<Node>();
            while (!parser.AtEnd)
            {
                Node n = parser.Statement();
                if (n != null) nodes.Add(n);
            }
            return new Batch(nodes);
        }

        internal abstract class Node
        {
            /// <summary>Runs the node; returns the last row set it produced, if any.</summary>
            public abstract DataTable Run(SqlCommand command, ref int affected);
        }

        private sealed class Plain : Node
        {
            public string Sql;

            public override DataTable Run(SqlCommand command, ref int affected)
            {
                using (NpgsqlCommand cmd = command.CreateNpgsqlCommand(Adapt(Sql)))
                using (NpgsqlDataReader r = cmd.ExecuteReader())
                {
                    DataTable result = null;
                    if (r.FieldCount > 0)
                    {
                        result = new DataTable();
                        result.Load(r);
                    }
                    else
                    {
                        r.Close();
                    }
                    if (r.RecordsAffected > 0) affected += r.RecordsAffected;
                    return result;
                }
            }
        }

        private sealed class If : Node
        {
            public bool Not;
            public string Exists;
            public Node Then;
            public Node Else;

            public override DataTable Run(SqlCommand command, ref int affected)
            {
                bool exists;
                using (NpgsqlCommand cmd = command.CreateNpgsqlCommand("SELECT EXISTS " + Adapt(Exists)))
                {
                    exists = (bool)cmd.ExecuteScalar();
                }
                Node chosen = exists != Not ? Then : Else;
                return chosen == null ? null : chosen.Run(command, ref affected);
            }
        }

        private sealed class Block : Node
        {
            public List<Node> Body = new List<Node>();

            public override DataTable Run(SqlCommand command, ref int affected)
            {
                DataTable last = null;
                foreach (Node n in Body)
                {
                    last = n.Run(command, ref affected) ?? last;
                }
                return last;
            }
        }

        internal sealed class Batch
        {
            private readonly Block m_block = new Block();

            public Batch(List<Node> nodes)
            {
                m_block.Body = nodes;
            }

            public bool IsPlain
            {
                get { return m_block.Body.Count == 1 && m_block.Body[0] is Plain; }
            }

            public string PlainSql
            {
                get { return Adapt(((Plain)m_block.Body[0]).Sql); }
            }

            public DataTable Run(SqlCommand command, out int affected)
            {
                affected = 0;
                return m_block.Run(command, ref affected);
            }
        }

        /// <summary>Statements: IF [NOT] EXISTS (...) stmt [ELSE stmt] | BEGIN stmt... END | plain SQL up to ; ELSE END IF BEGIN.</summary>
        private sealed class Parser
        {
            private readonly string m_sql;
            private int m_pos;

            public Parser(string sql)
            {
                m_sql = sql;
            }

            public bool AtEnd
            {
                get { SkipSpace(); return m_pos >= m_sql.Length; }
            }

            public Node Statement()
            {
                SkipSpace();
                if (Keyword("IF"))
                {
                    If node = new If();
                    node.Not = Keyword("NOT");
                    if (!Keyword("EXISTS")) throw new NotSupportedException("IF without EXISTS: " + m_sql);
                    SkipSpace();
                    int start = m_pos;
                    PlainEnd(true);
                    node.Exists = m_sql.Substring(start, m_pos - start);
                    node.Then = Statement();
                    SkipSpace();
                    if (Keyword("ELSE")) node.Else = Statement();
                    return node;
                }
                if (Keyword("BEGIN"))
                {
                    Block block = new Block();
                    while (!AtEnd && !Keyword("END"))
                    {
                        Node n = Statement();
                        if (n != null) block.Body.Add(n);
                    }
                    return block;
                }
                int from = m_pos;
                PlainEnd(false);
                string text = m_sql.Substring(from, m_pos - from).Trim();
                if (m_pos == from && m_pos < m_sql.Length && m_sql[m_pos] != ';')
                {
                    throw new NotSupportedException("Unexpected keyword at " + m_pos + ": " + m_sql);
                }
                if (m_pos < m_sql.Length && m_sql[m_pos] == ';') m_pos++;
                return text.Length == 0 ? null : new Plain { Sql = text };
            }

            /// <summary>Moves to the end of a plain statement, or past one parenthesized group.</summary>
            private void PlainEnd(bool oneGroup)
            {
                int depth = 0, cases = 0;
                while (m_pos < m_sql.Length)
                {
                    char c = m_sql[m_pos];
                    if (c == '\'')
                    {
                        m_pos = m_sql.IndexOf('\'', m_pos + 1) + 1;
                        if (m_pos == 0) m_pos = m_sql.Length;
                        continue;
                    }
                    if (c == '(') depth++;
                    if (c == ')' && --depth == 0 && oneGroup) { m_pos++; return; }
                    if (depth == 0 && !oneGroup)
                    {
                        if (c == ';') return;
                        if (IsWordStart())
                        {
                            if (Peek("CASE")) cases++;
                            else if (Peek("END") && cases > 0) cases--;
                            else if ((Peek("ELSE") && cases == 0) || Peek("END") || Peek("IF") || Peek("BEGIN")) return;
                        }
                    }
                    m_pos++;
                }
            }

            private bool IsWordStart()
            {
                return m_pos == 0 || !(char.IsLetterOrDigit(m_sql[m_pos - 1]) || m_sql[m_pos - 1] == '_' || m_sql[m_pos - 1] == '@');
            }

            private bool Peek(string word)
            {
                int end = m_pos + word.Length;
                return end <= m_sql.Length
                    && string.Compare(m_sql, m_pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) == 0
                    && (end == m_sql.Length || !(char.IsLetterOrDigit(m_sql[end]) || m_sql[end] == '_'));
            }

            private bool Keyword(string word)
            {
                SkipSpace();
                if (!Peek(word)) return false;
                m_pos += word.Length;
                return true;
            }

            private void SkipSpace()
            {
                while (m_pos < m_sql.Length && char.IsWhiteSpace(m_sql[m_pos])) m_pos++;
            }
        }
    }
}
