/*
 * Checks the start-up rules and settings: how IniFile parses text, how Config reads the
 * autoscheduler, POS id and proxy keys, and how WebClientSetuper routes requests through the
 * configured proxy. It also covers the base URLs UrlBuilder builds and SelfInstanceController's
 * single-instance check. Each test builds its Config from INI text through ConfigOf, so no file is
 * read.
 */
using System;
using System.Net;
using KKMWatcher.IXVATOUpdater;
using Xunit;

namespace KKMWatcher.Tests
{
    public class StartRulesTests
    {
        private static Config ConfigOf(string ini)
        {
            return new Config(IniFile.FromString(ini));
        }

        [Fact]
        public void IniFileUpperCasesAndTrimsNamesAndDropsCommentsAndOrphanKeys()
        {
            // Section and key names are trimmed and upper-cased, and values are trimmed. Lines
            // starting with ';' and keys before any section are dropped, so lookups for them fall
            // back to the default.
            var ini = IniFile.FromString("ORPHAN=1\r\n[ kkm ]\r\n terminal_type = RDP \r\n;AUTOSCHEDULER=false\r\n[PROFILE]\r\nPOSID=42\r\n");

            Assert.Equal("RDP", ini.GetValueOrDefault("KKM", "TERMINAL_TYPE", ""));
            Assert.Equal("42", ini.GetValueOrDefault("PROFILE", "POSID", "0"));
            Assert.Equal("none", ini.GetValueOrDefault("KKM", "AUTOSCHEDULER", "none"));
            Assert.Equal("none", ini.GetValueOrDefault("", "ORPHAN", "none"));
            Assert.Equal("none", ini.GetValueOrDefault("PROXY", "URL", "none"));
        }

        [Fact]
        public void ConfigReadsAutoschedulerPosIdAndProxy()
        {
            // AUTOSCHEDULER is on when the key is missing, empty or exactly "true". The match is
            // case-sensitive, so "TRUE" turns it off.
            Assert.True(ConfigOf("[KKM]\nTERMINAL_TYPE=RDP\n").AutoScheduler);
            Assert.True(ConfigOf("[KKM]\nAUTOSCHEDULER=\n").AutoScheduler);
            Assert.True(ConfigOf("[KKM]\nAUTOSCHEDULER=true\n").AutoScheduler);
            Assert.False(ConfigOf("[KKM]\nAUTOSCHEDULER=TRUE\n").AutoScheduler);

            // POSID falls back to 0 both when it is missing and when it is not a number.
            Assert.Equal(0, ConfigOf("[KKM]\nAUTOSCHEDULER=true\n").PosId);
            Assert.Equal(0, ConfigOf("[PROFILE]\nPOSID=abc\n").PosId);
            Assert.Equal(42, ConfigOf("[PROFILE]\nPOSID=42\n").PosId);

            var proxy = ConfigOf("[PROXY]\nURL=http://127.0.0.1:3128\nUSE_PROTOCOL=http\n");
            Assert.True(proxy.ProxyUseHttp);
            Assert.True(proxy.IsProxyEnabled);
            Assert.False(proxy.IsProxyUserSet);
            // USE_PROTOCOL is also matched case-sensitively. The proxy counts as enabled only when
            // URL is set, while USER alone sets IsProxyUserSet.
            Assert.False(ConfigOf("[PROXY]\nUSE_PROTOCOL=HTTP\nUSER=u\n").ProxyUseHttp);
            Assert.True(ConfigOf("[PROXY]\nUSER=u\n").IsProxyUserSet);
            Assert.False(ConfigOf("[PROXY]\nUSER=u\n").IsProxyEnabled);
        }

        [Fact]
        public void WebClientSetuperSendsEveryRequestThroughTheConfiguredProxy()
        {
            // Setup replaces WebRequest.DefaultWebProxy for the whole process, and the assertions
            // below read it back.
            new WebClientSetuper(ConfigOf("[PROXY]\nURL=http://127.0.0.1:3128\nUSER=kkm\nPASSWORD=secret\n")).Setup();

            var target = new Uri("http://update.update-host.example/suite/dbxml.xml");
            Assert.Equal(new Uri("http://127.0.0.1:3128/"), WebRequest.DefaultWebProxy.GetProxy(target));
            var credential = WebRequest.DefaultWebProxy.Credentials.GetCredential(target, "Basic");
            Assert.Equal("kkm", credential.UserName);
            Assert.Equal("secret", credential.Password);
        }

        [Fact]
        public void UrlBuilderBuildsPersonalAndCommonUrlsForTheProtocol()
        {
            // The third argument picks http when true and https when false for all four base URLs,
            // and the POS id appears in both personal paths.
            var http = new UrlBuilder(42, true, true);
            Assert.Equal("http://update.update-host.example/personal/42/", http.PersonalBaseUrl);
            Assert.Equal("http://update.update-host.example/suite/", http.CommonBaseUrl);
            Assert.Equal("http://api.sync-host.example/websync/personal/42/", http.RsyncPersonalBaseUrl);
            Assert.Equal("http://api.sync-host.example/websync/suite/", http.RsyncCommonBaseUrl);

            var https = new UrlBuilder(42, true, false);
            Assert.Equal("https://update.update-host.example/personal/42/", https.PersonalBaseUrl);
            Assert.Equal("https://update.update-host.example/suite/", https.CommonBaseUrl);
            Assert.Equal("https://api.sync-host.example/websync/personal/42/", https.RsyncPersonalBaseUrl);
            Assert.Equal("https://api.sync-host.example/websync/suite/", https.RsyncCommonBaseUrl);
        }

        [Fact]
        public void SelfInstanceControllerRefusesASecondInstance()
        {
            // The first controller is allowed, and a second one in the same process is refused.
            Assert.True(new SelfInstanceController().AllowRun());
            Assert.False(new SelfInstanceController().AllowRun());
        }
    }
}
