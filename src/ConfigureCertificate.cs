/*
 * Sets up or tears down HTTP listening for the two antivirus services: URL reservations through
 * netsh, firewall rules, and, when any service uses https, a self-signed certificate imported into
 * the machine My and Root stores and bound to each SSL port. Configure validates and sets up the
 * database, then reserves URLs. It then reuses the PFX stored in the database or creates one,
 * writes it to a temporary file, imports and binds it, deletes the file, and saves a new PFX.
 * Uninstall reverses the stores, bindings and reservations. PfxBytes, TempCertFilePath, Thumbprint
 * and ReConfigSSL carry state between these steps, so their order matters.
 */
using LANRITOR.Common;
using LANRITOR.Common.Configuration;
using LANRITOR.Common.Security;
using LANRITOR.Setup;

namespace OMConfigureCertificateTool
{
    using System.Text;
    using System.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Diagnostics;
    using System;
    using System.Reflection;
    using System.IO;
    using System.Configuration;

    internal class ConfigureCertificate
    {
        public string LastError { get; set; }
        /// <summary>
        /// Protects the PFX when it is created and opens it again from the temporary file,
        /// including a PFX reused from the database, so both sides must use this same value.
        /// </summary>
        const string insecurePassword = "!NotValidPwd";
        /// <summary>
        /// The certificate is self-signed, so its issuer equals this subject.
        /// UninstallCertFromLocalMachine relies on that by searching issuer names for CertName.
        /// </summary>
        string certSubjectX500 = string.Format("CN=\"{0}\"+OU=MIDALIN Managed Workplace+O=MIDALIN+L=Ottawa+S=Ontario+C=CA", CertificateDataProvider.CertName); 
        private AVConfigProvider configProvider;
        /// <summary>
        /// Null until ReConfigureFirewall first reads the app setting; it then caches the result
        /// for the object's lifetime.
        /// </summary>
        private bool? reConfigureFirewall;

        private string TempCertFilePath { get; set; }
        private bool NeedToHandleCert { get; set; }
        private bool ReConfigSSL { get; set; }
        private bool IsUninstall { get; set; }
        private string Thumbprint { get; set; } 
        private byte[] PfxBytes { get; set; }

        private bool ReConfigureFirewall
        {
            get
            {
                if (!reConfigureFirewall.HasValue)
                {
                    object setting = ConfigurationManager.AppSettings["ReConfigureFirewall"];
                    if (setting != null)
                    {
                        // Convert.ToBoolean accepts "true" or "false" in any case. Any other text
                        // throws FormatException, which leaves the cache null and propagates to
                        // the caller.
                        reConfigureFirewall = Convert.ToBoolean(setting);
                    }
                    else
                    {
                        // With no setting, the firewall is only changed for services moved off
                        // their default port.
                        reConfigureFirewall = false;
                    }
                }
                return reConfigureFirewall.Value;
            }
        }

