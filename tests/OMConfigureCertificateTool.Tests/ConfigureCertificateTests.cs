using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace OMConfigureCertificateTool.Tests
{
    /// <summary>
    /// Runs the built tool under Mono on the stand-in OM Lite install (stubs/om-install) and the
    /// netsh stand-in, each test in a folder of its own. The tests share Mono's registry and
    /// certificate stores, so they stay in this one class, which xunit runs one test at a time,
    /// and each puts back what it found there.
    /// </summary>
    public class ConfigureCertificateTests : IDisposable
    {
        /// <summary>
        /// This is the Wow6432Node form that RegistryRedirectionFor64bitMode gives OMInstallKey in
        /// a 64-bit process. Only the values named in InstallValueNames are saved and restored.
        /// </summary>
        const string InstallKey = @"SOFTWARE\Wow6432Node\Level Platforms\Managed Workplace\Onsite Manager\Install";
        static readonly string[] InstallValueNames = { "Version", "IsOML" };
        /// <summary>
        /// CodeBase is a URI, so LocalPath turns it into the path of the tool's assembly.
        /// </summary>
        static readonly string ToolPath = new Uri(typeof(AVConfigProvider).Assembly.CodeBase).LocalPath;
        /// <summary>
        /// Five levels up from the tool's output folder.
        /// </summary>
        static readonly string RepoRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(ToolPath), "../../../../.."));

        /// <summary>
        /// A new GUID per test instance, and xunit makes one instance per test, so every test gets
        /// a fresh folder.
        /// </summary>
        readonly string workDir = Path.Combine(Path.GetTempPath(), "OMConfigureCertificateTool.Tests-" + Guid.NewGuid());
        /// <summary>
        /// Null when the Install key was absent; otherwise one entry per name in InstallValueNames,
        /// null where that value was missing.
        /// </summary>
        readonly object[] foundInstallValues;
        readonly X509Certificate2[] foundMy;
        readonly X509Certificate2[] foundRoot;

        public ConfigureCertificateTests()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(InstallKey))
            {
                foundInstallValues = key == null ? null : InstallValueNames.Select(name => key.GetValue(name)).ToArray();
            }
            // Certificates that already existed are taken out so the tests see only their own, and
            // Dispose puts them back.
            foundMy = TakeToolCertificates(StoreName.My);
            foundRoot = TakeToolCertificates(StoreName.Root);
            Directory.CreateDirectory(workDir);
            // This runs after the snapshot so the snapshot holds the machine's prior state. The
            // tests expect it to leave the Install key in place and MWData.sdf in workDir.
            Run(Path.Combine(RepoRoot, "stubs", "om-install"), "");
        }

        public void Dispose()
        {
            // Passing false means a missing key does not throw. The key is rebuilt only if it
            // existed before, holding just the values that were found.
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
            if (foundInstallValues != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(InstallKey))
                {
                    for (int i = 0; i < InstallValueNames.Length; i++)
                    {
                        if (foundInstallValues[i] != null)
                        {
                            key.SetValue(InstallValueNames[i], foundInstallValues[i]);
                        }
                    }
                }
            }
            // PutBack first drops the certificates the test made, then re-adds those found at
            // construction.
            PutBack(StoreName.My, foundMy);
            PutBack(StoreName.Root, foundRoot);
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void ConfigureReservesBindsAndStoresTheCertificateAndRepairKeepsIt()
        {
            RunTool("");
            // Single fails the test unless the Cert table holds exactly one row.
            string thumbprint = StoredThumbprints().Single();
            // Guid.Empty in braces, all zeros, is the appid expected on both bindings.
            string appid = "{" + Guid.Empty + "}";
            Assert.Equal(new[]
            {
                "urlacl https://+:7206/ Everyone",
                "urlacl https://+:7207/ Everyone",
                "sslcert 0.0.0.0:7206 " + thumbprint + " " + appid,
                "sslcert 0.0.0.0:7207 " + thumbprint + " " + appid,
            }, NetshTable());
            X509Certificate2 cert = FindCertificate(StoreName.My, thumbprint);
            Assert.Contains(CertificateDataProvider.CertName, cert.Issuer);
            // This checks for a validity of exactly fifty years from NotBefore.
            Assert.Equal(cert.NotBefore.AddYears(50), cert.NotAfter);
            Assert.NotNull(FindCertificate(StoreName.Root, thumbprint));
            // TMPDIR is workDir for the tool, so no OM-* temporary file may remain after the run.
            Assert.Empty(Directory.GetFiles(workDir, "OM-*"));

            // A second run must keep the single thumbprint, its binding and its certificate.
            RunTool("");
            Assert.Equal(new[] { thumbprint }, StoredThumbprints());
            Assert.Contains("sslcert 0.0.0.0:7206 " + thumbprint + " " + appid, NetshTable());
            Assert.NotNull(FindCertificate(StoreName.My, thumbprint));

            // A stored thumbprint without its certificate: the new certificate replaces the row.
            Run("sqlite3", "MWData.sdf \"UPDATE [Cert] SET [CertBinary] = NULL\"");
            RunTool("");
            string newThumbprint = StoredThumbprints().Single();
            Assert.NotEqual(thumbprint, newThumbprint);
            Assert.Contains("sslcert 0.0.0.0:7206 " + newThumbprint + " " + appid, NetshTable());
            // Exactly one row has CertBinary set. Together with the single thumbprint above, this
            // shows the stale row was replaced, not joined by a second one.
            Assert.Equal("1", Run("sqlite3", "MWData.sdf \"SELECT COUNT(*) FROM [Cert] WHERE [CertBinary] IS NOT NULL\"").Trim());
        }

        [Fact]
        public void UninstallAfterConfigureLeavesNoReservationBindingOrCertificate()
        {
            RunTool("");
            // A tool certificate left in either store would make these Take calls non-empty.
            RunTool("", "UNINSTALL");
            Assert.Empty(NetshTable());
            Assert.Empty(TakeToolCertificates(StoreName.My));
            Assert.Empty(TakeToolCertificates(StoreName.Root));
        }

        [Fact]
        public void BlankSchemaMeansHttpsAndAPortOffItsDefaultDropsTheDefaultReservation()
        {
            RunTool("");
            // In this second run, a blank policy schema still means https on 7206. Moving the
            // report service to http on port 8207 must drop the earlier https 7207 reservation and
            // bind no certificate to 8207.
            RunTool("<add key=\"AvPolicyServiceSchema\" value=\" \" /><add key=\"AvReportServiceSchema\" value=\"http\" /><add key=\"AvReportServicePort\" value=\"8207\" />");
            string[] table = NetshTable();
            Assert.Contains("urlacl https://+:7206/ Everyone", table);
            Assert.Contains("urlacl http://+:8207/ Everyone", table);
            Assert.DoesNotContain(table, entry => entry.StartsWith("urlacl https://+:7207/"));
            Assert.Contains(table, entry => entry.StartsWith("sslcert 0.0.0.0:7206 "));
            Assert.DoesNotContain(table, entry => entry.StartsWith("sslcert 0.0.0.0:8207 "));
        }

        [Fact]
        public void HttpSchemasNeedNoCertificate()
        {
            // With both services on http there are only the two reservations, and no certificate
            // row or store entry.
            RunTool("<add key=\"AvPolicyServiceSchema\" value=\"http\" /><add key=\"AvReportServiceSchema\" value=\"http\" />");
            Assert.Equal(new[] { "urlacl http://+:7206/ Everyone", "urlacl http://+:7207/ Everyone" }, NetshTable());
            Assert.Empty(StoredThumbprints());
            Assert.Empty(TakeToolCertificates(StoreName.My));
            Assert.Empty(TakeToolCertificates(StoreName.Root));
        }

        [Fact]
        public void ConfigureWithoutOMInstalledFailsAndChangesNothing()
        {
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey);
            RunTool("");
            // Run asserts exit code 0, so the failure shows up only in the log.
            Assert.Contains("Failed to configure. Error: Failed to initialize", File.ReadAllText(Path.Combine(workDir, "OMConfigureCertificateTool.log")));
            Assert.Empty(NetshTable());
            Assert.Empty(StoredThumbprints());
            Assert.Empty(TakeToolCertificates(StoreName.My));
        }

        void RunTool(string antivirusKeys, params string[] args)
        {
            string appConfig = File.ReadAllText(Path.Combine(RepoRoot, "src", "App.config"));
            // The tool's .config next to the assembly is rewritten from src/App.config on every
            // run, with the given keys inserted right after the opening Antivirus tag. An empty
            // string gives the stock settings, and keys from an earlier run do not carry over.
            File.WriteAllText(ToolPath + ".config", appConfig.Replace("<Antivirus>", "<Antivirus>" + antivirusKeys));
            Run("mono", "\"" + ToolPath + "\" " + string.Join(" ", args));
        }

        string Run(string fileName, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(fileName, arguments);
            start.WorkingDirectory = workDir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["TMPDIR"] = workDir;
            start.EnvironmentVariables["NETSH_STATE"] = Path.Combine(workDir, "netsh-state");
            start.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(start))
            {
                // The output is read to the end before WaitForExit so a full pipe cannot stall the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every spawned process, whether mono or sqlite3, must exit with 0 or the test
                // fails.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        string[] NetshTable()
        {
            string path = Path.Combine(workDir, "netsh-state");
            // A missing state file means netsh was never called, and it reads as an empty table.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        string[] StoredThumbprints()
        {
            // sqlite3 prints one thumbprint per line. RemoveEmptyEntries turns empty output into
            // an empty array.
            return Run("sqlite3", "MWData.sdf \"SELECT [Thumbprint] FROM [Cert]\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        static X509Certificate2 FindCertificate(StoreName storeName, string thumbprint)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // SingleOrDefault gives null when there is no match and throws if the thumbprint
            // matches twice. The false argument includes certificates that fail validation.
            X509Certificate2 found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().SingleOrDefault();
            store.Close();
            return found;
        }

        /// <summary>
        /// Removes the tool's certificates from the store and returns them.
        /// </summary>
        static X509Certificate2[] TakeToolCertificates(StoreName storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // A certificate counts as the tool's when its issuer contains
            // CertificateDataProvider.CertName.
            X509Certificate2[] found = store.Certificates.Cast<X509Certificate2>().Where(cert => cert.Issuer.Contains(CertificateDataProvider.CertName)).ToArray();
            foreach (X509Certificate2 cert in found)
            {
                store.Remove(cert);
            }
            store.Close();
            return found;
        }

        static void PutBack(StoreName storeName, X509Certificate2[] certs)
        {
            // This clears what the test left before the originals go back, so no certificate
            // created by a test survives.
            TakeToolCertificates(storeName);
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.AddRange(new X509Certificate2Collection(certs));
            store.Close();
        }
    }
}
