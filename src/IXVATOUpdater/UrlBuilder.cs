/*
 * Builds the four base URLs the updater uses from a device id and two switches. isSuite selects
 * the suite or midserver product path for common files, and the id selects a personal path. Each
 * path is formed on both the download host and the rsync host, with http or https chosen by
 * useHttp.
 */
namespace KKMWatcher.IXVATOUpdater
{
    public class UrlBuilder
    {
        private const string BaseUrl = "://update.update-host.example/";
        private const string RsyncBaseUrl = "://api.sync-host.example/websync/";
        public string PersonalBaseUrl { get; private set; }

        public string CommonBaseUrl { get; private set; }

        public string RsyncPersonalBaseUrl { get; private set; }

        public string RsyncCommonBaseUrl { get; private set; }

        public UrlBuilder(int posId, bool isSuite, bool useHttp)
        {
            var httpPrefix = useHttp ? "http" : "https";
            var productPath = isSuite ? "suite/" : "midserver/";
            // posId 42 gives the segment personal/42/, the same whichever product isSuite selects.
            var personalPath = "personal/" + posId + "/";
            CommonBaseUrl = httpPrefix + BaseUrl + productPath;
            PersonalBaseUrl = httpPrefix + BaseUrl + personalPath;
            Log.Debug(this, "PersonalBaseUrl is " + PersonalBaseUrl);
            Log.Debug(this, "CommonBaseUrl is " + CommonBaseUrl);

            RsyncCommonBaseUrl = httpPrefix + RsyncBaseUrl + productPath;
            RsyncPersonalBaseUrl = httpPrefix +  RsyncBaseUrl + personalPath;
            Log.Debug(this, "RsyncPersonalBaseUrl is " + RsyncPersonalBaseUrl);
            Log.Debug(this, "RsyncCommonBaseUrl is " + RsyncCommonBaseUrl);



        }
    }
}
