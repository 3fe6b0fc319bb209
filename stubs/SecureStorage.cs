// Stand-in for the CCS SDK: ADAM secure storage and the Application Server's InfraBridge/SecureStorage service,
// which reads the Application Server's own credential from the stand-in ADAM store.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CCS.Stubs;
using CSI.Core;
using Symantec.CSM.SecureStorage;

namespace Symantec.CSM.SecureStorage
{
    public static class WellKnownCredentials
    {
        public const string AppServerAccount = "AppServerAccount";
        public const string AppServerPassword = "AppServerPassword";
    }

    public interface ISecureStorage
    {
        void StoreAppServerCredentialToFiles();
    }

    public class ADAMSecureStorage
    {
        private readonly string adamServer;

        public ADAMSecureStorage(string adamServer, string account, string password)
        {
            this.adamServer = adamServer;
        }

        // The encoding in which the secure storage writes credential files.
        public Encoding GetAppServerEncoding()
        {
            AdamStore.Open(adamServer);
            return Encoding.UTF8;
        }
    }

    public static class TempSecureStorage
    {
        public static byte[] Get(string file)
        {
            return ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        }
    }

    // The Application Server's secure storage service: writes its credential, protected, to its own temp folder.
    internal class AppServerSecureStorage : ISecureStorage
    {
        public void StoreAppServerCredentialToFiles()
        {
            var properties = PropertyBag.Instance.Properties;
            string store = AdamStore.Open(properties["CSI.ADAM.MachineName"] + ":" + properties["CSI.ADAM.LDAPPort"]);
            string folder = Path.Combine(properties["CSI.InstallDir"], "Application Server", "AppServerConfigTemp");
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { WellKnownCredentials.AppServerAccount, WellKnownCredentials.AppServerPassword })
            {
                byte[] value = File.ReadAllBytes(Path.Combine(store, "SecureStorage", name));
                File.WriteAllBytes(Path.Combine(folder, name), ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser));
            }
        }
    }
}

namespace Symantec.Interfaces.AppServer.JobManagement
{
    public static class ServiceFactory
    {
        public static SecureChannelFactory<T> GetFactory<T>(string serviceName)
        {
            if (serviceName != "InfraBridge/SecureStorage")
            {
                throw new ArgumentException("The Application Server has no service " + serviceName + ".");
            }
            return new SecureChannelFactory<T>();
        }
    }

    public class SecureChannelFactory<T> : IDisposable
    {
        public T Create()
        {
            return (T)(object)new AppServerSecureStorage();
        }

        public void Dispose()
        {
        }
    }
}
