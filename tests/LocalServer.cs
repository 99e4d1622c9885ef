/*
 * Serves fixed byte payloads over HTTP on a free loopback port for tests and records the headers
 * of each request it receives. The constructor finds a free port, starts the HttpListener on it
 * and starts Serve on a background task. Serve accepts requests until the listener is closed,
 * answering each one from Files or with a 404. Listing and Zip build the payloads that tests put
 * into Files: a JSON repository listing and a package archive. Dispose closes the listener, and
 * that ends the Serve loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VRC.PackageManagement.Core.Types.Packages;

namespace VRC.PackageManagement.Core.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that serves the files it is given and records the headers of
    /// every request; anything else gets a 404.
    /// </summary>
    internal sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// Started in the constructor and closed by Dispose; closing it is the only way the Serve
        /// loop ends.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// Serve appends to this list while holding a lock on the list itself, so code that reads
        /// it while requests may still arrive should take the same lock.
        /// </summary>
        public readonly List<NameValueCollection> Requests = new List<NameValueCollection>();
        public string Url { get; }

        public LocalServer()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped at once so
            // that HttpListener can bind the same port number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Not awaited, so the constructor returns as soon as the listener is running.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Once Dispose closes the listener, this call throws; the catch below turns
                    // that into a normal end of the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                lock (Requests) Requests.Add(context.Request.Headers);
                // A request for /a/b.zip looks up the key "a/b.zip".
                if (Files.TryGetValue(context.Request.Url.AbsolutePath.TrimStart('/'), out var body))
                    context.Response.OutputStream.Write(body);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it, including a 404 with an empty body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>
        /// Builds a repository listing of the given packages, using id as both its id and its name,
        /// serialized as UTF-8 JSON with the project's write options.
        /// </summary>
        public static byte[] Listing(string id, params IVRCPackage[] packages)
        {
            var listing = new VRCRepoList(packages) { id = id, name = id };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(listing, Settings.JsonWriteOptions));
        }

        /// <summary>
        /// A package archive holding the manifest and one file.
        /// </summary>
        public static byte[] Zip(VRCPackageManifest manifest)
        {
            // The archive disposes this stream when its using block ends; ToArray below still
            // works on a closed MemoryStream.
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("package.json").Open()))
                    writer.Write(VRCPackageManifest.ToJson(manifest));
                // The file's text holds the package id, so archives made for different packages
                // differ in content.
                using (var writer = new StreamWriter(zip.CreateEntry("Runtime/Tool.cs").Open()))
                    writer.Write("// " + manifest.Id);
            }
            // Called only after the archive is disposed, because disposing it is what writes the
            // zip's central directory; bytes read earlier would not form a complete archive.
            return stream.ToArray();
        }
    }
}
