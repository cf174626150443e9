/*
 * Builds the listening settings for two services, policy first and then report, from the
 * MW/Antivirus configuration section. It fills in a default port when none is set and a default
 * schema when the schema is blank. Each entry records its port, default port, schema, SSL flag and
 * firewall rule name. NeedToHandleCert becomes true when at least one entry uses https. All of
 * this happens in the constructor, so the values reflect the configuration at the moment the
 * object is created.
 */
using System.Collections.Generic;
using LANRITOR.Common.Configuration;

namespace OMConfigureCertificateTool
{
    public class AVConfigProvider
    {
        private const int DefaultPolicyServicePort = 7206;
        private const int DefaultReportServicePort = 7207;
        private const string InboundRuleNamePolicyService = "MIDALIN Managed Workplace Policy Service for Cloud Care Client";
        private const string InboundRuleNameReportService = "MIDALIN Managed Workplace Report Service for Cloud Care Client";
        public List<AVConfig> AVConfigList { get; set; }
        public bool NeedToHandleCert { get; set; }

        private string DefaultSchema = "https";
        public AVConfigProvider()
        {
            AVConfigList = new List<AVConfig>();
            Configurator configurator = new Configurator();

            // policy service
            AVConfig policyServiceConfig = new AVConfig();
            policyServiceConfig.DefaultPort = DefaultPolicyServicePort;
            // A null result selects the default port. A value that isn't an integer makes
            // Convert.ToInt32 throw, and the exception leaves the constructor.
            object k = configurator.GetKey("MW/Antivirus", "AvPolicyServicePort");
            if (k == null)
            {   // fallback to default port
                policyServiceConfig.Port = DefaultPolicyServicePort;
            }
            else
            {
                policyServiceConfig.Port = System.Convert.ToInt32(k);
            }
            policyServiceConfig.Schema = configurator.GetKey("MW/Antivirus", "AvPolicyServiceSchema");
            // Whitespace-only counts as blank. For example, "  " trims to empty and falls back to
            // https.
            if (policyServiceConfig.Schema == null || string.IsNullOrEmpty(policyServiceConfig.Schema.Trim()))
            {   // fallback to default schema
                policyServiceConfig.Schema = DefaultSchema;
            }
            // The comparison ignores case, so HTTPS also turns SSL on. A schema of http leaves
            // EnableSSL false, and if both services use http, NeedToHandleCert stays false and no
            // certificate work happens.
            if (policyServiceConfig.Schema.Equals(DefaultSchema, System.StringComparison.OrdinalIgnoreCase))
            {
                policyServiceConfig.EnableSSL = true;
                NeedToHandleCert = true;
            }
            policyServiceConfig.FirewallRuleName = InboundRuleNamePolicyService;
            AVConfigList.Add(policyServiceConfig);

            // report service
            AVConfig reportServiceConfig = new AVConfig();
            // The report service goes through the same steps with its own keys and its own default
            // port.
            reportServiceConfig.DefaultPort = DefaultReportServicePort;
            k = configurator.GetKey("MW/Antivirus", "AvReportServicePort");
            if (k == null)
            {   // fallback to default port
                reportServiceConfig.Port = DefaultReportServicePort;
            }
            else
            {
                reportServiceConfig.Port = System.Convert.ToInt32(k);
            }
            reportServiceConfig.Schema = configurator.GetKey("MW/Antivirus", "AvReportServiceSchema");
            if (reportServiceConfig.Schema == null || string.IsNullOrEmpty(reportServiceConfig.Schema.Trim()))
            {   // fallback to default schema
                reportServiceConfig.Schema = DefaultSchema;
            }
            if (reportServiceConfig.Schema.Equals(DefaultSchema, System.StringComparison.OrdinalIgnoreCase))
            {
                reportServiceConfig.EnableSSL = true;
                NeedToHandleCert = true;
            }
            reportServiceConfig.FirewallRuleName = InboundRuleNameReportService;
            AVConfigList.Add(reportServiceConfig);
        }
    }

    /// <summary>
    /// Plain settings holder. DefaultPort is kept next to Port so callers can clear reservations
    /// and bindings left on the default port when the configured port differs.
    /// </summary>
    public class AVConfig
    {
        public int Port { get; set; }
        public int DefaultPort { get; set; }
        public string Schema { get; set; }
        public bool EnableSSL { get; set; }
        public string FirewallRuleName { get; set; }
    }
}
