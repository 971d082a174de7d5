/*
 * Reads the watcher's settings from a parsed ini file into read-only properties and fills in
 * defaults for missing keys. Section and key names are upper-case because IniFile stores them that
 * way.
 */
namespace KKMWatcher
{
    public class Config
    {
        public string TerminalType     { get; private set; }
        public bool   AutoScheduler    { get; private set; } 
        public int    PosId            { get; private set; }

        public string ProxyUrl       { get; private set; }
        public string ProxyUser      { get; private set; }
        public string ProxyPassword  { get; private set; }
        public bool   ProxyUseHttp   { get; private set; }
        
        public Config(IniFile iFile)
        {            
            TerminalType = iFile.GetValueOrDefault("KKM", "TERMINAL_TYPE", "");

            string autoScheduler = iFile.GetValueOrDefault("KKM", "AUTOSCHEDULER", "");
            // Only a missing value, an empty value or exactly lower-case "true" enables it; "True"
            // or "yes" gives false.
            AutoScheduler = string.IsNullOrEmpty(autoScheduler) || "true".Equals(autoScheduler);

            // A missing key parses "0", and an unparsable value such as "abc" also leaves 0.
            int posId; int.TryParse( iFile.GetValueOrDefault("PROFILE", "POSID", "0"), out posId);            
            PosId = posId;

            ProxyUrl      = iFile.GetValueOrDefault("PROXY", "URL", "");
            ProxyUser     = iFile.GetValueOrDefault("PROXY", "USER", "");
            ProxyPassword = iFile.GetValueOrDefault("PROXY", "PASSWORD", "");
            // Plain HTTP is chosen only for the exact value "http"; the default "https" gives
            // false.
            ProxyUseHttp  = iFile.GetValueOrDefault("PROXY", "USE_PROTOCOL", "https").Equals("http");
        }

        public bool IsProxyEnabled {get{ return !string.IsNullOrEmpty(ProxyUrl);}}
        public bool IsProxyUserSet {get{ return !string.IsNullOrEmpty(ProxyUser);}}
    }
}