        public ConfigureCertificate(bool isUninstall)
        {
            ReConfigSSL = false;
            IsUninstall = isUninstall;
            // The provider reads configuration here, so NeedToHandleCert and the service list are
            // fixed for this object's lifetime.
            configProvider = new AVConfigProvider();
            NeedToHandleCert = configProvider.NeedToHandleCert;            
        }
        /// <summary>
        /// Returns false only when validation fails or certificate creation returns null, with
        /// LastError set. Exceptions from the later steps are not caught here and reach the caller.
        /// </summary>
        public bool Configure()
        {
            bool isOk = OnStartupValidation();
            if (!isOk) return false;

            // Runs for every service, even when no certificate is needed, because plain http
            // services still get a URL reservation.
            HandleReserveWcfServiceUrl();

            try
            {
                if (NeedToHandleCert)
                {
                    // make sure to use the same cert when repair
                    if (!string.IsNullOrEmpty(CertificateDataProvider.GetOMCertThumbprint()))
                    {
                        // This is a repair run. The stored PFX is reused so the thumbprint does
                        // not change, and ReConfigSSL stops it being inserted into the database a
                        // second time. Without a stored PFX a new one is made and saved.
                        PfxBytes = CertificateDataProvider.GetOMCertPfxBytes();
                        // True only when the stored binary was found. A thumbprint without a
                        // binary leaves PfxBytes null, so a new certificate is made and later
                        // saved.
                        ReConfigSSL = PfxBytes != null;
                    }

                    if (PfxBytes == null)
                    {
                        PfxBytes = CreateSelfSignCertificatePfx();
                        if (PfxBytes == null)
                        {
                            LastError = "Failed to create a self-signed certificate file.";
                            return false;
                        }
                        SetupLog.Info("Created a self-signed certificate file.");
                    }

                    // ImportCertToLocalMachine loads the certificate from this path, so the bytes
                    // must be written before either import.
                    SavePfxToTempCertFilePath();

                    // We need this to bind the cert to port, so make sure it's in the cert store. 
                    ImportCertToLocalMachine(StoreName.My);

                    // We need to store the thumbprint in the keyvalue table, so ServerConfigurationTool(SCT) can grab it
                    // when it does the binding. We only need to insert the thumbprint in the cert store only (not the CA),
                    // so that's what we use.
                    Thumbprint = ImportCertToLocalMachine(StoreName.Root);

                    // Needs the Thumbprint from the Root import above, because the netsh binding
                    // refers to the certificate by that hash.
                    HandleBindCertToPort();
                }
            }
            finally
            {
                // cleanup temporary file
                if (!string.IsNullOrEmpty(TempCertFilePath) && System.IO.File.Exists(TempCertFilePath))
                {
                    // Runs on every exit from the try, including the early return after a failed
                    // creation and any exception, so the PFX is not left in the temp folder.
                    System.IO.File.Delete(TempCertFilePath);
                }
            }

            // Only reached when no exception escaped. A reused PFX is already in the database; a
            // new one replaces any row stored before it.
            if(NeedToHandleCert && !ReConfigSSL)
            {
                CertificateDataProvider.SaveOMCert(Thumbprint, PfxBytes);
            }

            return true;
        }

        private bool OnStartupValidation()
        {
            bool isOk = false;
            try
            {
                if (!Midalin.MW.Install.Business.SetupHelper.IsOMInstalled())
                {
                    LastError = string.Format("Onsite Manager or Device Manager is not installed on this machine {0}", Environment.MachineName);
                }
                var omVer = Utils.GetInstalledOMProductVersion();
                if(omVer == null)
                {
                    LastError = "Could not find the existing OM/DM version.";
                }
                if(omVer < new Version("9.0.0"))
                {
                    LastError = string.Format("The existing OM/DM version {0} does not require to configure a self-signed certificate.", omVer);
                }

                // Must run before any CertificateDataProvider query, because it installs the
                // database instance those helpers use.
                InitConnectionString();

                // A new GUID per run gives a unique name. The file itself is only created later,
                // by SavePfxToTempCertFilePath.
                TempCertFilePath = Path.Combine(Path.GetTempPath(), "OM-" + System.Guid.NewGuid());

                isOk = true;
            }
            catch (Exception ex)
            {
                this.LastError = string.Format("Failed to initialize the Configure Certificate Tool. Exception: {0}", ex);
            }

            return isOk;
        }

