// Stand-in for the CCS SDK: the ADAM directory server, one folder per server, <temp>/adam/<host>_<port>.
using System.IO;

namespace CCS.Stubs
{
    internal static class AdamStore
    {
        // The folder of the ADAM server "host:port"; a server whose folder is missing is unreachable.
        public static string Open(string adamServer)
        {
            string store = Path.Combine(Path.GetTempPath(), "adam", adamServer.Replace(':', '_'));
            if (!Directory.Exists(store))
            {
                throw new IOException("The ADAM server " + adamServer + " is unreachable.");
            }
            return store;
        }
    }
}
