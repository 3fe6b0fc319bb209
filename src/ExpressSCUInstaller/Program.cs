/*
 * Runs the Express Security Content Update install as a fixed sequence of steps on one
 * ExpressSCUInstallHelper and turns the outcome into an exit code. It prints whether the standard
 * was installed or upgraded and returns 0, or returns 1 when CompareVersions returns false or any
 * step throws a StandardException, whose message is printed.
 */
using System;
using Symantec.CSM.Business.Shared;

namespace ExpressSCUInstaller
{
    class Program
    {
        static int Main()
        {
            try
            {
                ExpressSCUInstallHelper helper = new ExpressSCUInstallHelper();
                helper.CheckIfCurrentUserIsLocalAdmin();
                helper.GetInstallDir();
                if (!helper.CompareVersions())
                {
                    Console.WriteLine("The installed Security Content Update version is not supported by this Express Security Content Update. Setup will now exit.");
                    return 1;
                }
                helper.CheckIfInstallingExpressSCUInstalled();
                helper.GetAdamServer();
                helper.GetAppServerCreds();
                helper.IsUserCCSAdmin();
                bool bIsUpgradeCase = false;
                // Set to true when an older version of the standard is already stored, which
                // selects "upgraded" below; an equal version throws instead.
                helper.CheckIfPreRequisiteStandardInstalled(ref bIsUpgradeCase);
                helper.ImportStandard();
                helper.AddEntryInCabInstallStates();
                helper.AddRegistryKeyForExpressInstall();
                Console.WriteLine("The standard '" + helper.StandardName + "' was " + (bIsUpgradeCase ? "upgraded" : "installed") + " successfully.");
                return 0;
            }
            catch (StandardException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