        /// <summary>
        /// When IsOML is true, the SqlServerCe database type gets the configured connection string
        /// unchanged. Otherwise SqlConnectionStringBuilder keeps every other part of the string and
        /// only replaces the catalog with MWData.
        /// </summary>
        private void InitConnectionString()
        {
            string providerType = null;
            Configurator configuratorHelper = new Configurator();
            string dbConnectionString = configuratorHelper.GetKey("MW/Primary", "DataConnectionString");
            if(CertificateDataProvider.IsOML())
            {
                Midalin.MW.OM.DataAccess.SqlHelperGeneric.NonMWExperSystemOnly_SetInstance(dbConnectionString, LANRITOR.DataAccess.Sql.DatabaseType.SqlServerCe);
                providerType = "System.Data.SqlServerCe.3.5";
            }
            else
            {
                var connStrBldr = new System.Data.SqlClient.SqlConnectionStringBuilder(dbConnectionString);
                var dbName = "MWData";
                connStrBldr.InitialCatalog = dbName;

                Midalin.MW.OM.DataAccess.SqlHelperGeneric.NonMWExperSystemOnly_SetInstance(connStrBldr.ConnectionString, LANRITOR.DataAccess.Sql.DatabaseType.SqlServer);

                providerType = "System.Data.SqlClient";
            }

            // The default provider receives the original string, not the one rewritten with
            // MWData, together with the provider name chosen above.
            LANRITOR.DataAccess.Sql.DefaultConnectionStringProvider connectionStringProvider = new LANRITOR.DataAccess.Sql.DefaultConnectionStringProvider(dbConnectionString,
                providerType);
            LANRITOR.DataAccess.Sql.ConnectionStringProvider.CurrentProvider = connectionStringProvider;
        }

        /// <summary>
        /// For each service, the URL is reserved (or, on uninstall, only removed). The firewall is
        /// changed only when the port differs from its default or the ReConfigureFirewall setting
        /// is on. Example: the policy service on port 8000 with default 7206 gets an inbound rule
        /// on install and loses it on uninstall. On 7206 with the setting off, the firewall is left
        /// alone.
        /// </summary>
        private void HandleReserveWcfServiceUrl()
        {
            foreach (var item in configProvider.AVConfigList)
            {
                HandleReserveWcfServiceUrl(item.Schema, item.Port, item.DefaultPort);
                if (item.Port != item.DefaultPort || ReConfigureFirewall)
                {   // open in firewall
                    Firewall firewall = new Firewall();
                    if (!IsUninstall)
                    {
                        firewall.AddInBoundTcpPort(item.FirewallRuleName, item.Port);

                    }
                    else
                    {
                        firewall.DeleteInBoundTcpPort(item.FirewallRuleName, item.Port);
                    }
                }
            }

        }

        /// <summary>
        /// Clears any reservation on the current port, and on the default port when the two differ,
        /// before adding, so each run starts from no reservation on either port.
        /// </summary>
        private void HandleReserveWcfServiceUrl(string schema, int port, int defaultPort)
        {
            // Reserve all URLs that the AV service may listen to
            // Clean the URL that that AV service wone't use, otherwise the MW Service may be broken
            string exePath = "netsh.exe";
            string cmd = "";

            DeleteUrlacl(exePath, port);

            if (port != defaultPort)
            {
                DeleteUrlacl(exePath, defaultPort);
            }

            if (!IsUninstall)
            {
                cmd = string.Format("http add urlacl url={0}://+:{1}/ user=\"{2}\"",
                   schema, port, UserAccount.GetEveryoneAccountName());
                LaunchConfigureProcess(exePath, cmd);
            }
        }

        private void DeleteUrlacl(string exePath, int port)
        {
            var url = string.Format("http://+:{0}/", port);
            DeleteReservedUrl(exePath, url);

            string url2 = string.Format("{0}{1}/", url, "PolicyService");
            DeleteReservedUrl(exePath, url2);

            url2 = string.Format("{0}{1}/", url, "ReportService");
            DeleteReservedUrl(exePath, url2);

            url = string.Format("https://+:{0}/", port);
            DeleteReservedUrl(exePath, url);

            url2 = string.Format("{0}{1}/", url, "PolicyService");
            DeleteReservedUrl(exePath, url2);

            url2 = string.Format("{0}{1}/", url, "ReportService");
            DeleteReservedUrl(exePath, url2);
        }

