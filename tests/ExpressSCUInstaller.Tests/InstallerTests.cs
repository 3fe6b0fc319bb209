/*
 * Drives the installer under Mono against a machine that the ccs-machine script lays out again
 * before every test. A test either starts ExpressSCUInstaller.exe and checks its exit code and
 * console output, or calls single ExpressSCUInstallHelper steps and inspects the registry,
 * PropertyBag and the ADAM store folder. Parallel runs are turned off because all of this state is
 * process-wide or machine-wide.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CSI.Core;
using Microsoft.Win32;
using Symantec.CSM.Business.Shared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExpressSCUInstaller.Tests
{
    // One collection: the tests share the registry, PropertyBag and files. Each lays the machine afresh.
    public class InstallerTests
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The key whose ContentVersion value drives CompareVersions in these tests; an install
        /// writes its ExpressSCU entry under Updates\CONTENT here.
        /// </summary>
        private const string ContentKey = Uninstall + "Symantec Control Compliance Suite - R and A";
        /// <summary>
        /// UID of the shipped standard: it names the stored &lt;UID&gt;.xml file in the ADAM store
        /// and is the GUID attribute expected in CABInstallStates.xml.
        /// </summary>
        private const string StandardGuid = "4e2f7a1c-9b3d-4c58-a6e0-1d7f2b8c5a93";
        private static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string InstallDir = Path.Combine(Path.GetTempPath(), "ccs-machine");
        private static readonly string Adam = Path.Combine(Path.GetTempPath(), "adam", "localhost_50000");
        /// <summary>
        /// Single() makes the type initializer, and so every test, fail unless Config/Standard in
        /// the output folder holds exactly one file.
        /// </summary>
        private static readonly string StandardFile = Directory.GetFiles(Path.Combine(Output, "Config", "Standard")).Single();
        /// <summary>
        /// Goes five folders up from the output directory to the repository's stubs folder, so this
        /// depends on how deep the build places its output.
        /// </summary>
        private static readonly string Stubs = Path.GetFullPath(Path.Combine(Output, "..", "..", "..", "..", "..", "stubs"));

        static InstallerTests()
        {
            // Uses the Unix ':' separator; programs started by name, here or in child processes
            // such as ldifde in LDFHelper, are found in the stubs folder first.
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// The working directory is reset because ExpressSCUInstaller.exe is started by relative
        /// name, and PropertyBag is emptied because it is a process-wide singleton that the helper
        /// steps fill.
        /// </summary>
        public InstallerTests()
        {
            Directory.SetCurrentDirectory(Output);
            PropertyBag.Instance.Properties.Clear();
            Assert.Equal(0, Run("bash", "\"" + Path.Combine(Stubs, "ccs-machine") + "\" \"" + InstallDir + "\"").Item1);
        }

        private static Tuple<int, string> Run(string file, string arguments)
        {
            var start = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, because waiting first
                // could deadlock once the child fills the pipe. Standard error is neither
                // redirected nor returned.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        // The helper as the installer has it once it knows the ADAM server.
        private static ExpressSCUInstallHelper Connected()
        {
            var helper = new ExpressSCUInstallHelper();
            helper.GetInstallDir();
            helper.GetAdamServer();
            return helper;
        }

        // Sets, or with null deletes, the content version through the key name that GetCCSVersion opens: Mono keeps an
        // open key's values per name in the process.
        private static void SetContentVersion(string version)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ContentKey + @"\", true))
            {
                if (version == null)
                {
                    // DeleteValue throws when the value is absent, so a null call needs a value to
                    // have been set first.
                    key.DeleteValue("ContentVersion");
                }
                else
                {
                    key.SetValue("ContentVersion", version);
                }
            }
        }

        private static void StoreStandard(string version)
        {
            // Stores the shipped standard under the Windows container as though installed earlier.
            // The version is swapped only if the file reads exactly version="11.1.3100".
            string standard = File.ReadAllText(StandardFile);
            Directory.CreateDirectory(Path.Combine(Adam, "Standards", "Windows"));
            File.WriteAllText(Path.Combine(Adam, "Standards", "Windows", StandardGuid + ".xml"), standard.Replace("version=\"11.1.3100\"", "version=\"" + version + "\""));
        }

        [Fact]
        public void InstallerInstallsThePackageOnceThenRefuses()
        {
            // Mono resolves the relative name in the output folder set by the constructor and runs
            // the whole Main sequence.
            Tuple<int, string> run = Run("mono", "ExpressSCUInstaller.exe");
            Assert.Equal(0, run.Item1);
            Assert.Contains("'CIS Benchmark for Windows Server 2016' was installed", run.Item2);
            Assert.True(File.Exists(Path.Combine(Adam, "Standards", "Windows", StandardGuid + ".xml")));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(Adam, "TargetTypes")).Length);
            // Multiline makes ^ match at each line start, so this counts LDIF entries, one "dn:"
            // line each, in the store's directory.ldf.
            Assert.Equal(2, Regex.Matches(File.ReadAllText(Path.Combine(Adam, "directory.ldf")), "^dn:", RegexOptions.Multiline).Count);
            string cabStates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Symantec", "CSM-RA", "CABInstall", "CABInstallStates.xml");
            Assert.Equal(StandardGuid, (string)XElement.Load(cabStates).Element("CabPackage").Element("Feature").Attribute("GUID"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ContentKey + @"\Updates\CONTENT\ExpressSCU"))
            {
                Assert.Equal("CIS Benchmark for Windows Server 2016", key.GetValue("ExpressSCU_CIS_Windows_Server_2016"));
            }

            // The machine is not laid out again between runs, so the second run sees the first
            // run's results and must exit with 1.
            run = Run("mono", "ExpressSCUInstaller.exe");
            Assert.Equal(1, run.Item1);
            Assert.Contains("ExpressSCU_CIS_Windows_Server_2016 is already installed on this computer. Setup will now exit.", run.Item2);
        }

        [Fact]
        public void CompareVersionsAcceptsOnlyTheSupportedRange()
        {
            var helper = new ExpressSCUInstallHelper();
            // Per the messages, the supported range is 11.0.2000 to 11.1.4000: 11.0.1000 is below
            // it, 11.1.5000 above it, 11.0.3000 inside it, and a missing value gives false.
            SetContentVersion("11.0.1000");
            Assert.Contains("The minimum supported version for this Express Security Content Update is 11.0.2000.", Assert.Throws<StandardException>(() => helper.CompareVersions()).Message);
            SetContentVersion("11.1.5000");
            Assert.Contains("The maximum supported version for this Express Security Content Update is 11.1.4000.", Assert.Throws<StandardException>(() => helper.CompareVersions()).Message);
            SetContentVersion("11.0.3000");
            Assert.True(helper.CompareVersions());
            SetContentVersion(null);
            Assert.False(helper.CompareVersions());
        }

        [Fact]
        public void CheckIfPreRequisiteStandardInstalledUpgradesOnlyAnOlderStandard()
        {
            ExpressSCUInstallHelper helper = Connected();
            // 11.1.3000 is older than the shipped 11.1.3100, so the flag marks an upgrade; storing
            // the same version below makes the check throw.
            StoreStandard("11.1.3000");
            bool bIsUpgradeCase = false;
            helper.CheckIfPreRequisiteStandardInstalled(ref bIsUpgradeCase);
            Assert.True(bIsUpgradeCase);

            StoreStandard("11.1.3100");
            Assert.Contains("already exists", Assert.Throws<StandardException>(() => helper.CheckIfPreRequisiteStandardInstalled(ref bIsUpgradeCase)).Message);
        }

        [Fact]
        public void GetInstallDirReadsEitherRegistryViewAndRequiresTheApplicationServer()
        {
            // Removing the key outside Wow6432Node forces GetInstallDir onto the Wow6432Node copy,
            // which must then supply CSI.InstallDir.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Symantec\CCS\Reporting and Analytics");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Wow6432Node\Symantec\CCS\Reporting and Analytics"))
            {
                key.SetValue("InstallDirectory", InstallDir);
            }
            new ExpressSCUInstallHelper().GetInstallDir();
            Assert.Equal(InstallDir, PropertyBag.Instance.Properties["CSI.InstallDir"]);

            PropertyBag.Instance.Properties.Clear();
            // With the install directory still found, deleting this uninstall entry makes
            // GetInstallDir fail on its Application Server check.
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "{41B57C5B-1F75-4A8E-987C-D414152A0898}");
            Assert.Contains("Application Server installed", Assert.Throws<StandardException>(() => new ExpressSCUInstallHelper().GetInstallDir()).Message);

            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node");
            Assert.Contains("Reporting and Analytics is not installed", Assert.Throws<StandardException>(() => new ExpressSCUInstallHelper().GetInstallDir()).Message);
        }

        [Fact]
        public void GetAdamServerRequiresAppServerAdam()
        {
            // An empty appSettings gives GetAdamServer no ADAM host or port to read, and it
            // reports this as a StandardException.
            File.WriteAllText(Path.Combine(InstallDir, "Application Server", "AppserverService.exe.config"), "<configuration><appSettings /></configuration>");
            var helper = new ExpressSCUInstallHelper();
            helper.GetInstallDir();
            Assert.Contains("reading ADAM server information", Assert.Throws<StandardException>(() => helper.GetAdamServer()).Message);
        }

        [Fact]
        public void GetAppServerCredsReadsTheSecureStorage()
        {
            ExpressSCUInstallHelper helper = Connected();
            helper.GetAppServerCreds();
            Assert.Equal(File.ReadAllText(Path.Combine(Adam, "SecureStorage", "AppServerAccount")), PropertyBag.Instance.Properties["CSI.UserAccount.AppServer.UserAccount"]);
            Assert.Equal(File.ReadAllText(Path.Combine(Adam, "SecureStorage", "AppServerPassword")), PropertyBag.Instance.Properties["*CSI.UserAccount.AppServer.Password"]);
            // AppServerSecureStorage writes protected copies into AppServerConfigTemp, and this
            // check requires the folder to exist and be empty after GetAppServerCreds.
            Assert.Empty(Directory.GetFiles(Path.Combine(InstallDir, "Application Server", "AppServerConfigTemp")));

            // Deleting the store makes AdamStore.Open throw IOException, which GetAppServerCreds
            // must report with exactly this message.
            Directory.Delete(Adam, true);
            Assert.Equal("Failed to retrieve ADAM details. Setup will now exit.", Assert.Throws<StandardException>(() => helper.GetAppServerCreds()).Message);
        }

        [Fact]
        public void IsUserCCSAdminRefusesOtherUsers()
        {
            ExpressSCUInstallHelper helper = Connected();
            // InstallOnlyAmIAnAdministrator compares Environment.UserName with each line of
            // Administrators, so a file naming only another user makes IsUserCCSAdmin refuse.
            File.WriteAllText(Path.Combine(Adam, "Administrators"), "someone-else\n");
            Assert.Contains("not a Control Compliance Suite Administrator", Assert.Throws<StandardException>(() => helper.IsUserCCSAdmin()).Message);
        }

        [Fact]
        public void UpdateCABStatusFileUpdatesOrAddsTheFeature()
        {
            var helper = new ExpressSCUInstallHelper();
            string file = Path.Combine(InstallDir, "CABInstallStates.xml");
            // A Feature with the package's Name already present has its Version overwritten with
            // the shipped 11.1.3100, and no second Feature is added.
            helper.UpdateCABStatusFile(XElement.Parse("<States><CabPackage Name=\"PlatformContent\"><Feature Name=\"CIS Windows Server 2016\" Version=\"11.1.1000\" /></CabPackage></States>"), file);
            Assert.Equal("11.1.3100", (string)XElement.Load(file).Element("CabPackage").Elements("Feature").Single().Attribute("Version"));

            helper.UpdateCABStatusFile(XElement.Parse("<States><CabPackage Name=\"PlatformContent\" /></States>"), file);
            XElement feature = XElement.Load(file).Element("CabPackage").Elements("Feature").Single();
            Assert.Equal("CIS Windows Server 2016", (string)feature.Attribute("Name"));
            Assert.Equal(StandardGuid, (string)feature.Attribute("GUID"));

            string text = File.ReadAllText(StandardFile);
            // The helper reads the standard when constructed, so the file is altered only around
            // the constructor and restored in finally, even if construction throws.
            File.WriteAllText(StandardFile, text.Replace("version=\"11.1.3100\"", "version=\"11.0.3100\""));
            try
            {
                helper = new ExpressSCUInstallHelper();
            }
            finally
            {
                File.WriteAllText(StandardFile, text);
            }
            // Recording 11.0.3100 over the 11.1.3100 written above shows that Version is
            // overwritten even when the new value is lower.
            helper.UpdateCABStatusFile(XElement.Load(file), file);
            Assert.Equal("11.0.3100", (string)XElement.Load(file).Element("CabPackage").Elements("Feature").Single().Attribute("Version"));
        }

        [Fact]
        public void ImportAssetGroupsFailsAgainstAnUnreachableAdamServer()
        {
            ExpressSCUInstallHelper helper = Connected();
            Directory.Delete(Adam, true);
            // With the store gone, ImportAssetGroups reports the failure with this fixed message
            // instead of the underlying error.
            Assert.Equal("An error occurred while trying to import asset group.", Assert.Throws<StandardException>(() => helper.ImportAssetGroups()).Message);
        }
    }
}
