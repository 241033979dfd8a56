// Stand-in for System.DirectoryServices (no Active Directory here): an in-memory directory
// loaded from an LDIF file ($CALLEDOR_LDIF, default directory.ldif beside the program; sample in
// stubs/DirectoryServices/sample.ldif). Binds check the entry's userPassword; searches evaluate
// LDAP filters (& | ! = presence, * substrings, bit-and 1.2.840.113556.1.4.803 and in-chain
// 1.2.840.113556.1.4.1941); memberOf is computed from the groups' member values, directReports from manager; objectGUID is
// returned as byte[]. See README "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        public DirectoryEntry() : this(null) { }

        public DirectoryEntry(string path) : this(path, null, null) { }

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path ?? "LDAP://" + Ldap.Directory.RootDomainDN;
            Username = username;
            Password = password;
        }

        public string Path { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>The entry's attributes (RootDSE: defaultNamingContext, configurationNamingContext, rootDomainNamingContext, dnsHostName).</summary>
        public PropertyCollection Properties
        {
            // Each read binds anew; when the path names no entry, this stub yields empty values,
            // whereas the real DirectoryEntry throws a COMException on binding.
            get { return new PropertyCollection(Ldap.Directory.Bind(this).BaseEntry(this)); }
        }

        public void Dispose() { }
    }

    public class PropertyCollection
    {
        private readonly Ldap.Entry m_entry;

        internal PropertyCollection(Ldap.Entry entry)
        {
            m_entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return new PropertyValueCollection(m_entry == null ? new object[0] : m_entry.Values(propertyName)); }
        }
    }

    public class PropertyValueCollection : ReadOnlyCollectionBase
    {
        internal PropertyValueCollection(IEnumerable<object> values)
        {
            InnerList.AddRange(values.ToArray());
        }

        public object this[int index] { get { return InnerList[index]; } }

        public object Value { get { return Count == 0 ? null : Count == 1 ? InnerList[0] : InnerList.ToArray(); } }
    }

    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher() : this(new DirectoryEntry(), null) { }

        public DirectorySearcher(DirectoryEntry searchRoot, string filter)
        {
            SearchRoot = searchRoot;
            Filter = filter ?? "(objectClass=*)";
            PropertiesToLoad = new StringCollection();
        }

        public DirectoryEntry SearchRoot { get; set; }
        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; private set; }
        /// <summary>
        /// Only stored: FindAll here returns every match at once whatever its value, whereas the
        /// real searcher pages results when it is nonzero.
        /// </summary>
        public int PageSize { get; set; }

        public SearchResult FindOne()
        {
            return FindAll().Cast<SearchResult>().FirstOrDefault();
        }

        public SearchResultCollection FindAll()
        {
            Ldap.Session session = Ldap.Directory.Bind(SearchRoot);
            string[] load = PropertiesToLoad.Cast<string>().ToArray();
            return new SearchResultCollection(session.Search(SearchRoot, Filter)
                .Select(e => new SearchResult(e, load)).ToList());
        }

        public void Dispose() { }
    }

    public class SearchResult
    {
        internal SearchResult(Ldap.Entry entry, string[] propertiesToLoad)
        {
            Properties = new ResultPropertyCollection(entry, propertiesToLoad);
        }

        public ResultPropertyCollection Properties { get; private set; }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> m_results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            m_results = results;
        }

        public IEnumerator GetEnumerator() { return m_results.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> m_values =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        internal ResultPropertyCollection(Ldap.Entry entry, string[] propertiesToLoad)
        {
            IEnumerable<string> names = propertiesToLoad.Length == 0 ? entry.AttributeNames : propertiesToLoad;
            foreach (string name in names)
            {
                object[] values = entry.Values(name).ToArray();
                if (values.Length > 0) m_values[name] = new ResultPropertyValueCollection(values);
            }
        }

        /// <summary>The values of a property; empty when the entry has none.</summary>
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                ResultPropertyValueCollection values;
                return m_values.TryGetValue(name, out values) ? values : new ResultPropertyValueCollection(new object[0]);
            }
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index] { get { return InnerList[index]; } }
    }
}
