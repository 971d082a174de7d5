/*
 * Configures process-wide web request defaults: an explicit proxy with optional credentials from
 * Config, or the existing system proxy with the current user's credentials, then connection
 * settings for ServicePointManager.
 */
using System;
using System.Net;

namespace KKMWatcher
{
    public class WebClientSetuper
    {
        private readonly Config _config;

        public WebClientSetuper(Config config)
        {
            _config = config;
        }


        public void Setup()
        {
            try
            {
                if (_config.IsProxyEnabled)
                {
                    Log.Debug(this, "Found proxy setting. Enabled proxy: " + _config.ProxyUrl);
                    // WebRequest.DefaultWebProxy is global, so every later request made through
                    // WebRequest uses this proxy.
                    var proxy = new WebProxy(_config.ProxyUrl);
                    if (_config.IsProxyUserSet)
                    {
                        Log.Debug(this, "Proxy user and password set: " + _config.ProxyUser);
                        proxy.Credentials = new NetworkCredential(_config.ProxyUser, _config.ProxyPassword);
                    }
                    
                    WebRequest.DefaultWebProxy = proxy;
                }
                else
                {
                    var proxy = WebRequest.DefaultWebProxy;
                    // Keeps the system proxy but gives it the logged-on user's credentials.
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    WebRequest.DefaultWebProxy = proxy;
                }
            }
            catch(Exception ex)
            {
                Log.Debug(this, "Failed to set proxy: " + ex.Message);
            }
            
            // These lines run even if proxy setup failed; they disable the Expect: 100-continue
            // handshake and allow at most 4 connections per host.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 4;
            
        }
    }
}
