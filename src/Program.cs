/*
 * Entry point for the certificate tool. A first argument of Uninstall, in any case, selects
 * uninstall; any other argument or none selects configure. It sets the log file, writes begin and
 * end banners, and runs ConfigureCertificate. The exit code is 1 only when an exception escapes. A
 * false result from Configure or Uninstall is logged with LastError but still returns 0.
 */
using LANRITOR.Common;
using LANRITOR.Setup;
using System;
using System.IO;

namespace OMConfigureCertificateTool
{
    class Program
    {
        static int Main(string[] args)
        {
            int returnValue = 0;
            bool isUninstall = false;
            // Set before the first SetupLog call so that every message from this run goes to the
            // tool's own log file.
            SetupLog.LanritorSetupLogFile = Path.Combine(SetupLog.GetLanritorSetupLogFileDir(), "OMConfigureCertificateTool.log");
            if (args.Length > 0)
            {
                if (args[0].Equals("Uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    isUninstall = true;
                }
            }

            if (isUninstall)
            {
                SetupLog.Info(Environment.NewLine + " ************* Begin Onsite Manager Configure Certificate Tool - Uninstall ************* ");
            }
            else
            {
                SetupLog.Info(Environment.NewLine + " ************* Begin of Onsite Manager Configure Certificate Tool ************* ");
            }

            try
            {
                ConfigureCertificate c = new ConfigureCertificate(isUninstall);
                if (isUninstall)
                {
                    if (!c.Uninstall())
                    {
                        SetupLog.Warn(string.Format("Failed to uninstall. Error: {0}", c.LastError));
                    }
                }
                else
                {
                    if (!c.Configure())
                    {
                        SetupLog.Fatal(string.Format("Failed to configure. Error: {0}", c.LastError));
                    }
                }

            }
            catch (Exception e)
            {
                // Configure lets exceptions from reservation, import, binding and saving escape,
                // so they end up here. Exceptions thrown by the ConfigureCertificate constructor
                // also end up here.
                returnValue = 1;
                SetupLog.Fatal("OMConfigureCertificateTool exception: " + e);
            }
            finally
            {
                if (isUninstall)
                {
                    SetupLog.Info(Environment.NewLine + " ************* End Onsite Manager Configure Certificate Tool - Uninstall ************* ");
                }
                else
                {
                    SetupLog.Info(" ************* End of Onsite Manager Configure Certificate Tool ************* ");
                }
            }

            return returnValue;
        }

    }
}
