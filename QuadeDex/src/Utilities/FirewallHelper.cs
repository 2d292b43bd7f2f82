using System;

namespace QuadeDex.Utilities
{
    /// <summary>
    /// Adds an inbound allow rule for the program through Windows' firewall (the HNetCfg.FwPolicy2 COM object),
    /// so that a card can reach the receive port.
    /// </summary>
    public static class FirewallHelper
    {
        private const int NET_FW_RULE_DIR_IN = 1;
        private const int NET_FW_ACTION_ALLOW = 1;
        private const int NET_FW_PROFILE2_ALL = 0x7FFFFFFF;

        public static void AddFirewallRule(string applicationPath, string ruleName)
        {
            dynamic policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
            foreach (dynamic existing in policy.Rules)
            {
                if (existing.Name == ruleName && existing.ApplicationName == applicationPath)
                {
                    return;
                }
            }

            dynamic rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
            rule.Name = ruleName;
            rule.ApplicationName = applicationPath;
            rule.Direction = NET_FW_RULE_DIR_IN;
            rule.Action = NET_FW_ACTION_ALLOW;
            rule.Profiles = NET_FW_PROFILE2_ALL;
            rule.Enabled = true;
            policy.Rules.Add(rule);
            Logger.LogHelper.Instance.LogInfo("Firewall rule added: " + ruleName);
        }
    }
}
