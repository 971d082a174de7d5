// Stand-in for the two servers that the watcher's self-update asks: the update server (GET of
// dbxml.xml and the files) and the websync server (POST of a librsync signature, answered with a
// delta made by Debian's rdiff). The watcher reaches it as its proxy, so every request comes in
// proxy form and only the URL's path counts: /<path> is <folder>/<path>, and a POST to
// /websync/<path> is answered with the delta of <folder>/<path>.
// Usage: mono UpdateServer.exe PORT FOLDER
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace UpdateServer
{
    public static class Program
    {
        private const string WebsyncPrefix = "websync/";

        public static void Main(string[] args)
        {
            var port = int.Parse(args[0]);
            var folder = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            // Mono's HttpListener matches a request for another host (as a proxy gets them) only
            // with a wildcard prefix, which takes the port on all of this machine's addresses.
            listener.Prefixes.Add("http://+:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + folder + " on port " + port);
            while (true)
                Serve(listener.GetContext(), folder);
        }

        private static void Serve(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var response = context.Response;
            var path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            var websync = request.HttpMethod == "POST" && path.StartsWith(WebsyncPrefix);
            var file = Path.Combine(folder, websync ? path.Substring(WebsyncPrefix.Length) : path);

            byte[] body = null;
            if (!File.Exists(file))
                response.StatusCode = 404;
            else if (websync)
                body = Delta(file, request.InputStream);
            else if (request.HttpMethod == "GET")
                body = File.ReadAllBytes(file);
            else
                response.StatusCode = 405;

            Console.WriteLine(request.HttpMethod + " " + request.Url + " " + response.StatusCode);
            if (body != null)
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        private static byte[] Delta(string file, Stream signature)
        {
            var sigFile = Path.GetTempFileName();
            var deltaFile = Path.GetTempFileName();
            try
            {
                using (var sig = File.Create(sigFile))
                    signature.CopyTo(sig);
                File.Delete(deltaFile);
                var rdiff = Process.Start(new ProcessStartInfo("rdiff", "delta \"" + sigFile + "\" \"" + file + "\" \"" + deltaFile + "\"") { UseShellExecute = false });
                rdiff.WaitForExit();
                return File.ReadAllBytes(deltaFile);
            }
            finally
            {
                File.Delete(sigFile);
                File.Delete(deltaFile);
            }
        }
    }
}
