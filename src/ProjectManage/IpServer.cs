using System;

namespace Ax.ProjectManage
{
    /// <summary>
    /// Pairs an IP string with a count; its ordering uses only the count, so sorting a list of
    /// these puts lower counts first.
    /// </summary>
    public class IpServer : IComparable
    {
        private string _ip;
        private int _count;
        /// <summary>
        /// Only code in this assembly can construct it, and no public setter exists afterward.
        /// </summary>
        internal IpServer(string IP,int count)
        {
            this.SetIp(IP);
            this.SetCount(count);
        }
        public string IP
        {
            get { return _ip; }
        }
        private void SetIp(string value)
        {
            _ip = value;
        }
        public int Count
        {
            get { return _count; }
        }
        private void SetCount(int value)
        {
            _count = value;
        }
        public int CompareTo(object obj)
        {
            if (obj is IpServer)
            {
                IpServer ipServer = obj as IpServer;
                // Ties on Count return 0 even when IPs differ, e.g. counts 3 and 5 give a negative
                // result.
                return this.Count.CompareTo(ipServer.Count);
            }
            else
            {
                // Null or any non-IpServer object compares as equal rather than throwing.
                return 0;
            }
        }
    }
}
