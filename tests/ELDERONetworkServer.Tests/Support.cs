using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELDERO.Network.Server;
using Xunit;

// The server keeps static state (the responder, the counters, the logger): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELDERONetworkServer.Tests
{
    static class Support
    {
        // UPnP discovery starts here, outside the tests, whose end xunit would otherwise hold
        // until discovery's own async work ends.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void StartDiscovery() => System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(AirComixServerTool).TypeHandle);

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "acs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // A fresh settings folder, with the settings file's content when given.
        public static string UseNewConfig(string settings = null)
        {
            var dir = TempDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            if (settings != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "AirComixServer"));
                File.WriteAllText(ConfigFile(dir), settings);
            }
            return dir;
        }

        public static string ConfigFile(string dir) => Path.Combine(dir, "AirComixServer", "AirComixServer.config");

        public static byte[] Png(int width, Color left, Color right)
        {
            using var bitmap = new Bitmap(width, 20);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(left);
                g.FillRectangle(new SolidBrush(right), width / 2, 0, width - width / 2, 20);
            }
            using var ms = new MemoryStream();
            bitmap.Save(ms, ImageFormat.Png);
            return ms.ToArray();
        }

        // Root: page.png (yellow), notes.txt, sub/spread.png (wide, red | blue), book.zip with
        // cover.png (green), ch1/p1.png and ch10/p2.png.
        public static string SharedFolder()
        {
            var root = Path.Combine(TempDir(), "Root");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllBytes(Path.Combine(root, "page.png"), Png(10, Color.Yellow, Color.Yellow));
            File.WriteAllText(Path.Combine(root, "notes.txt"), "not an image");
            File.WriteAllBytes(Path.Combine(root, "sub", "spread.png"), Png(40, Color.Red, Color.Blue));
            using var zip = ZipFile.Open(Path.Combine(root, "book.zip"), ZipArchiveMode.Create);
            foreach (var (name, color) in new[] { ("cover.png", Color.Lime), ("ch1/p1.png", Color.Gray), ("ch10/p2.png", Color.Black) })
            {
                using var entry = zip.CreateEntry(name).Open();
                entry.Write(Png(10, color, color));
            }
            return root;
        }

        // A GET with the header lines and body given, read until the server closes the connection.
        public static string Raw(int port, string path, string headers = "", string body = "")
        {
            using var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
            var stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes($"GET {path} HTTP/1.1\r\nHost: x\r\n{headers}\r\n{body}"));
            return new StreamReader(stream).ReadToEnd();
        }

        public static void Until(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
                Thread.Sleep(50);
            }
        }

        static Process pinService;

        // stubs/PinService on a free port, with PIN_SERVICE_URL pointing at it.
        public static string StartPinService()
        {
            if (pinService == null)
            {
                var port = FreePort();
                pinService = Process.Start("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "PinService.dll")} {port}");
                AppDomain.CurrentDomain.ProcessExit += (_, _) => pinService.Kill();
                Environment.SetEnvironmentVariable("PIN_SERVICE_URL", $"http://127.0.0.1:{port}");
                Until(() => { try { new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/my_ip.php").Wait(); return true; } catch { return false; } });
            }
            return Environment.GetEnvironmentVariable("PIN_SERVICE_URL");
        }
    }

    // An AirComixServer started on a free port, sharing a new Root folder.
    sealed class Running : IDisposable
    {
        public readonly AirComixServer Server;
        public readonly string Root = Support.SharedFolder();
        public readonly int Port = Support.FreePort();
        readonly HttpClient http;

        public Running(string settings = null)
        {
            // Start registers the PIN with the service; were it not there, the server would drop its PIN from the settings file.
            Support.StartPinService();
            Support.UseNewConfig(settings);
            Server = new AirComixServer();
            Server.Port = Port;
            Server.AddSharedFolder(Root);
            Assert.True(Server.Start());
            // The server closes each connection after its answer: no connection is reused.
            http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.Zero }) { BaseAddress = new Uri($"http://127.0.0.1:{Port}") };
        }

        public HttpResponseMessage Get(string url, string credentials = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (credentials != null)
                request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
            return http.Send(request);
        }

        public string Text(string url) => Get(url).Content.ReadAsStringAsync().Result;

        public byte[] Bytes(string url) => Get(url).Content.ReadAsByteArrayAsync().Result;

        public void Dispose() => Server.Stop();
    }
}
