// Stand-in for the CCS SDK: the standard and target type adapters of the ADAM directory, and its configuration and
// authorization, working on the stand-in ADAM store. Accounts and passwords are taken as given.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CCS.Stubs;
using Symantec.CSM.Business.Shared;

namespace Symantec.CCS.Business.Standards.Adapters
{
    public class Standard
    {
        public Version Version { get; set; }
    }

    public class StandardAdapter
    {
        private readonly string adamServer;

        public StandardAdapter(string adamServer, string account, string password)
        {
            this.adamServer = adamServer;
        }

        // Stores the standard as Standards/<container>/<UID>.xml, replacing an earlier version of that UID.
        public void ImportPredefinedStandard(string container, string standardFile)
        {
            XElement standard = XElement.Load(standardFile);
            if (standard.Name != "standard" || standard.Attribute("name") == null)
            {
                throw new StandardException(standardFile + " is not a standard.");
            }
            Version.Parse((string)standard.Attribute("version"));
            Guid uid = Guid.Parse((string)standard.Element("UID"));
            string stored = Find(uid);
            if (stored != null)
            {
                File.Delete(stored);
            }
            string folder = Path.Combine(AdamStore.Open(adamServer), "Standards", container);
            Directory.CreateDirectory(folder);
            standard.Save(Path.Combine(folder, uid + ".xml"));
        }

        public bool PredefineStandardExists(Guid uid, ref string containerDN)
        {
            string stored = Find(uid);
            if (stored != null)
            {
                containerDN = "CN=" + Path.GetFileName(Path.GetDirectoryName(stored)) + ",CN=Standards";
            }
            return stored != null;
        }

        public Standard Read(string uid)
        {
            string stored = Find(new Guid(uid)) ?? throw new StandardException("The standard " + uid + " is not stored.");
            return new Standard { Version = Version.Parse((string)XElement.Load(stored).Attribute("version")) };
        }

        // The stored file of the standard with that UID, or null.
        private string Find(Guid uid)
        {
            string standards = Path.Combine(AdamStore.Open(adamServer), "Standards");
            return Directory.Exists(standards) ? Directory.GetFiles(standards, uid + ".xml", SearchOption.AllDirectories).FirstOrDefault() : null;
        }
    }

    public class TargetTypeAdapter
    {
        private readonly string adamServer;

        public TargetTypeAdapter(string adamServer, string account, string password)
        {
            this.adamServer = adamServer;
        }

        public void Import(string targetTypeFile)
        {
            XDocument targetType = XDocument.Load(targetTypeFile);
            string folder = Path.Combine(AdamStore.Open(adamServer), "TargetTypes");
            Directory.CreateDirectory(folder);
            targetType.Save(Path.Combine(folder, Path.GetFileName(targetTypeFile)));
        }
    }
}

namespace Symantec.CCS.Configuration
{
    public class Configuration
    {
        public static readonly Configuration Instance = new Configuration();

        public void LoadFromAdam(string adamServer, string account, string password)
        {
            AdamStore.Open(adamServer);
        }
    }
}

namespace Symantec.CSM.Authorization
{
    public static class Authorization
    {
        // Whether the current user is one of the store's CCS administrators.
        public static bool InstallOnlyAmIAnAdministrator(string adamServer)
        {
            return File.ReadAllLines(Path.Combine(AdamStore.Open(adamServer), "Administrators")).Contains(Environment.UserName);
        }
    }
}
