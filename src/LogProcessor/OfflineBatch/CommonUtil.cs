/*
 * Plain data holders: Node keeps a visited flag, a name and dnMe and dnManager strings, and
 * UserAccount keeps name, mail and category; every string starts empty.
 */
using System.Management;


namespace AlmeZo.CALLEDOR.LogProcessor.OfflineBatch
{
    public class Node
    {
        public bool isVisited;
        public string name = string.Empty;
        public string dnMe = string.Empty;
        public string dnManager = string.Empty;
        public Node() { }
    }

    public class UserAccount
    {
        public string name = string.Empty;
        public string mail = string.Empty;
        public string category = string.Empty;

        public UserAccount()
        {
        }
    }
}
