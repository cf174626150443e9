/*
 * Wraps the Windows Firewall COM objects, created from their ProgIDs, to add or remove named TCP
 * port rules. Below OS major version 6, inbound ports go into the current profile's globally open
 * ports list. From version 6 on, rules go through the policy rule collection. Each public method
 * first fetches the current profile through a lazily created manager and returns early if that
 * fails. Each one catches every exception and only logs it, so callers never see firewall
 * failures.
 */
namespace OMConfigureCertificateTool
{
    using System;
    using NetFwTypeLib;
    using LANRITOR.Setup;
    using System.Net.Sockets;

    class Firewall
    {
        private INetFwMgr firewallManager;

        private INetFwMgr FirewallManager
        {
            get
            {
                if (firewallManager == null)
                {
                    // Created on first use and reused for the rest of this object's life.
                    firewallManager = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
                }
                return firewallManager;
            }
        }

        public void AddInBoundTcpPort(string name, int portNumber)
        {
            try
            {
                INetFwProfile currentProfile;
                try
                {
                    // Any failure reaching the profile is treated as the firewall being
                    // unavailable: it is logged and nothing is changed.
                    currentProfile = FirewallManager.LocalPolicy.CurrentProfile;
                }
                catch (Exception e)
                {
                    SetupLog.Info(e.Message);
                    SetupLog.Info("Windows firewall is not enabled.");
                    return;
                }

                var firewallEnabled = currentProfile.FirewallEnabled;
                // A disabled firewall is only logged; the method still goes on to add the port.
                if (!firewallEnabled)
                {
                    SetupLog.Info("Windows firewall is not enabled.");
                }

                if (Environment.OSVersion.Version.Major < 6) // OS versions: 6.0 (Windows Vista or Windows Server 2008), 6.1 (Windows 7 or Windows Server 2008 R2), 6.2 (Windows 8 or Windows Server 2012), 6.3 (Windows 8.1 or Windows Server 2012 R2) and 10.0(Windows 10 or Windows Server 2016).
                {   // Windows XP and earlier system dosen't support disabling rule.
                    // Removes the existing entry for this port before adding a new one with the
                    // given name. DeleteInBoundTcpPort only does this while the firewall is
                    // enabled.
                    DeleteInBoundTcpPort(name, portNumber);

                    INetFwOpenPort port
                        = (INetFwOpenPort)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWOpenPort"));
                    port.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
                    port.Enabled = true;
                    port.Name = name;
                    port.Port = portNumber;
                    port.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
                    currentProfile.GloballyOpenPorts.Add(port);
                    SetupLog.Info("Added inbound port " + portNumber + " with name " + name);
                }
                else
                {
                    // Deletes an existing rule with the same name first, so repeated installs
                    // replace the rule rather than adding a second rule with that name.
                    DeleteRule(name);
                    INetFwPolicy2 fireWallPolicy2
                        = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                    var rule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                    rule.Description = name;
                    rule.Enabled = true;
                    rule.Name = name;
                    rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN;
                    rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                    // ProtocolType.Tcp is 6, the IP protocol number that the rule's Protocol
                    // property takes.
                    rule.Protocol = (int)ProtocolType.Tcp;
                    rule.LocalPorts = portNumber.ToString();
                    rule.ApplicationName = "System";
                    fireWallPolicy2.Rules.Add(rule);
                    SetupLog.Info("Added inbound port " + portNumber + " with name " + name);
                }
            }
            catch (Exception e)
            {
                SetupLog.Fatal("AddInBoundTcpPort() Exception: " + e + Environment.NewLine + "For port: " + portNumber + " name: " + name);
            }

        }

        /// <summary>
        /// Removes by port number and TCP protocol from the globally open ports list, and only
        /// while the firewall is enabled. The name appears only in log messages.
        /// </summary>
        public void DeleteInBoundTcpPort(string name, int portNumber)
        {
            try
            {
                INetFwProfile currentProfile;
                try
                {
                    currentProfile = FirewallManager.LocalPolicy.CurrentProfile;
                }
                catch (Exception e)
                {
                    SetupLog.Info(e.Message);
                    SetupLog.Info("Windows firewall is not enabled.");
                    return;
                }

                if(currentProfile.FirewallEnabled)
                {
                    currentProfile.GloballyOpenPorts.Remove(portNumber, NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP);
                    SetupLog.Info("Deleted inbound port " + portNumber + " with name " + name);
                }
                else
                {
                    SetupLog.Info("Firewall is not enabled. Skipped deleting inbound port " + portNumber + " with name " + name);
                }

            }
            catch (Exception e)
            {
                SetupLog.Fatal("DeleteInBoundTcpPort() Exception: " + e + Environment.NewLine + "For port: " + portNumber + " name: " + name);
            }
        }

        /// <summary>
        /// Unlike AddInBoundTcpPort, it does not delete an existing rule of the same name first,
        /// and it always uses the policy rule collection. remotePorts is passed through as text, so
        /// it can list several ports.
        /// </summary>
        public void AddOutBoundTcpPort(string name, string remotePorts)
        {
            try
            {
                INetFwProfile currentProfile;
                try
                {
                    currentProfile = FirewallManager.LocalPolicy.CurrentProfile;
                }
                catch (Exception e)
                {
                    SetupLog.Info(e.Message);
                    SetupLog.Info("Windows firewall is not enabled.");
                    return;
                }

                var firewallEnabled = currentProfile.FirewallEnabled;
                if (!firewallEnabled)
                {
                    SetupLog.Info("Firewall is not enabled.");
                }

                INetFwPolicy2 fireWallPolicy2
                    = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                var rule = (INetFwRule)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                rule.Description = name;
                rule.Enabled = true;
                rule.Name = name;
                rule.Direction = NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_OUT;
                rule.Action = NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
                rule.Protocol = (int)ProtocolType.Tcp;
                rule.RemotePorts = remotePorts;
                fireWallPolicy2.Rules.Add(rule);
                SetupLog.Info("Added outbound port " + remotePorts + " with name " + name);
            }
            catch (Exception e)
            {
                SetupLog.Fatal("AddOutBoundTcpPort() Exception: " + e + Environment.NewLine + "For port: " + remotePorts + " name: " + name);
            }
        }

        /// <summary>
        /// Removes the first rule in the collection whose name matches exactly. The loop stops
        /// right after the removal, so the changed collection is not enumerated further. It
        /// proceeds even when the firewall is disabled.
        /// </summary>
        public void DeleteRule(string name)
        {
            try
            {
                INetFwProfile currentProfile;
                try
                {
                    currentProfile = FirewallManager.LocalPolicy.CurrentProfile;
                }
                catch (Exception e)
                {
                    SetupLog.Info(e.Message);
                    SetupLog.Info("Windows firewall is not enabled.");
                    return;
                }

                var firewallEnabled = currentProfile.FirewallEnabled;
                if (!firewallEnabled)
                {
                    SetupLog.Info("Firewall is not enabled. Skipped deleting outbound rule " + name);
                }

                INetFwPolicy2 fireWallPolicy2
                    = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                foreach (INetFwRule rule in fireWallPolicy2.Rules)
                {
                    if (rule.Name == name)
                    {
                        fireWallPolicy2.Rules.Remove(name);
                        SetupLog.Info("Deleted outbound rule " + name);
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                SetupLog.Fatal("Failed to delete rule" + name + Environment.NewLine + e);
            }

        }
    }
}
