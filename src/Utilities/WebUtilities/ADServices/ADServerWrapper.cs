/*
 * Reads Active Directory with explicit credentials. It can build a map from DNS domain name to
 * NetBIOS name out of the crossRef entries under Partitions, run free LDAP or global catalog
 * searches, and enumerate one domain's OUs and computers. That enumeration numbers OUs as a nested
 * set, so every descendant of an OU falls between its LeftIndex and RightIndex, ready for
 * ADServerDataWrapper to store. ADForestAdapter reuses the crossRef search to turn one server's
 * credentials into one record per domain.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using log4net;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    /// <summary>Domain: search the server's domain. Specified: search the whole forest (global catalog).</summary>
    public enum ADServiceConnectType
    {
        Domain,
        Specified,
    }

    /// <summary>
    /// A node of the OU tree. ParentDN links it to its parent by DN, and the two indexes are filled
    /// only by EnumerateOUAndMachineByADPath.
    /// </summary>
    public class ADOrganizationalUnit
    {
        public string DN;
        public string Name;
        public string ParentDN;
        public string Guid;
        public int LeftIndex;
        public int RightIndex;
    }

    /// <summary>
    /// OuDN is the DN of whatever container holds the computer directly, which need not be an OU;
    /// it may be CN=Computers.
    /// </summary>
    public class ADComputer
    {
        public string DN;
        public string Name;
        public string OuDN;
        public string DNSHostName;
        public string OperatingSystem;
        public string Guid;
    }

    /// <summary>An Active Directory server (LDAP://server) reached with the given credentials.</summary>
    public class ADServerWrapper : IDisposable
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(ADServerWrapper));
        /// <summary>Results a page, so that a search is not cut at the server's size limit.</summary>
        private const int SearchPageSize = 1000;
        private readonly string m_host;
        private readonly string m_userName;
        private readonly string m_password;
        private readonly ADServiceConnectType m_connectType;

        public ADServerWrapper(string serverUrl, string userName, string password)
            : this(serverUrl, userName, password, ADServiceConnectType.Domain)
        {
        }

        public ADServerWrapper(string serverUrl, string userName, string password, ADServiceConnectType connectType)
        {
            string host = serverUrl.Trim();
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) host = host.Substring(scheme + 3);
            m_host = host.Split('/')[0];
            m_userName = userName;
            m_password = password;
            m_connectType = connectType;
            // Keys compare case-insensitively, as DNS names do.
            DomainNetBIOSNameMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            OuTree = new List<ADOrganizationalUnit>();
            OuComputerList = new List<ADComputer>();
        }

        /// <summary>DNS name of each domain of the forest → its NetBIOS name.</summary>
        public Dictionary<string, string> DomainNetBIOSNameMap { get; private set; }

        public List<ADOrganizationalUnit> OuTree { get; private set; }

        public List<ADComputer> OuComputerList { get; private set; }

        public bool CollectDomainName2NetBiosName()
        {
            try
            {
                using (SearchResultCollection crossRefs = FindCrossRefs())
                {
                    foreach (SearchResult crossRef in crossRefs)
                    {
                        // Each crossRef adds or overwrites the entry for its DNS root. A crossRef
                        // without dnsRoot throws, which ends the whole read with false.
                        DomainNetBIOSNameMap[crossRef.Properties["dnsRoot"][0].ToString()] = crossRef.Properties["nETBIOSName"][0].ToString();
                    }
                }
                // False means either that nothing was found or that reading failed; entries added
                // before a failure stay in the map.
                return DomainNetBIOSNameMap.Count > 0;
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("Unable to read the NetBIOS names from {0}: {1}", m_host, e.Message);
                return false;
            }
        }

        /// <summary>The entries matching the filter; null when the server cannot be searched.</summary>
        public SearchResultCollection QueryADUserObj(string filter, string[] propertiesToLoad, int pageSize)
        {
            try
            {
                // Specified searches the global catalog, which covers the whole forest but holds
                // only the attributes replicated to it; Domain searches the one host over LDAP.
                string root = (m_connectType == ADServiceConnectType.Specified ? "GC://" : "LDAP://") + m_host;
                using (DirectorySearcher searcher = new DirectorySearcher(Entry(root), filter))
                {
                    searcher.PageSize = pageSize;
                    searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                    // The caller owns the returned collection and must dispose it.
                    return searcher.FindAll();
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("Unable to search {0} with {1}: {2}", m_host, filter, e.Message);
                // Unlike the enumeration below, a failure here gives null instead of an exception.
                return null;
            }
        }

        /// <summary>
        /// Reads the domain's OUs as a nested set (the domain itself is the root) numbered from
        /// nestedSetIndex, which ends at the last number given, and the computers with their OU.
        /// </summary>
        public void EnumerateOUAndMachineByADPath(ref int nestedSetIndex)
        {
            // RootDSE gives the domain's DN, e.g. "DC=corp,DC=local". That DN becomes the root
            // unit, with an empty Guid and no parent.
            string domainDN = Entry("LDAP://" + m_host + "/RootDSE").Properties["defaultNamingContext"].Value.ToString();
            List<ADOrganizationalUnit> units = new List<ADOrganizationalUnit>
            {
                new ADOrganizationalUnit { DN = domainDN, Name = domainDN, ParentDN = null, Guid = string.Empty },
            };
            // Paging lets results beyond the server's size limit arrive in pages of
            // SearchPageSize.
            using (DirectorySearcher searcher = new DirectorySearcher(Entry("LDAP://" + m_host + "/" + domainDN), "(objectCategory=organizationalUnit)") { PageSize = SearchPageSize })
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult r in results)
                {
                    string dn = r.Properties["distinguishedName"][0].ToString();
                    // An OU's parent is its DN minus the first component:
                    // "OU=Sales,DC=corp,DC=local" has parent "DC=corp,DC=local", which matches the
                    // root unit.
                    units.Add(new ADOrganizationalUnit { DN = dn, Name = r.Properties["ou"][0].ToString(), ParentDN = ParentOf(dn), Guid = GuidOf(r) });
                }
            }
            using (DirectorySearcher searcher = new DirectorySearcher(Entry("LDAP://" + m_host + "/" + domainDN), "(objectCategory=computer)") { PageSize = SearchPageSize })
            using (SearchResultCollection results = searcher.FindAll())
            {
                foreach (SearchResult r in results)
                {
                    string dn = r.Properties["distinguishedName"][0].ToString();
                    // Computers are appended, so calling this twice on one instance keeps both
                    // runs' entries; OuTree grows the same way.
                    OuComputerList.Add(new ADComputer
                    {
                        DN = dn,
                        Name = r.Properties["cn"][0].ToString(),
                        OuDN = ParentOf(dn),
                        DNSHostName = First(r, "dNSHostName"),
                        OperatingSystem = First(r, "operatingSystem"),
                        Guid = GuidOf(r),
                    });
                }
            }
            // Numbering starts at the domain root. An OU not reachable from the root through
            // ParentDN keeps LeftIndex and RightIndex at 0.
            Number(units[0], units, ref nestedSetIndex);
            OuTree.AddRange(units);
        }

        public void Dispose()
        {
            // Dispose only clears the NetBIOS map; OuTree and OuComputerList keep their entries.
            DomainNetBIOSNameMap.Clear();
        }

        internal SearchResultCollection FindCrossRefs()
        {
            // The Partitions container under the configuration naming context holds the crossRef
            // entries; the filter keeps only those with a NetBIOS name.
            string config = Entry("LDAP://" + m_host + "/RootDSE").Properties["configurationNamingContext"].Value.ToString();
            using (DirectorySearcher searcher = new DirectorySearcher(Entry("LDAP://" + m_host + "/CN=Partitions," + config),
                                                                       "(&(objectClass=crossRef)(nETBIOSName=*))"))
            {
                searcher.PropertiesToLoad.AddRange(new[] { "dnsRoot", "nETBIOSName" });
                return searcher.FindAll();
            }
        }

        /// <summary>
        /// Depth-first numbering: a unit gets the current index, each child starts one higher, and
        /// the unit closes one past its last descendant. From 1, a root with leaf children A and B
        /// gives root 1, A 2–3, B 4–5 and root right 6, and index ends at 6.
        /// </summary>
        private static void Number(ADOrganizationalUnit unit, List<ADOrganizationalUnit> units, ref int index)
        {
            unit.LeftIndex = index;
            // Children match their parent's DN case-insensitively and are visited in DN order, so
            // the same tree is always numbered the same way.
            foreach (ADOrganizationalUnit child in units.Where(u => string.Equals(u.ParentDN, unit.DN, StringComparison.OrdinalIgnoreCase)).OrderBy(u => u.DN))
            {
                index++;
                Number(child, units, ref index);
            }
            unit.RightIndex = ++index;
        }

        private DirectoryEntry Entry(string path)
        {
            return new DirectoryEntry(path, m_userName, m_password);
        }

        private static string ParentOf(string dn)
        {
            // Cuts at the first comma; a DN with no comma gives IndexOf -1, so the whole DN is
            // returned.
            return dn.Substring(dn.IndexOf(',') + 1);
        }

        private static string First(SearchResult r, string name)
        {
            return r.Properties[name].Count > 0 ? r.Properties[name][0].ToString() : null;
        }

        private static string GuidOf(SearchResult r)
        {
            // objectGUID arrives as 16 raw bytes, which the Guid constructor reads; the text is
            // upper-case with hyphens.
            return new Guid((byte[])r.Properties["objectGUID"][0]).ToString().ToUpper();
        }
    }

    /// <summary>The domains of a forest, each as a server record (SERVERURL, USERNAME, PASSWORD).</summary>
    public class ADForestAdapter
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(ADForestAdapter));
        private readonly Dictionary<string, string> m_adConnectInfo;

        /// <summary>
        /// The map must hold SERVERURL, USERNAME and PASSWORD, which are read as given.
        /// </summary>
        public ADForestAdapter(Dictionary<string, string> adConnectInfo)
        {
            m_adConnectInfo = adConnectInfo;
        }

        /// <summary>One record a domain; empty when the forest cannot be read (e.g. wrong credentials).</summary>
        public List<Dictionary<string, string>> GetAllServersInForest()
        {
            List<Dictionary<string, string>> servers = new List<Dictionary<string, string>>();
            try
            {
                using (ADServerWrapper server = new ADServerWrapper(m_adConnectInfo["SERVERURL"], m_adConnectInfo["USERNAME"], m_adConnectInfo["PASSWORD"]))
                {
                    using (SearchResultCollection crossRefs = server.FindCrossRefs())
                    {
                        foreach (SearchResult crossRef in crossRefs)
                        {
                            servers.Add(new Dictionary<string, string>
                            {
                                { "SERVERURL", crossRef.Properties["dnsRoot"][0].ToString() },
                                { "USERNAME", m_adConnectInfo["USERNAME"] },
                                { "PASSWORD", m_adConnectInfo["PASSWORD"] },
                            });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and any records gathered before the failure are still
                // returned.
                m_log.ErrorFormat("Unable to read the domains of the forest of {0}: {1}", m_adConnectInfo["SERVERURL"], e.Message);
            }
            return servers;
        }
    }
}
