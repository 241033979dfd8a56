// Part of the System.DirectoryServices stand-in (see DirectoryServices.cs): the LDIF directory,
// binds and LDAP filter evaluation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace System.DirectoryServices.Ldap
{
    internal class Entry
    {
        public string DN;
        public readonly Dictionary<string, List<string>> Attributes = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<string> AttributeNames
        {
            get { return Attributes.Keys.Where(a => !a.Equals("userPassword", StringComparison.OrdinalIgnoreCase)).Concat(new[] { "distinguishedName" }); }
        }

        public List<string> Raw(string name)
        {
            List<string> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<string>();
        }

        /// <summary>Values as ADSI returns them: objectGUID as byte[], the rest as strings; no passwords.</summary>
        public IEnumerable<object> Values(string name)
        {
            if (name.Equals("userPassword", StringComparison.OrdinalIgnoreCase)) return new object[0];
            if (name.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase)) return new object[] { DN };
            if (name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase)) return Raw(name).Select(g => (object)new Guid(g).ToByteArray());
            return Raw(name).Cast<object>();
        }

        public void Add(string name, string value)
        {
            List<string> values;
            if (!Attributes.TryGetValue(name, out values)) Attributes[name] = values = new List<string>();
            values.Add(value);
        }
    }

    internal class Directory
    {
        private static readonly object s_lock = new object();
        private static Directory s_directory;

        public readonly List<Entry> Entries = new List<Entry>();
        private readonly Dictionary<string, Entry> m_byDN = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static Directory Instance
        {
            get
            {
                lock (s_lock)
                {
                    // The LDIF file is read once per process, so edits made to it afterwards are
                    // not seen, unlike a live directory.
                    if (s_directory == null)
                    {
                        string file = Environment.GetEnvironmentVariable("CALLEDOR_LDIF");
                        if (string.IsNullOrEmpty(file)) file = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.ldif");
                        s_directory = new Directory(file);
                    }
                    return s_directory;
                }
            }
        }

        public static string RootDomainDN { get { return Instance.CrossRefs.First().Raw("nCName")[0]; } }

        /// <summary>Binds to the entry's server with its credentials (none: the service's own identity).</summary>
        public static Session Bind(DirectoryEntry entry)
        {
            Directory d = Instance;
            // With no user name this stub checks nothing and the bind always succeeds, whereas a
            // real bind as the process's own identity can still fail.
            if (!string.IsNullOrEmpty(entry.Username) && !d.CheckPassword(entry.Username, entry.Password))
            {
                throw new COMException("The user name or password is incorrect.", unchecked((int)0x8007052E));
            }
            return new Session(d);
        }

        private Directory(string file)
        {
            Entry current = null;
            List<string> lines = new List<string>();
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith(" ") && lines.Count > 0) lines[lines.Count - 1] += line.Substring(1);
                else lines.Add(line);
            }
            foreach (string line in lines.Concat(new[] { "" }))
            {
                if (line.Trim().Length == 0)
                {
                    if (current != null) Entries.Add(current);
                    current = null;
                    continue;
                }
                if (line.StartsWith("#")) continue;
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon);
                string value = line[colon + 1] == ':' ? Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(colon + 2).Trim())) : line.Substring(colon + 1).Trim();
                if (name.Equals("dn", StringComparison.OrdinalIgnoreCase)) current = new Entry { DN = value };
                else current.Add(name, value);
            }
            foreach (Entry e in Entries) m_byDN[e.DN] = e;
            foreach (Entry entry in Entries)
            {
                Entry m;
                foreach (string member in entry.Raw("member"))
                {
                    if (m_byDN.TryGetValue(member, out m)) m.Add("memberOf", entry.DN);
                }
                foreach (string manager in entry.Raw("manager"))
                {
                    if (m_byDN.TryGetValue(manager, out m)) m.Add("directReports", entry.DN);
                }
            }
        }

        public IEnumerable<Entry> CrossRefs
        {
            get { return Entries.Where(e => e.Raw("objectClass").Contains("crossRef", StringComparer.OrdinalIgnoreCase) && e.Raw("nETBIOSName").Count > 0); }
        }

        public Entry Find(string dn)
        {
            Entry e;
            return m_byDN.TryGetValue(dn, out e) ? e : null;
        }

        /// <summary>"DOMAIN\user", "user@dns.domain", "user" or a DN, with its userPassword; disabled accounts cannot bind.</summary>
        private bool CheckPassword(string username, string password)
        {
            string account = username, domain = null;
            if (username.Contains("\\")) { domain = username.Split('\\')[0]; account = username.Split('\\')[1]; }
            else if (username.Contains("@")) { account = username.Split('@')[0]; domain = username.Split('@')[1]; }
            Entry domainRef = domain == null ? null : CrossRefs.FirstOrDefault(c =>
                string.Equals(c.Raw("nETBIOSName")[0], domain, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Raw("dnsRoot").FirstOrDefault(), domain, StringComparison.OrdinalIgnoreCase));
            if (domain != null && domainRef == null) return false;
            Entry user = Find(username) ?? Entries.FirstOrDefault(e =>
                e.Raw("sAMAccountName").Contains(account, StringComparer.OrdinalIgnoreCase) &&
                (domainRef == null || e.DN.EndsWith(domainRef.Raw("nCName")[0], StringComparison.OrdinalIgnoreCase)));
            if (user == null || !user.Raw("userPassword").Contains(password ?? "")) return false;
            long control;
            return !(long.TryParse(user.Raw("userAccountControl").FirstOrDefault(), out control) && (control & 2) != 0);
        }
    }

    /// <summary>A bound connection: resolves paths and runs searches.</summary>
    internal class Session
    {
        private readonly Directory m_directory;

        public Session(Directory directory)
        {
            m_directory = directory;
        }

        /// <summary>The entry a path names: LDAP://[host[:port]/][DN|RootDSE]; a bare host is its domain; GC:// is the forest.</summary>
        public Entry BaseEntry(DirectoryEntry entry)
        {
            string host, dn;
            Parse(entry.Path, out host, out dn);
            if (dn != null && dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
            {
                Entry rootDse = new Entry { DN = "" };
                string domainDN = DomainOf(host).Raw("nCName")[0];
                rootDse.Add("defaultNamingContext", domainDN);
                rootDse.Add("rootDomainNamingContext", Directory.RootDomainDN);
                rootDse.Add("configurationNamingContext", "CN=Configuration," + Directory.RootDomainDN);
                rootDse.Add("dnsHostName", host ?? DomainOf(null).Raw("dnsRoot")[0]);
                return rootDse;
            }
            return m_directory.Find(dn ?? DomainOf(host).Raw("nCName")[0]);
        }

        public IEnumerable<Entry> Search(DirectoryEntry root, string filter)
        {
            string host, dn;
            bool forest = Parse(root.Path, out host, out dn);
            string baseDN = forest && dn == null ? "" : (dn ?? DomainOf(host).Raw("nCName")[0]);
            if (m_directory.Find(baseDN) == null && baseDN.Length > 0)
            {
                throw new COMException("There is no such object on the server.", unchecked((int)0x80072030));
            }
            Filter f = Filter.Parse(filter);
            string context = NamingContextOf(baseDN);
            return m_directory.Entries.Where(e => InScope(e.DN, baseDN) && (forest || NamingContextOf(e.DN) == context) && f.Matches(e, m_directory));
        }

        /// <summary>The naming context (domain or configuration partition) an entry belongs to: a domain search stays in its domain.</summary>
        private string NamingContextOf(string dn)
        {
            return m_directory.CrossRefs.Select(c => c.Raw("nCName")[0]).Concat(new[] { "CN=Configuration," + Directory.RootDomainDN })
                .Where(nc => dn.Equals(nc, StringComparison.OrdinalIgnoreCase) || dn.EndsWith("," + nc, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(nc => nc.Length).FirstOrDefault() ?? "";
        }

        private static bool InScope(string dn, string baseDN)
        {
            return baseDN.Length == 0 || dn.Equals(baseDN, StringComparison.OrdinalIgnoreCase) || dn.EndsWith("," + baseDN, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The domain a host names (its DNS name or a name under it); otherwise the forest root domain.</summary>
        private Entry DomainOf(string host)
        {
            List<Entry> domains = m_directory.CrossRefs.ToList();
            if (host != null)
            {
                string name = host.Split(':')[0];
                Entry match = domains.OrderByDescending(c => c.Raw("dnsRoot")[0].Length).FirstOrDefault(c => c.Raw("dnsRoot").Any(d =>
                    name.Equals(d, StringComparison.OrdinalIgnoreCase) || name.EndsWith("." + d, StringComparison.OrdinalIgnoreCase)));
                if (match != null) return match;
            }
            // A host matching no dnsRoot falls back to the forest root domain here, whereas a real
            // bind to an unknown server fails with a COMException.
            return domains.First(c => c.Raw("nCName")[0].Equals(Directory.RootDomainDN, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Parse(string path, out string host, out string dn)
        {
            host = dn = null;
            bool forest = path.StartsWith("GC://", StringComparison.OrdinalIgnoreCase);
            string rest = path.Substring(path.IndexOf("://", StringComparison.Ordinal) + 3);
            int slash = rest.IndexOf('/');
            if (slash >= 0) { host = rest.Substring(0, slash); dn = rest.Substring(slash + 1); }
            else if (rest.Contains("=") || rest.Equals("RootDSE", StringComparison.OrdinalIgnoreCase)) dn = rest;
            else if (rest.Length > 0) host = rest;
            if (dn != null && dn.Length == 0) dn = null;
            return forest;
        }
    }

    /// <summary>An LDAP search filter (RFC 4515) with the Active Directory matching rules the product uses.</summary>
    internal abstract class Filter
    {
        public abstract bool Matches(Entry e, Directory d);

        public static Filter Parse(string text)
        {
            int pos = 0;
            text = text.Trim();
            if (!text.StartsWith("(")) text = "(" + text + ")";
            Filter f = ParseOne(text, ref pos);
            if (pos != text.Length) throw new ArgumentException("Invalid LDAP filter: " + text);
            return f;
        }

        private static Filter ParseOne(string s, ref int pos)
        {
            if (s[pos] != '(') throw new ArgumentException("Invalid LDAP filter: " + s);
            pos++;
            Filter result;
            char op = s[pos];
            if (op == '&' || op == '|' || op == '!')
            {
                pos++;
                List<Filter> parts = new List<Filter>();
                while (s[pos] == '(') parts.Add(ParseOne(s, ref pos));
                result = op == '&' ? new Combined(parts, true) : op == '|' ? (Filter)new Combined(parts, false) : new Not(parts.Single());
            }
            else
            {
                int end = s.IndexOf(')', pos);
                result = Item.Parse(s.Substring(pos, end - pos));
                pos = end;
            }
            if (s[pos] != ')') throw new ArgumentException("Invalid LDAP filter: " + s);
            pos++;
            return result;
        }

        private class Combined : Filter
        {
            private readonly List<Filter> m_parts;
            private readonly bool m_and;

            public Combined(List<Filter> parts, bool and) { m_parts = parts; m_and = and; }

            public override bool Matches(Entry e, Directory d)
            {
                return m_and ? m_parts.All(p => p.Matches(e, d)) : m_parts.Any(p => p.Matches(e, d));
            }
        }

        private class Not : Filter
        {
            private readonly Filter m_inner;

            public Not(Filter inner) { m_inner = inner; }

            public override bool Matches(Entry e, Directory d) { return !m_inner.Matches(e, d); }
        }

        private class Item : Filter
        {
            private const string BitAnd = "1.2.840.113556.1.4.803";
            private const string InChain = "1.2.840.113556.1.4.1941";
            private string m_attribute, m_rule, m_raw, m_value;

            public static new Item Parse(string text)
            {
                // Only = is understood: in (name>=x) the > stays in the attribute name, which no
                // entry has, so the item is false for every entry, whereas a real server compares
                // ordering; <= and ~= fare the same.
                int eq = text.IndexOf('=');
                string left = text.Substring(0, eq);
                Item item = new Item { m_raw = text.Substring(eq + 1) };
                item.m_value = Unescape(item.m_raw);
                if (left.EndsWith(":"))
                {
                    string[] parts = left.TrimEnd(':').Split(':');
                    item.m_attribute = parts[0];
                    item.m_rule = parts[1];
                }
                else item.m_attribute = left;
                return item;
            }

            public override bool Matches(Entry e, Directory d)
            {
                List<string> values = m_attribute.Equals("distinguishedName", StringComparison.OrdinalIgnoreCase) ? new List<string> { e.DN } : e.Raw(m_attribute);
                if (m_rule == BitAnd)
                {
                    long mask = long.Parse(m_value);
                    return values.Any(v => { long x; return long.TryParse(v, out x) && (x & mask) == mask; });
                }
                if (m_rule == InChain)
                {
                    return InChainOf(e, m_value, d, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                }
                if (m_raw == "*") return values.Count > 0;
                if (m_raw.Contains("*"))
                {
                    string[] pieces = m_raw.Split('*').Select(Unescape).ToArray();
                    return values.Any(v => MatchesSubstrings(v, pieces));
                }
                if (m_attribute.Equals("objectCategory", StringComparison.OrdinalIgnoreCase))
                {
                    return values.Any(v => v.Equals(m_value, StringComparison.OrdinalIgnoreCase) || v.StartsWith("CN=" + m_value + ",", StringComparison.OrdinalIgnoreCase));
                }
                // An escaped binary value such as (objectGUID=\01\02…) unescapes to control
                // characters compared with the stored GUID text, so it matches nothing here,
                // whereas Active Directory compares the GUID bytes.
                return values.Any(v => v.Equals(m_value, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>Whether e's attribute (memberOf) leads to the DN directly or through nested values.</summary>
            private bool InChainOf(Entry e, string targetDN, Directory d, HashSet<string> seen)
            {
                foreach (string dn in e.Raw(m_attribute))
                {
                    if (dn.Equals(targetDN, StringComparison.OrdinalIgnoreCase)) return true;
                    Entry next = d.Find(dn);
                    if (next != null && seen.Add(dn) && InChainOf(next, targetDN, d, seen)) return true;
                }
                return false;
            }

            private static bool MatchesSubstrings(string value, string[] pieces)
            {
                int at = 0;
                for (int i = 0; i < pieces.Length; i++)
                {
                    if (pieces[i].Length == 0) continue;
                    int found = value.IndexOf(pieces[i], at, StringComparison.OrdinalIgnoreCase);
                    if (found < 0 || (i == 0 && found != 0)) return false;
                    at = found + pieces[i].Length;
                }
                return pieces[pieces.Length - 1].Length == 0 || value.EndsWith(pieces[pieces.Length - 1], StringComparison.OrdinalIgnoreCase);
            }

            private static string Unescape(string value)
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < value.Length; i++)
                {
                    if (value[i] == '\\' && i + 2 < value.Length)
                    {
                        sb.Append((char)Convert.ToInt32(value.Substring(i + 1, 2), 16));
                        i += 2;
                    }
                    else sb.Append(value[i]);
                }
                return sb.ToString();
            }
        }
    }
}
