/*
 * Runs the checks and steps for installing an express security content update. It reads its own
 * config and the bundled standard file, and verifies the machine, the user and the installed
 * content version. It then finds the ADAM server and the App Server credentials, imports target
 * types, the standard and asset groups, and records the install in the CAB state file and the
 * registry. The constructor loads the config and the standard's GUID, version and name, and later
 * methods depend on those fields. GetInstallDir puts CSI.InstallDir into the shared PropertyBag,
 * which GetAdamServer and GetAppServerCreds read, so it must run before them. GetAdamServer fills
 * str_ADAMServer, which the import, prerequisite and admin checks pass on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Symantec.CCS.Business.Standards.Adapters;
using System.Reflection;
using CSI.Core;
using Symantec.CSM.Business.Shared;
using System.Security.AccessControl;
using Symantec.Logging;
using System.Xml;
using Microsoft.Win32;
using Symantec.CSM.SecureStorage;
using Symantec.CCS.Configuration;
using Symantec.Interfaces.AppServer.JobManagement;
using Symantec.CSM.Authorization;
using System.Xml.Linq;

namespace ExpressSCUInstaller
{
    public class ExpressSCUInstallHelper
    {
        /// <summary>
        /// Static, so every instance writes under the same logger category.
        /// </summary>
        private static Symantec.Logging.ICategoryLogger Log = LogSingleton.Instance["ExpressSCUInstallHelper"];
        /// <summary>
        /// Relative path that GetCSIPropertiesFromAppServerConfig combines with CSI.InstallDir to
        /// find the App Server config.
        /// </summary>
        private const string AppServerConfigFilePath = @"Application Server\AppserverService.exe.config";
        /// <summary>
        /// Folder under the install directory where secure storage writes the credential files that
        /// GetAppServerCredsFromADAMSecureStorageUsingWCF reads back and deletes.
        /// </summary>
        private const string AppServerConfigTempFolder = @"Application Server/AppServerConfigTemp";
        /// <summary>
        /// str_ADAMServer holds "host:port" text from the App Server config. The account and
        /// password fields are passed with it to each adapter and to LoadFromAdam.
        /// </summary>
        private string str_ADAMServer = null, str_appServerAccount = null, str_appServerAccountPassword = null;
        /// <summary>
        /// Returns the name read from the standard file's root element by the constructor.
        /// </summary>
        public  string StandardName
        {
            get{
                return strStandardName;
            }
        }
        /// <summary>
        /// These four bounds are overwritten by ReadExpressSCUInstallConfig. Version.TryParse sets
        /// its out value to null when the text does not parse, so these initial values do not
        /// survive a bad config entry.
        /// </summary>
        Version vMinimumEnzoVersion = new Version();
        Version vMinimumSpyderVersion = new Version();
        Version vMaximumSpyderVersion = new Version();
        Version vMaximumEnzoVersion = new Version();

        /// <summary>
        /// str_standardContainerDN is filled by reference in PredefineStandardExists during
        /// CheckIfPreRequisiteStandardInstalled.
        /// </summary>
        string strStandardName, str_standardContainerDN = "";
        /// <summary>
        /// GUID of the bundled standard, taken from its UID element. It is used to look up the
        /// installed copy and is written as the feature GUID in the CAB state file.
        /// </summary>
        Guid gStandardGuid;
        /// <summary>
        /// vStandardVersion comes from the bundled standard file. vInstalledCCSVersion is replaced
        /// by CompareVersions with the registry content version, which may be null.
        /// </summary>
        Version vStandardVersion, vInstalledCCSVersion = new Version();
        /// <summary>
        /// Feature name and its two per-release versions from the config's Feature element.
        /// UpdateCABStatusFile writes them into the CAB state file.
        /// </summary>
        string stdFeatureName;
        Version stdFeatureEnzoVersion;
        Version stdFeatureSpyderVersion;
        /// <summary>
        /// Container name passed to ImportPredefinedStandard, taken from the Feature element's
        /// platform attribute.
        /// </summary>
        string strStandardPlatform = null;
        /// <summary>
        /// Used as the registry value name that marks this update as installed, both when writing
        /// and when checking.
        /// </summary>
        string strExpressSCUName = null;

        /// <summary>
        /// Both calls read files relative to the process working directory. A missing or malformed
        /// config or standard file therefore throws from the constructor, and no helper is created.
        /// </summary>
        public ExpressSCUInstallHelper()
        {
            ReadExpressSCUInstallConfig();
            GetInformationAboutStandardToBeInstalled();
        }

        //checks whether this express SCU has already been installed
        public void CheckIfInstallingExpressSCUInstalled()
        {
            Log.Verbose("\nENTERING CheckIfInstallingExpressSCUInstalled");
            // Same key that AddRegistryKeyForExpressInstall writes. A value named after this
            // update means it was installed before.
            string strRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Symantec Control Compliance Suite - R and A\Updates\CONTENT\ExpressSCU";
            Log.Verbose("CheckIfInstallingExpressSCUInstalled : Reading Registry for Express Install");
            // Read_Registry_Key returns null both when the key is missing and when the value is
            // absent, so either case counts as not installed.
            string registryKeyValue = Read_Registry_Key(strRegKey,strExpressSCUName);
            if (registryKeyValue != null)
            {
                    Log.Verbose("CheckIfInstallingExpressSCUInstalled : The registry key for installing Express SCU exists, which means this express scu is already installed.Exiting..");
                    string strErrMessage = "The Express Security Content Update - " + strExpressSCUName + " is already installed on this computer. Setup will now exit.";
                    throw new StandardException(strErrMessage);
            }
            Log.Verbose("Registry Key is not present, hence installing Express SCU is not installed");
            Log.Verbose("\nEXITING CheckIfInstallingExpressSCUInstalled");
        }

        /// <summary>
        /// Imports every target type file first, then the standard, then the asset groups. Target
        /// type errors are only logged, while a standard or asset group failure stops setup with a
        /// StandardException.
        /// </summary>
        public void ImportStandard()
        {
            Log.Verbose("\nENTERING ImportStandard");
            Log.Verbose("Get Standard Adapter to import Pre-Defined Standard");
            StandardAdapter adapter = new StandardAdapter(str_ADAMServer,str_appServerAccount, str_appServerAccountPassword);           
            //First import the target types.
            Log.Verbose("Importing targettypes");
            TargetTypeAdapter targetTypeAdapter = new TargetTypeAdapter(str_ADAMServer, str_appServerAccount, str_appServerAccountPassword);
            string[] targetTypeFileNames = null;
            Log.Verbose("Before getting targettypes files location");
            // Built from the executing assembly's folder rather than the working directory.
            // Path.GetDirectoryName drops the trailing *.xml, so GetFiles below returns every file
            // in the folder whatever its extension.
            string strTargetTypeFileLoc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Config/TargetTypes/*.xml";

            Log.Verbose("Targettype log files location is : " + strTargetTypeFileLoc);
            targetTypeFileNames = Directory.GetFiles(Path.GetDirectoryName(strTargetTypeFileLoc));

            Log.Verbose("After getting targettypes files : " + targetTypeFileNames.Length);

            //Import targettypes.
            foreach (var targetType in targetTypeFileNames)
            {
                Log.Verbose("Before Importing " + targetType);
                try
                {
                    targetTypeAdapter.Import(targetType);
                    Log.Verbose("After Importing " + targetType);
                }
                catch (Exception ex)
                {
                    Log.Verbose("Error while installing targettype with filename: " + targetType + ". Exception message is: " + ex.Message);
                }
            }
            Log.Verbose("Done importing target types");
            
            Log.Verbose("Using Standard Adapter to import Pre-Defined Standard in Container " + strStandardPlatform);

            string[] standardFileNames = null;
            string strTargetStandardFileLoc = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"/Config/Standard/*.xml";

            // Only the first entry returned by GetFiles is imported. An empty folder makes
            // standardFileNames[0] throw IndexOutOfRangeException on the next line, before the try
            // below.
            standardFileNames = Directory.GetFiles(Path.GetDirectoryName(strTargetStandardFileLoc));

            Log.Verbose("The standard file that is going to import is : {0}", standardFileNames[0]);
            
            try
            {
                // The original exception text goes only to the log. The caller sees a generic
                // StandardException.
                adapter.ImportPredefinedStandard(strStandardPlatform, standardFileNames[0]);
            }
            catch (Exception ex)
            {
                Log.Verbose("An error occurred while importing the standard. Setup will now exit.\n" + ex.Message);
                string strMessage = "An error occurred while importing the standard. Setup will now exit.";
                throw new StandardException(strMessage);
            }
            Log.Verbose("Done importing standard.");
            Log.Verbose("Importing AssetGroups");

            //Import Asset Groups
            ImportAssetGroups();
            Log.Verbose("Done Importing AssetGroups");
            Log.Verbose("\nEXITING ImportStandard");
        }

        //check if the user running the system is a local admin
        public void CheckIfCurrentUserIsLocalAdmin()
        {
            // IsInRole checks the current process token, so under User Account Control a
            // non-elevated administrator is reported as not an administrator.
            Log.Verbose("Entering CheckIfCurrentUserIsLocalAdmin");
            bool IsAdmin = true;
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            IsAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (!IsAdmin)
            {
                Log.Verbose("Exiting CheckIfCurrentUserIsLocalAdmin");
                throw new StandardException("The current logged-in user is not a local administrator on this computer. Setup will now exit.");
            }
            Log.Verbose("Exiting CheckIfCurrentUserIsLocalAdmin");
        }

        /// <summary>
        /// Runs the LDF import against the ADAM server. Any failure becomes a StandardException.
        /// Because ImportStandard calls this last, the standard is already imported when this step
        /// fails.
        /// </summary>
        public void ImportAssetGroups()
        {
            Log.Verbose("Entering ImportAssetGroups");
            try
            {
                LDFHelper helper = new LDFHelper();
                Log.Verbose("ImportAssetGroups : RunLDFFile");
                helper.RunLDFFile(str_ADAMServer);
            }
            catch (Exception ex)
            {
                Log.Verbose("ImportAssetGroups :  Caught an exception while trying to RUNLDFFile\n" + ex.Message);
                string strErrMessage = "An error occurred while trying to import asset group.";
                throw new StandardException(strErrMessage);
            }
            Log.Verbose("Exiting ImportAssetGroups");
        }

        /// <summary>
        /// A false result from GetCabPackageStatesManifest is only logged and the path is still
        /// set. XElement.Load then throws for a missing file, and that exception leaves this method
        /// without being wrapped.
        /// </summary>
        public void AddEntryInCabInstallStates()
        {
            Log.Verbose("Entering AddEntryInCabInstallStates");
            XElement xCabPkgStates;
            string strCabPkgStatesManifest = null;
            if (!GetCabPackageStatesManifest(ref strCabPkgStatesManifest))
            {
                Log.Verbose("AddEntryInCabInstallStates : Caught an exception while reading the cab package states manifest file");
            }
            Log.Verbose("AddEntryInCabInstallStates : Reading the CABInstallState file");
            Log.Verbose("AddEntryInCabInstallStates : Status file name: {0}", strCabPkgStatesManifest);
            xCabPkgStates = XElement.Load(strCabPkgStatesManifest);
            Log.Verbose("AddEntryInCabInstallStates : Calling UpdateCABStatusFile");
            UpdateCABStatusFile(xCabPkgStates, strCabPkgStatesManifest);
            Log.Verbose("Exiting AddEntryInCabInstallStates");
        }

        /// <summary>
        /// Finds the CabPackage named PlatformContent and either updates the Version of the Feature
        /// whose Name matches stdFeatureName or appends a new Feature. The file is saved after
        /// either change. Any exception, such as an element without a Name attribute, is only
        /// logged, so the install continues without the entry.
        /// </summary>
        public void UpdateCABStatusFile(XElement cabPackageStates, string cabPkgStatesManifest)
        {
            Log.Verbose("Entering UpdateCABStatusFile");
            string strPlatformContentCabPkg = "PlatformContent";
            try
            {
                Version stdFeatureVersion = vStandardVersion.ToString().StartsWith("11.1") ? stdFeatureSpyderVersion : stdFeatureEnzoVersion;
                foreach (XElement cabPackage in cabPackageStates.Elements("CabPackage"))
                {
                    if (strPlatformContentCabPkg.Equals(cabPackage.Attribute("Name").Value))
                    {
                        bool bIsFeaturePresent = false;
                        foreach (XElement feature in cabPackage.Elements("Feature"))
                        {
                            if (stdFeatureName.Equals(feature.Attribute("Name").Value))
                            {
                                Log.Verbose("UpdateCABStatusFile : Found the feature tree");
                                // SetAttributeValue writes the string form of the Version object.
                                feature.SetAttributeValue("Version", stdFeatureVersion);
                                cabPackageStates.Save(cabPkgStatesManifest);
                                bIsFeaturePresent = true;
                                break;
                            }
                        }
                        // If no CabPackage is named PlatformContent, neither branch runs and the
                        // file is left unchanged.
                        if (!bIsFeaturePresent)
                        {
                            Log.Verbose("UpdateCABStatusFile : Feature not found, hence adding the feature in the file");
                            XElement xNewFeature = new XElement("Feature");
                            xNewFeature.SetAttributeValue("Name", stdFeatureName);
                            xNewFeature.SetAttributeValue("Version", stdFeatureVersion);
                            xNewFeature.SetAttributeValue("GUID", gStandardGuid.ToString());
                            cabPackage.Add(xNewFeature);
                            cabPackageStates.Save(cabPkgStatesManifest);
                            Log.Verbose("UpdateCABStatusFile : Done adding the feature in the file");
                        }
                    }
                }
            } catch (Exception ex)
            {
                Log.Verbose(ex.Message);
                Log.Verbose("UpdateCABStatusFile : Exception occured while trying in UpdateCABStatusFile");
            }
            Log.Verbose("Exiting UpdateCABStatusFile");
        }
        
        /// <summary>
        /// The ref parameter gets the full path even when the file is absent. The return value
        /// tells only whether it exists, and false is also returned if building the path throws.
        /// </summary>
        public bool GetCabPackageStatesManifest(ref string cabPkgStatesManifest)
        {
            Log.Verbose("Entering GetCabPackageStatesManifest");
            bool bIsCabPkgStatesPresent = false;
            cabPkgStatesManifest = null;
            try
            {
                string strCCSCommonFolderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                cabPkgStatesManifest = strCCSCommonFolderPath + @"/Symantec/CSM-RA/CABInstall/CABInstallStates.xml";
                Log.Verbose("ExpressSCUInstaller: Checking if the CabInstallStatesIsPresent");
                if (File.Exists(cabPkgStatesManifest))
                {
                    bIsCabPkgStatesPresent = true;
                    Log.Verbose("Cab package states manifest:" + cabPkgStatesManifest);
                }
            }
            catch (Exception)
            {
                Log.Verbose("GetCabPackageStatesManifest : Error while checking for cab package states manifest existence.");
            }
            Log.Verbose("Exiting GetCabPackageStatesManifest");
            return bIsCabPkgStatesPresent;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it. The value name is the update name and its data
        /// is the standard name, which is the marker CheckIfInstallingExpressSCUInstalled looks
        /// for. Writing under HKEY_LOCAL_MACHINE needs administrative rights, and a failure here is
        /// only logged.
        /// </summary>
        public void AddRegistryKeyForExpressInstall()
        {
            Log.Verbose("Entering AddRegistryKeyForExpressInstall");
            string strRegKey = null;
            RegistryKey key = null;
            Log.Verbose("AddRegistryKeyForExpressInstall : Looking to see if the ExpressSCU key is present");
            strRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Symantec Control Compliance Suite - R and A\Updates\CONTENT\ExpressSCU";
            try
            {
                key = Registry.LocalMachine.CreateSubKey(strRegKey);
                key.SetValue(strExpressSCUName, strStandardName, RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Log.Verbose("Caught and exception while creating registry entry post ExpressSCU installation");
                Log.Verbose(ex.Message);
            }
            if (key != null)
            {
                key.Close();
            }
            Log.Verbose("Exiting AddRegistryKeyForExpressInstall");
        }

        /// <summary>
        /// A missing key makes OpenSubKey return null, so GetValue throws and the catch returns
        /// null. A missing value also yields null, and a non-string value fails the cast and yields
        /// null. Without registry redirection being disabled, a 32-bit process reads the
        /// Wow6432Node view.
        /// </summary>
        private string Read_Registry_Key(string strRegKey, string strValueName)
        {
            Log.Verbose("Entering  Read_Registry_Key");
            //Reads the given value of the given key under HKEY_LOCAL_MACHINE.
            string strValue = "";
            try
            {
                RegistryKey oKey = Registry.LocalMachine.OpenSubKey(strRegKey);
                strValue = (string)oKey.GetValue(strValueName);
                Log.Verbose("Exiting Read_Registry_Key");
                return strValue;
            }
            catch (Exception)
            {
                Log.Verbose("Caught an exception : Exiting Read_Registry_Key");
                return null;
            }
        }

        /// <summary>
        /// Gets the CCS installation directory by reading registry key
        /// Also, checks whether AppServer is installed
        /// </summary>
        /// <returns></returns>
        public bool GetInstallDir()
        {
            Log.Verbose("Entering GetInstallDir");
            string strCCSInstallDir = null;
            try
            {
                // The throw expression turns a null value into an exception so that the fallback
                // below also runs when the value is missing, not only when reading fails.
                strCCSInstallDir = Read_Registry_Key(@"SOFTWARE\Symantec\CCS\Reporting and Analytics", "InstallDirectory") ?? throw new KeyNotFoundException("InstallDirectory");
            }
            catch (Exception)
            {
                string str64BitCCSInstalledDirKey = null;
                try
                {
                    Log.Verbose("GetInstallDir : Checking if the 64 bit key is present for CCS");
                    str64BitCCSInstalledDirKey = @"SOFTWARE\Wow6432Node\Symantec\CCS\Reporting and Analytics";
                    // Second and last attempt. Failing here stops setup with a StandardException.
                    strCCSInstallDir = Read_Registry_Key(str64BitCCSInstalledDirKey, "InstallDirectory") ?? throw new KeyNotFoundException("InstallDirectory");
                }
                catch (Exception ex)
                {
                    Log.Verbose("GetInstallDir : Caught an exception, CCS is not installed on this box\n" + ex.Message);
                    string strMessage = "Symantec Control Compliance Suite - Reporting and Analytics is not installed on this computer. Please install Symantec Control Compliance Suite - Reporting and Analytics 11.0 or later, and try again. Setup will now exit.";
                    throw new StandardException(strMessage);
                }
            }
            // If CCS is installed, get CCS installation directory
            Log.Verbose("GetInstallDir : The install dir for CCS is : ", strCCSInstallDir);

            //Adding the CCS installation directory path to the CSI property bag
            PropertyBag.Instance.Properties.Add("CSI.InstallDir", strCCSInstallDir);

            // Check whether AppServer is installed

            bool bIsAppSrvInstalled = true;
            string strErrMessage = null;

            try
            {
                // Only the existence of this Uninstall key is checked. None of its values are
                // read.
                string strRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{41B57C5B-1F75-4A8E-987C-D414152A0898}";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(strRegKey);
                // If AppServer registry key doesnt exist, AppServer is not installed
                if (key == null)
                {
                    bIsAppSrvInstalled = false;
                }
            }
            catch (Exception ex)
            {
                bIsAppSrvInstalled = false;
                strErrMessage = ex.Message;
                Log.Verbose("GetInstallDir : Error ocurred when reading the CCS version: " + strErrMessage + "\n Stack Trace: " + ex.StackTrace);
            }
            // Both a missing key and an exception while reading it lead here and stop setup.
            if (!bIsAppSrvInstalled)
            {
                Log.Verbose("GetInstallDir  : Application Server is not installed on this machine.Exiting...");
                string strMessage = "You can install this update only on the computer having Symantec Control Compliance Suite Application Server installed. Setup will not exit.";
                throw new StandardException(strMessage);
            }
            Log.Verbose("\nEXITING: GetInstallDir");
            // The method returns true or throws. It never returns false.
            return true;
        }

        /// <summary>
        /// Every SelectSingleNode result and attribute is dereferenced directly, so a missing
        /// element or attribute throws NullReferenceException out of the constructor. The element
        /// names spelled "Mininum" must appear that way in the config file.
        /// </summary>
        public void ReadExpressSCUInstallConfig()
        {
            Log.Verbose("\n Entering: ReadExpressSCUInstallConfig");
            XmlDocument configinfo = new XmlDocument();
            configinfo.Load(".\\Config\\ExpressSCUInstall.config");

            Log.Verbose("Logging Configuration information:");
            XmlNode eNode = configinfo.SelectSingleNode("/configuration/Config/MininumEnzoVersion");
            string strMinimumEnzoVersion = eNode.Attributes["version"].Value;
            // If the text does not parse, TryParse sets the field to null rather than leaving the
            // earlier value.
            Version.TryParse(strMinimumEnzoVersion, out vMinimumEnzoVersion);
            Log.Verbose("Minimum Enzo Version for Express Scu is : {0}", strMinimumEnzoVersion);

            XmlNode sNode = configinfo.SelectSingleNode("/configuration/Config/MininumSpyderVersion");
            string strMinimumSpyderVersion = sNode.Attributes["version"].Value;
            Version.TryParse(strMinimumSpyderVersion, out vMinimumSpyderVersion);
            Log.Verbose("Minimum Spyder Version for Express SCU is: {0}", strMinimumSpyderVersion);

            XmlNode eMaxNode = configinfo.SelectSingleNode("/configuration/Config/MaximumEnzoVersion");
            string strMaximumEnzoVersion = eMaxNode.Attributes["version"].Value;
            Version.TryParse(strMaximumEnzoVersion, out vMaximumEnzoVersion);
            Log.Verbose("MaximumEnzo Version for Express SCU: {0}", strMaximumEnzoVersion);

            XmlNode sMaxNode = configinfo.SelectSingleNode("/configuration/Config/MaximumSpyderVersion");
            string strMaximumSpyderVersion = sMaxNode.Attributes["version"].Value;
            Version.TryParse(strMaximumSpyderVersion, out vMaximumSpyderVersion);
            Log.Verbose("Maximum Spyder version for Express SCU is {0}: ", strMaximumSpyderVersion);

            // The Feature element supplies the feature name, its Enzo and Spyder versions and the
            // target container for the standard import.
            XmlNode fNode = configinfo.SelectSingleNode("/configuration/Feature");
            stdFeatureName = fNode.Attributes["name"].Value;
            Log.Verbose("Express SCU Feature Name : {0}",  stdFeatureName);

            string strEnzoVersion = fNode.Attributes["Enzoversion"].Value;
            Version.TryParse(strEnzoVersion, out stdFeatureEnzoVersion);
            Log.Verbose("Feature Enzo Version for ExpressSCU : {0}", strEnzoVersion);

            string strFeatureSpyderVersion = fNode.Attributes["Spyderversion"].Value;
            Version.TryParse(strFeatureSpyderVersion, out stdFeatureSpyderVersion);
            Log.Verbose("Feature Spyder Version for ExpressSCU : {0}", strFeatureSpyderVersion);

            strStandardPlatform = fNode.Attributes["platform"].Value;
            Log.Verbose("The standard is to imported in container : {0}", strStandardPlatform);

            // The ExpressSCU element's name is the registry marker name used by the install check
            // and by AddRegistryKeyForExpressInstall.
            XmlNode eSCUNode = configinfo.SelectSingleNode("/configuration/ExpressSCU");
            strExpressSCUName = eSCUNode.Attributes["name"].Value;
            Log.Verbose("The installing Express SCU name is : {0}", strExpressSCUName);

            Log.Verbose("\n Exiting: ReadExpressSCUInstallConfig");
        }

        /// <summary>
        /// Returns null when the Uninstall key or its ContentVersion value is missing. The Version
        /// constructor throws if the stored text is not a valid version. RegistryView.Default
        /// follows the bitness of the process.
        /// </summary>
        public Version GetCCSVersion()
        {
            Log.Verbose("ExpressSCU: GetCCSVersion: Get CCS Content version");

            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
            RegistryKey rkAppPath = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Symantec Control Compliance Suite - R and A\");
            if (rkAppPath != null)
            {
                string strContentVersion = (string)rkAppPath.GetValue("ContentVersion");
                if (strContentVersion != null)
                {
                    Log.Verbose("ExpressSCU:GetCCSVersion: Content installed version is :" + strContentVersion);

                    return new Version(strContentVersion);
                }
            }
            Log.Verbose("\n Entering: GetCCSVersion");
            return null;
        }

        public bool CompareVersions()
        {
            bool bMoveForward = false;
            vInstalledCCSVersion = GetCCSVersion();

            if (vInstalledCCSVersion != null)
            {
                string strInstalledCCSVersion = vInstalledCCSVersion.ToString();
                if (strInstalledCCSVersion.StartsWith("11.0")) //Enzo Version
                {
                    // Version.CompareTo counts a missing component as lower, so an installed 11.0
                    // compares below a bound of 11.0.0.
                    if (vInstalledCCSVersion.CompareTo(vMinimumEnzoVersion) >= 0)
                    {
                        if (vInstalledCCSVersion.CompareTo(vMaximumEnzoVersion) <= 0)
                        {
                            bMoveForward = true;
                        }
                        else
                        {
                            string strMaxVersionError = "A later version of Security Content Update " + vInstalledCCSVersion.ToString() + " is installed on this computer. The maximum supported version for this Express Security Content Update is " + vMaximumEnzoVersion.ToString() + ". Setup will now exit.";
                            throw new StandardException(strMaxVersionError);

                        }
                    }
                    else
                    {
                        string strMinVersionError = "An earlier version of Security Content Update " + vInstalledCCSVersion.ToString() + " is installed on this computer. The minimum supported version for this Express Security Content Update is " + vMinimumEnzoVersion.ToString() + ". Setup will now exit.";
                        throw new StandardException(strMinVersionError);

                    }
                }
                else if (strInstalledCCSVersion.StartsWith("11.1"))  //Spyder
                {
                    if (vInstalledCCSVersion.CompareTo(vMinimumSpyderVersion) >= 0)
                    {
                        if (vInstalledCCSVersion.CompareTo(vMaximumSpyderVersion) <= 0)
                        {
                            bMoveForward = true;
                        }
                        else
                        {
                            string strMaxVersionError = "A later version of Security Content Update " + vInstalledCCSVersion.ToString() + " is installed on this computer. The maximum supported version for this Express Security Content Update is " + vMaximumSpyderVersion.ToString() + ". Setup will now exit.";
                            throw new StandardException(strMaxVersionError);

                        }
                    }
                    else
                    {
                        string strMinVersionError = "An earlier version of Security Content Update " + vInstalledCCSVersion.ToString() + " is installed on this computer. The minimum supported version for this Express Security Content Update is " + vMinimumSpyderVersion.ToString() + ". Setup will now exit.";
                        throw new StandardException(strMinVersionError);
                    }
                }
            }
            return bMoveForward;
        }


        //gets all the CCS credenitals
        public void GetAppServerCreds()
        {            
            // Needs CSI.InstallDir from GetInstallDir and str_ADAMServer from GetAdamServer,
            // because both are read by the method it delegates to.
            GetAppServerCredsFromADAMSecureStorageUsingWCF();
        }

        //gets the CCSAdams server
        public void GetAdamServer()
        {            
            // Must run after GetInstallDir, since it reads CSI.InstallDir from the PropertyBag.
            GetCSIPropertiesFromAppServerConfig();
        }

       
        //gets the properties from the config into the CSI properties
        private void GetCSIPropertiesFromAppServerConfig()
        {
            // Every failure is rethrown as one StandardException with a generic message, including
            // the StandardException raised inside this block. The specific text goes only to the
            // log.
            try
            {
                string appServerConfigFilePath = Path.Combine(PropertyBag.Instance.Properties["CSI.InstallDir"], AppServerConfigFilePath);
                Log.Verbose("AppServer config file : {0}", appServerConfigFilePath);
                
                XmlDocument config = new XmlDocument();
                config.Load(appServerConfigFilePath);
                Log.Verbose("Reading AppServer config file...");

                XmlNode appSettings = config.SelectSingleNode("/configuration/appSettings");
                foreach (XmlNode xnChild in appSettings.ChildNodes)
                {
                    // The key is matched case-insensitively and the first match wins. Comments and
                    // other non-element nodes are skipped. An element without a key attribute
                    // throws and ends up in the catch below.
                    if (xnChild is XmlElement && String.Compare(xnChild.Attributes["key"].Value, "AppServerAdam", true) == 0)
                    {
                        str_ADAMServer = xnChild.Attributes["value"].Value;
                        Log.Verbose("ADAM Server: {0}", str_ADAMServer);
                        break;
                    }
                }

                if (String.IsNullOrEmpty(str_ADAMServer))
                {
                    throw new StandardException("Failed to read ADAM server information. Setup will now exit.");
                }
                
                char[] splitter = { ':' };
                
                // A value such as host:port yields the machine name and port in that order. A
                // value without a colon makes valueSplit[1] throw, which the catch below turns
                // into the generic error.
                string[] valueSplit = str_ADAMServer.Split(splitter);
                PropertyBag.Instance.Properties["CSI.ADAM.MachineName"] = valueSplit[0];
                PropertyBag.Instance.Properties["CSI.ADAM.LDAPPort"] = valueSplit[1];

                Log.Verbose("ADAM Machine [CSI.ADAM.MachineName]: {0}", valueSplit[0]);
                Log.Verbose("ADAM Port [CSI.ADAM.LDAPPort]: {0}", valueSplit[1]);
            }
            catch (Exception ex)
            {
                Log.Verbose("Exception occurred while fetching ADAM server from AppServer config file. Error: " + ex.Message);
                throw new StandardException("Exception occurred while reading ADAM server information. Setup will now exit.");
            }
        }

        /// <summary>
        /// Loads configuration from ADAM and opens the secure storage service. That service writes
        /// the account and password files into the temp folder. Each file is read back, decoded and
        /// deleted, and the results are stored in the PropertyBag for both the App Server and ADAM
        /// entries. Any failure along the way becomes one StandardException.
        /// </summary>
        private void GetAppServerCredsFromADAMSecureStorageUsingWCF()
        {
            Log.Verbose("\nENTERING GetAppServerCredsFromADAMSecureStorageUsingWCF");
            ISecureStorage storage = null;

            string appServerConfigTempFolder = Path.Combine(PropertyBag.Instance.Properties["CSI.InstallDir"], AppServerConfigTempFolder);
            Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : The configuration temp folder: {0}", 
                appServerConfigTempFolder);
            try
            {
                Configuration.Instance.LoadFromAdam(str_ADAMServer, str_appServerAccount, str_appServerAccountPassword);
                Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : Load From ADAM complete");

                System.Text.Encoding appServerEncoding;
                try
                {
                    // If reading the encoding from ADAM fails, Encoding.Default is used instead.
                    // The value is replaced for each credential by
                    // IsAppServerAccountCanBeFetchedUsingUTF8 before decoding.
                    ADAMSecureStorage adamSecureStorage = new ADAMSecureStorage(str_ADAMServer, null, null);
                    appServerEncoding = adamSecureStorage.GetAppServerEncoding();
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : CCS encoding [{0}]", appServerEncoding.ToString());
                }
                catch (Exception)
                {
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : CCS default encoding");
                    appServerEncoding = System.Text.Encoding.Default;
                }
                //Use function overload w/ string
                var factory = ServiceFactory.GetFactory<ISecureStorage>("InfraBridge/SecureStorage");
                // The finally block disposes the factory whether or not reading the credentials
                // succeeds. Storage is still checked for null afterwards.
                try
                {
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : Obtained a reference to SecureChannelFactory");
                    storage = factory.Create();
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : Obtained SecureStorage");

                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : Getting AppServer account credentials");
                    // Writes the credential files into the temp folder, where
                    // TempSecureStorage.Get reads them by their well-known names.
                    storage.StoreAppServerCredentialToFiles();
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : StoreAppServerCredentialToFiles complete");

                    string appServerAccountFile = Path.Combine(appServerConfigTempFolder, WellKnownCredentials.AppServerAccount);
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : appServerAccountFile", appServerAccountFile);
                    byte[] appServerAccountBytes = TempSecureStorage.Get(appServerAccountFile);
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : Done Getting appServerAccountFile from TempSecureStorage");
                    // The encoding is chosen per file, so the account and the password can be
                    // decoded with different encodings.
                    appServerEncoding = IsAppServerAccountCanBeFetchedUsingUTF8(appServerAccountBytes);
                    string appServerAccount = appServerEncoding.GetString(appServerAccountBytes);
                    File.Delete(appServerAccountFile);
                    PropertyBag.Instance.Properties["CSI.UserAccount.AppServer.UserAccount"] = appServerAccount;
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : AppServer account [CSI.UserAccount.AppServer.UserAccount]: {0}", appServerAccount);

                    string appServerPasswordFile = Path.Combine(appServerConfigTempFolder, WellKnownCredentials.AppServerPassword);
                    byte[] appServerPasswordBytes = TempSecureStorage.Get(appServerPasswordFile);
                    appServerEncoding = IsAppServerAccountCanBeFetchedUsingUTF8(appServerPasswordBytes);
                    string appServerPassword = appServerEncoding.GetString(appServerPasswordBytes);
                    File.Delete(appServerPasswordFile);
                    // Password keys carry a leading "*" while account keys do not. Readers must
                    // use these exact key strings.
                    PropertyBag.Instance.Properties["*CSI.UserAccount.AppServer.Password"] = appServerPassword;

                    // we mirror the ADAM user account as the same as AppServer
                    PropertyBag.Instance.Properties["CSI.ADAM.UserAccount"] = appServerAccount;
                    PropertyBag.Instance.Properties["*CSI.ADAM.Password"] = appServerPassword;
                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : ADAM user account [CSI.ADAM.UserAccount]: {0}", appServerAccount);

                    Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : AppServer account credentials retrieved successfully");
                }
                finally
                {
                    if (factory != null)
                    {
                        factory.Dispose();
                    }
                }

                if (storage == null)
                {
                    throw new ApplicationException("Unable to retrieve credentials from Application Server. Setup will now exit.");
                }
                Log.Verbose("GetAppServerCredsFromADAMSecureStorageUsingWCF : Successfully retrieved ISecureStorage from App Server");
            }

            catch (Exception e)
            {
                // The original message goes only to the log. The caller always receives the same
                // generic text.
                Log.Verbose("CCS Encoding issue while retrieving Adam information " + e.Message);
                var errMsg = "Failed to retrieve ADAM details. Setup will now exit.";
                throw new StandardException(errMsg);
            }
            Log.Verbose("\nEXITING GetAppServerCredsFromADAMSecureStorageUsingWCF");
        }
        
        /// <summary>
        /// Decodes the bytes once with a UTF8Encoding that throws on invalid bytes, and returns
        /// UTF8 if that succeeds. For example, plain ASCII bytes decode and give UTF8, while a lone
        /// 0xE9 byte is invalid UTF-8 and gives Encoding.Default, whose code page depends on the
        /// runtime and system.
        /// </summary>
        private System.Text.Encoding IsAppServerAccountCanBeFetchedUsingUTF8(byte[] appServerAccount)
        {
            Log.Verbose("\nENTERING IsAppServerAccountCanBeFetchedUsingUTF8");
            try
            {
                UTF8Encoding utf8Encoding = new UTF8Encoding(true, true); // throwIfInvalid = true
                utf8Encoding.GetString(appServerAccount);

                Log.Warning("IsAppServerAccountCanBeFetchedUsingUTF8 : Using UTF8 encoding");
                return System.Text.Encoding.UTF8;
            }
            catch (Exception)
            {
                Log.Verbose("IsAppServerAccountCanBeFetchedUsingUTF8 : CCS default encoding");
            }
            Log.Verbose("\nEXITING IsAppServerAccountCanBeFetchedUsingUTF8");
            return System.Text.Encoding.Default;

        }

        //gets the information about the standard to be installed

        public void GetInformationAboutStandardToBeInstalled()
        {
            // Reads the first file in ./Config/Standard relative to the working directory.
            // ImportStandard takes index 0 from the assembly's Config/Standard folder, so both
            // must resolve to the same folder for the checked standard to be the imported one. A
            // malformed UID or version makes the Guid or Version constructor throw.
            Log.Verbose("\nENTERING GetInformationAboutStandardToBeInstalled");
  
            string[] standardFileNames = System.IO.Directory.GetFiles(@"./Config/Standard");
            XmlDocument standardInfo = new XmlDocument();
            standardInfo.Load(standardFileNames[0]);
  
            XmlNode uidNode = standardInfo.SelectSingleNode("/standard/UID");
            String strGUID = uidNode.InnerText;
            gStandardGuid = new Guid(strGUID);

            XmlNode standardNode = standardInfo.SelectSingleNode("/standard");
            string strVersion = standardNode.Attributes["version"].Value;
            vStandardVersion = new Version(strVersion);

            strStandardName = standardNode.Attributes["name"].Value;

            Log.Verbose("The standard that the Express SCU installer is going to install is : {0}", strStandardName);
            Log.Verbose("The standard version for the '{0}' standard the Express SCU installer is going to install is : {1}", strStandardName, strVersion);

            Log.Verbose("\nExiting GetInformationAboutStandardToBeInstalled");
        }

        /// <summary>
        /// Throws when the installed standard's version is equal to or newer than the bundled one.
        /// It sets the flag to true when an older copy exists and leaves the flag as the caller
        /// passed it when none exists. For example, bundled 2.1.0 over installed 2.0.0 is an
        /// upgrade, and 2.1.0 over 2.1.0 stops setup.
        /// </summary>
        public void CheckIfPreRequisiteStandardInstalled(ref Boolean bIsUpgradeCase)
        {
            Log.Verbose("\nENTERING CheckIfPreRequisiteStandardInstalled");

            StandardAdapter adapter = new StandardAdapter(str_ADAMServer, str_appServerAccount, str_appServerAccountPassword);
            // The ref argument receives the container DN of an existing copy into
            // str_standardContainerDN.
            bool bPreRequisiteStandardInstalled = adapter.PredefineStandardExists(gStandardGuid, ref str_standardContainerDN);

            if (bPreRequisiteStandardInstalled)
            {
                var dbStandardInstalled = adapter.Read(gStandardGuid.ToString());
                var dbstdVersion = dbStandardInstalled.Version.ToString();
                Version vdbstdVersion = new Version(dbstdVersion);
                                
                if (vStandardVersion.CompareTo(vdbstdVersion) <= 0)
                {
                    Log.Verbose("CheckIfPreRequisiteStandardInstalled :  The standard already exists...");
                    string strErrMessage = "The standard that you wish to install already exists. Setup will now exit.";
                    throw new StandardException(strErrMessage);
                }
                bIsUpgradeCase = true;
            }
            
            Log.Verbose("\nEXITING CheckIfPreRequisiteStandardInstalled");
        }

        /// <summary>
        /// Passes str_ADAMServer, so GetAdamServer must already have run. A false answer stops
        /// setup with a StandardException.
        /// </summary>
        public void IsUserCCSAdmin()
        {
            Log.Verbose("Entering : IsUserCCSAdmin");
            Log.Verbose("Adam server: {0}.", str_ADAMServer);
            if (!Authorization.InstallOnlyAmIAnAdministrator(str_ADAMServer))
            {
                string strErrMessage = "The current user is not a Control Compliance Suite Administrator. Setup will now exit.";
                throw new StandardException(strErrMessage);
            }
            Log.Verbose("User is CCS Administrator");
            Log.Verbose("Exiting : IsUserCCSAdmin");
        }
    }
}