        /// <summary>
        /// Shows before deleting, so a missing reservation never reaches the delete command, whose
        /// non-zero exit LaunchConfigureProcess would log as fatal.
        /// </summary>
        private void DeleteReservedUrl(string exePath, string url)
        {
            string cmd = string.Format("http show urlacl url={0}", url);
            var urlExisted = PortConfigurationExists(exePath, cmd, url);
            if (urlExisted)
            {
                cmd = string.Format("http delete urlacl url={0}", url);
                LaunchConfigureProcess(exePath, cmd);
            }
        }

        /// <summary>
        /// Only SSL services have certificate bindings. With IsUninstall set, the per-port method
        /// removes bindings without adding new ones.
        /// </summary>
        private void HandleBindCertToPort()
        {
            foreach (var item in configProvider.AVConfigList)
            {
                if (item.EnableSSL)
                {
                    HandleBindCertToPort(item.Port, item.DefaultPort);
                }
            }
        }

        private void HandleBindCertToPort(int port, int defaultPort)
        {
            string applicationGuid = Assembly.GetExecutingAssembly().GetType().GUID.ToString();

            string exePath = "netsh.exe";
            string cmd = "";

            // Remove the certificate bound with the port first
            cmd = string.Format("http show sslcert ipport=0.0.0.0:{0}", port);
            // Matches the ipport text in the netsh output, as in the sample output described in
            // PortConfigurationExists.
            var sslcertExisted = PortConfigurationExists(exePath, cmd, string.Format("0.0.0.0:{0}", port));
            if (sslcertExisted)
            {
                cmd = string.Format("http delete sslcert ipport=0.0.0.0:{0}", port);
                LaunchConfigureProcess(exePath, cmd);
            }

            // When the service has moved off its default port, any binding still on the default
            // port is removed as well.
            if (port != defaultPort)
            {
                cmd = string.Format("http show sslcert ipport=0.0.0.0:{0}", defaultPort);
                var oldSslcertExisted = PortConfigurationExists(exePath, cmd, string.Format("0.0.0.0:{0}", defaultPort));
                if (oldSslcertExisted)
                {
                    cmd = string.Format("http delete sslcert ipport=0.0.0.0:{0}", defaultPort);
                    LaunchConfigureProcess(exePath, cmd);
                }
            }

            if (!IsUninstall)
            {
                // Use the new certificate hash we generated
                cmd = string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}}",
                    port, Thumbprint, applicationGuid);
                // The tripled braces in the format produce one pair around the GUID, as in
                // appid={guid}. The certhash is the thumbprint returned by the Root import.
                LaunchConfigureProcess(exePath, cmd);
            }
        }

        /// <summary>
        /// Imports cert to local machine cert store, and returns thumbprint.
        /// </summary>
        /// <param name="storeName">Which store to import the cert into.</param>
        /// <returns>Thumbprint of the imported cert.</returns>
        private string ImportCertToLocalMachine(StoreName storeName)
        {
            // Loads the PFX from the temporary file rather than from PfxBytes, so
            // SavePfxToTempCertFilePath must have run first.
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            // NOTE!!!
            // X509KeyStorageFlags.DefaultKeySet does not work. we need to specify X509KeyStorageFlags.MachineKeySet.
            X509Certificate2 cert = new X509Certificate2(TempCertFilePath, insecurePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

            // A thumbprint is a hash of the certificate itself, so importing the same PFX into My
            // and Root yields the same value.
            string thumbprint = cert.Thumbprint;
            // 20151217 YY-3133: 
            //   always import the cert again, so the OM we installed again can use the new cert
            if (this.ReConfigSSL)
            {
              // On a repair the same certificate is already in the store, so it is removed first
              // and then added again from the newly loaded object.
              store.Remove(cert);
              SetupLog.Info(string.Format("Removed certificate {0} from Local Computer store {1}.", cert.FriendlyName, storeName));
            }

            store.Add(cert);
            store.Close();
            SetupLog.Info(string.Format("Imported certificate {0} to Local Computer store {1}.", cert.FriendlyName, storeName));

            return thumbprint;
        }

        /// <summary>
        /// Creates a certificate valid from now, in local time, for 50 years. The password is
        /// copied into a read-only SecureString, which is disposed in the finally block even if the
        /// native call throws. A null result is returned as is, and Configure treats it as a
        /// creation failure.
        /// </summary>
        private byte[] CreateSelfSignCertificatePfx()
        {
            byte[] pfxBytes = null;
            // Pfx files are password protected, but we need to extract the certificate with the private key to the 
            // local root store, so IIS can access it. The insecurePassword is a constant string used internally to extract the cert.
            var validFrom = DateTime.Now;
            var validTo = validFrom.AddYears(50);
            SecureString password = null;
            try
            {
                // With the non-empty constant this branch always runs; an empty constant would
                // pass a null password to the native call.
                if (!string.IsNullOrEmpty(insecurePassword))
                {
                    password = new SecureString();
                    foreach (char c in insecurePassword)
                    {
                        password.AppendChar(c);
                    }
                    password.MakeReadOnly();
                }
                pfxBytes = NativeCreateSelfSignedCert.CreateSelfSignCertificatePfx(certSubjectX500, validFrom, validTo, password);
            }
            finally
            {
                if (password != null)
                {
                    password.Dispose();
                }
            }
            return pfxBytes;
        }

        /// <summary>
        /// Save PFX data file to somewhere.
        /// </summary>
        /// <returns>file path</returns>
        string SavePfxToTempCertFilePath()
        {
            // FileMode.Create creates the file or truncates an existing one. PfxBytes must be
            // non-null here, which Configure ensures before calling.
            using (FileStream fs = new FileStream(TempCertFilePath, FileMode.Create, FileAccess.Write))
            {
                fs.Write(PfxBytes, 0, PfxBytes.Length);
                fs.Close();
            }
            return TempCertFilePath;
        }


        private bool PortConfigurationExists(string exePath, string arguments, string portConfiguration)
        {
            var found = false;
            StringBuilder standardOutput = new StringBuilder();
            StringBuilder errorOutput = new StringBuilder();
            ProcessStartInfo ps = new ProcessStartInfo();
            ps.FileName = exePath;
            ps.CreateNoWindow = true;
            ps.Arguments = arguments;
            ps.UseShellExecute = false;
            ps.RedirectStandardOutput = true;
            ps.RedirectStandardError = true;
            ps.WindowStyle = ProcessWindowStyle.Hidden;
            var process = new Process();
            process.OutputDataReceived += (sender, e) =>
                                          {
                                              standardOutput.Append(Environment.NewLine);
                                              standardOutput.Append(e.Data);
                                          };
            process.ErrorDataReceived += (sender, e) =>
                                         {
                                             errorOutput.Append(Environment.NewLine);
                                             errorOutput.Append(e.Data);
                                         };
            process.StartInfo = ps;

            process.Start();

            SetupLog.Info(string.Format("Launched {0} with arguments: {1}", exePath, arguments));

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The parameterless WaitForExit also waits for the asynchronous output handlers to
            // finish, so both builders are complete before they are read.
            process.WaitForExit();

            process.CancelOutputRead();
            process.CancelErrorRead();

            // 1: display show sslcert ipport=0.0.0.0:12345 output:
            // Hostname:port                : 0.0.0.0:12345
            // Certificate Hash             : ad77c66eb0a34548b89b91b0b4f5e0484a9c25e4
            // Error: The system cannot find the file specified.??? we will get this error if no binding exists

            // 2: display urlacl url=http://+:12345 output:
            // Reserved URL            : http://+:12345/
            // User: NETWORK SERVICE
            // Error: Access is denied.??? we will get this error if no reserving exists
            if (process.ExitCode == 0 && standardOutput.ToString().Contains(portConfiguration))
            {
                found = true;
            }
            process.Dispose();

            return found;
        }
        /// <summary>
        /// Same process setup as PortConfigurationExists, but for commands that change state. It
        /// logs the output and returns false on a non-zero exit code. The callers in this class do
        /// not read the result, so a failed command shows up only in the log.
        /// </summary>
        private bool LaunchConfigureProcess(string exePath, string arguments)
        {
            var succeed = true;
            var standardOutputDefault = "Standard Output: ";
            StringBuilder standardOutput = new StringBuilder(standardOutputDefault);
            StringBuilder errorOutput = new StringBuilder();
            ProcessStartInfo ps = new ProcessStartInfo();
            ps.FileName = exePath;
            ps.CreateNoWindow = true;
            ps.Arguments = arguments;
            ps.UseShellExecute = false;
            ps.RedirectStandardOutput = true;
            ps.RedirectStandardError = true;
            ps.WindowStyle = ProcessWindowStyle.Hidden;
            var process = new Process();
            process.OutputDataReceived += (sender, e) =>
            {
                standardOutput.Append(Environment.NewLine);
                standardOutput.Append(e.Data);
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                errorOutput.Append(Environment.NewLine);
                errorOutput.Append(e.Data);
            };
            process.StartInfo = ps;

            process.Start();

            SetupLog.Info(string.Format("Launched {0} with arguments: {1}", exePath, arguments));

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.WaitForExit();

            process.CancelOutputRead();
            process.CancelErrorRead();

            // Some child processes return stuff to standard out even when no errors occur.
            // We don't want to clutter the log file with that, so if the standard out contains
            // the default value and nothing else, then don't report it.
            if (!standardOutput.ToString().Trim().Equals(standardOutputDefault.Trim()))
            {
                // The output handler also fires once with null data when the stream closes. A
                // silent run therefore leaves only the prefix plus newlines, which the trimmed
                // comparison filters out.
                SetupLog.Info(standardOutput.ToString());
            }

            if (process.ExitCode != 0)
            {
                if (!string.IsNullOrEmpty(errorOutput.ToString()))
                {
                    SetupLog.Warn(errorOutput.ToString());
                }

                succeed = false;
                SetupLog.Fatal(string.Format("Process {0}{1}ExitCode = {2}", exePath, Environment.NewLine, process.ExitCode));
            }
            process.Dispose();

            return succeed;
        }

        /// <summary>
        /// Removes the certificates from My and Root, and their port bindings, only when some
        /// service uses https. It then removes URL reservations and firewall rules for every
        /// service. Any exception becomes LastError with a false result. The database copy of the
        /// certificate is left in place.
        /// </summary>
        public bool Uninstall()
        {
          bool isOk = true;
            try
            {
                if (NeedToHandleCert)
                {
                 
                  UninstallCertFromLocalMachine(StoreName.My);
                  UninstallCertFromLocalMachine(StoreName.Root);

                  // IsUninstall is true here, so this only deletes bindings.
                  HandleBindCertToPort();
                }

                HandleReserveWcfServiceUrl();
            }
            catch (Exception e)
            {
                LastError = e.ToString();
                isOk = false;
            }
            return isOk;
        }

        /// <summary>
        /// Removes at most one certificate per call: the first whose issuer name contains CertName,
        /// which matches the self-signed certificate whose subject was built from that name.
        /// </summary>
        private void UninstallCertFromLocalMachine(StoreName storeName)
        {
          X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
          store.Open(OpenFlags.ReadWrite);
          foreach (var cert in store.Certificates)
          {
              if (cert.IssuerName.Name.Contains(CertificateDataProvider.CertName))
              {
                  store.Remove(cert);
                  SetupLog.Info(string.Format("Removed certificate {0} from Local Computer store {1}.", cert.IssuerName.Name, storeName));
                  break;
              }
          }
          store.Close();
        }
    }
}
