/*
 * Loads the plugin's settings. It finds the vPilot install folder in the current user's registry,
 * then reads a CID and two feature switches from an INI file in that folder's Plugins subfolder.
 * Load must run before the properties mean anything. If either step fails, IsValid stays false and
 * ErrorMessage says why.
 */
using Microsoft.Win32;

namespace vPilot_PrineZa
{
    internal class Config
    {
        public int CID { get; private set; }
        public bool PrivateMessagesEnabled { get; private set; }
        public bool SelcalEnabled { get; private set; }
        public bool IsValid { get; private set; }
        public string ErrorMessage { get; private set; }

        public void Load()
        {
            // Cleared first so that a failed reload does not keep an earlier success flagged.
            IsValid = false;

            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(@"Software\vPilot");
            if (registryKey == null)
            {
                ErrorMessage = "Registry key not found. Is vPilot installed correctly?";
                return;
            }

            string installDir;
            using (registryKey)
            {
                installDir = (string)registryKey.GetValue("Install_Dir");
            }

            // Install_Dir from the registry gives e.g. C:\vPilot\Plugins\vPilot-PrineZa.ini.
            string iniPath = installDir + @"\Plugins\vPilot-PrineZa.ini";

            Logger.Info($"Loading config from {iniPath}");
            IniFile ini = new IniFile(iniPath);

            string cidStr = ini.KeyExists("CID", "General") ? ini.Read("CID", "General") : "";
            Logger.Info($"Read CID value: \"{cidStr}\"");

            // Only a positive integer passes. Values such as "0", "-5" or "abc", and a missing
            // key, all stop here with IsValid false.
            if (string.IsNullOrWhiteSpace(cidStr) || !int.TryParse(cidStr, out int cid) || cid <= 0)
            {
                ErrorMessage = "CID not set or invalid. Edit vPilot-PrineZa.ini in your vPilot Plugins folder.";
                return;
            }

            CID = cid;
            // A missing key means enabled. A present value enables the feature only if
            // bool.TryParse reads it as true, so "yes" turns it off.
            PrivateMessagesEnabled = !ini.KeyExists("PrivateMessagesEnabled", "General") || bool.TryParse(ini.Read("PrivateMessagesEnabled", "General"), out bool pm) && pm;
            SelcalEnabled = !ini.KeyExists("SelcalEnabled", "General") || bool.TryParse(ini.Read("SelcalEnabled", "General"), out bool sc) && sc;
            IsValid = true;
        }
    }
}
