/*
 * Imports the AssetGroups.ldf file from a Config folder beside the executing assembly by running
 * ldifde as a child process and waiting for it to finish. A nonzero exit code becomes a
 * StandardException.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Symantec.CSM.Business.Shared;
using Symantec.Logging;

namespace ExpressSCUInstaller
{
    public class LDFHelper
    {
        private static Symantec.Logging.ICategoryLogger Log = LogSingleton.Instance["LDFHelper"];

        //imports the package's asset groups into the ADAM server (host:port) with ldifde
        public void RunLDFFile(string adamServer)
        {
            Log.Verbose("Entering RunLDFFile");
            string strLDFFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Config", "AssetGroups.ldf");
            // adamServer must be "host:port". For example, "localhost:50000" passes -s localhost
            // -t 50000, and a value without a colon throws IndexOutOfRangeException here.
            string[] valueSplit = adamServer.Split(':');
            ProcessStartInfo startInfo = new ProcessStartInfo("ldifde", "-i -f \"" + strLDFFile + "\" -s " + valueSplit[0] + " -t " + valueSplit[1]);
            startInfo.UseShellExecute = false;
            Log.Verbose("RunLDFFile : ldifde {0}", startInfo.Arguments);
            using (Process ldifde = Process.Start(startInfo))
            {
                // There is no timeout, so a hung ldifde blocks setup.
                ldifde.WaitForExit();
                if (ldifde.ExitCode != 0)
                {
                    throw new StandardException("ldifde failed to import " + strLDFFile + " with exit code " + ldifde.ExitCode + ". Setup will now exit.");
                }
            }
            Log.Verbose("Exiting RunLDFFile");
        }
    }
}
