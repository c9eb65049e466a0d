/*
 * Runs the comic server over real HTTP through the Running helper. It covers the welcome reply,
 * Basic password checks, listings of folders and archives in text and JSON, image and thumbnail
 * delivery, the 204 reply for paths outside the shares, request logging, restarting on a saved
 * port and the settings file. Values that may change only after a reply, such as TotalMega and the
 * log file, are polled with Support.Until instead of asserted once. The HttpServer102 test drives
 * the lower layer with its own responder to show that request bodies are read and that a throwing
 * responder closes the connection without an answer.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ELDERO.Network.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELDERONetworkServer.Tests
{
    public class ServerTests
    {
        [Fact]
        public void WelcomeTellsWhetherDownloadIsAllowed()
        {
            using var s = new Running();
            // The reply begins with the greeting line, then the allowDownload flag. Changing the
            // property takes effect on the next request with no restart.
            Assert.StartsWith("Hello!\r\nallowDownload=True\r\n", s.Text("/welcome.102"));
            s.Server.AllowDownload = false;
            Assert.Contains("allowDownload=False", s.Text("/welcome.102"));
        }

        [Fact]
        public void PasswordIsAskedOnlyWhenSet()
        {
            using var s = new Running();
            Assert.Equal(HttpStatusCode.OK, s.Get("/welcome.102").StatusCode);
            s.Server.Password = "secret";
            Assert.Equal(HttpStatusCode.Unauthorized, s.Get("/welcome.102").StatusCode);
            // The user name must be exactly AirComix. A credential with an extra colon part is
            // refused, so the whole text after the name has to equal the password.
            Assert.Equal(HttpStatusCode.Unauthorized, s.Get("/welcome.102", "AirComix:wrong").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, s.Get("/welcome.102", "Other:secret").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, s.Get("/welcome.102", "AirComix:secret:x").StatusCode);
            Assert.Contains("allowDownload", s.Get("/welcome.102", "AirComix:secret").Content.ReadAsStringAsync().Result);
            // A raw request with a lower-case header name still passes, so the Authorization
            // header is matched without regard to case.
            Assert.StartsWith("HTTP/1.1 200", Support.Raw(s.Port, "/welcome.102", "authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("AirComix:secret")) + "\r\n"));
        }

        [Fact]
        public void RootListsTheSharedFolders()
        {
            using var s = new Running();
            // At the root each shared folder is listed by its last path part. The text form writes
            // one name per line, each ending in a newline.
            Assert.Equal("Root\n", s.Text("/"));
            Assert.Equal("{\"Directories\":[\"Root\"],\"Files\":[]}", s.Text("/?json"));
        }

        [Fact]
        public void FolderListsFoldersAndArchivesThenImages()
        {
            using var s = new Running();
            // Archives are listed with the folders under Directories, and the folders come before
            // the archives. Images come last, under Files.
            Assert.Equal("sub\nbook.zip\npage.png\n", s.Text("/Root"));
            Assert.Equal("{\"Directories\":[\"sub\",\"book.zip\"],\"Files\":[\"page.png\"]}", s.Text("/Root?json"));
        }

        [Fact]
        public void ArchiveListsItsTopFoldersAndImages()
        {
            using var s = new Running();
            // An archive is browsed like a folder, and only its top-level entries show at each
            // level. A sub-folder path inside the archive lists just that folder's images.
            Assert.Equal("ch1\nch10\ncover.png\n", s.Text("/Root/book.zip"));
            Assert.Equal("p1.png\n", s.Text("/Root/book.zip/ch1"));
            Assert.Equal("{\"Directories\":[],\"Files\":[\"p2.png\"]}", s.Text("/Root/book.zip/ch10?json"));
        }

        [Fact]
        public void ImagesAreSentAndCounted()
        {
            using var s = new Running();
            var pages = s.Server.TotalPages;
            var mega = s.Server.TotalMega;
            Assert.Equal(File.ReadAllBytes(Path.Combine(s.Root, "page.png")), s.Bytes("/Root/page.png"));
            // The entry inside the zip must come back with exactly the bytes that Support.Png
            // builds, so archive images are sent unchanged.
            Assert.Equal(Support.Png(10, Color.Gray, Color.Gray), s.Bytes("/Root/book.zip/ch1/p1.png"));
            // Each image sent adds one page, so the two requests above add 2.
            Assert.Equal(pages + 2, s.Server.TotalPages);
            Support.Until(() => s.Server.TotalMega > mega);
        }

        /// <summary>
        /// Decodes a thumbnail reply, requires a 400 by 400 PNG, and returns its centre pixel,
        /// whose colour tells which source image the thumbnail was made from.
        /// </summary>
        static Color Thumbnail(byte[] png)
        {
            using var image = new Bitmap(new MemoryStream(png));
            Assert.Equal(ImageFormat.Png, image.RawFormat);
            Assert.Equal(new Size(400, 400), image.Size);
            return image.GetPixel(200, 200);
        }

        [Fact]
        public void ThumbnailsComeFromTheFirstImageAndAreCached()
        {
            using var s = new Running();
            Assert.Equal(Color.Yellow.ToArgb(), Thumbnail(s.Bytes("/Root.thm")).ToArgb());
            Assert.Equal(Color.Lime.ToArgb(), Thumbnail(s.Bytes("/Root/book.zip.thm")).ToArgb());
            // A name ending in .thm asks for the thumbnail of that folder or archive.
            var spread = s.Bytes("/Root/sub.thm");
            Assert.Equal(Color.Blue.ToArgb(), Thumbnail(spread).ToArgb());
            File.Delete(Path.Combine(s.Root, "sub", "spread.png"));
            // The image is deleted, yet the same bytes come back, so the second request is served
            // from a cache and not rebuilt.
            Assert.Equal(spread, s.Bytes("/Root/sub.thm"));
        }

        [Fact]
        public void UnknownOrEscapingPathsGetNoContent()
        {
            using var s = new Running();
            Assert.Equal(HttpStatusCode.NoContent, s.Get("/Other/page.png").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, s.Get("/Root/missing.txt").StatusCode);
            // A raw request is needed here, because HttpClient would remove the dot segments
            // before sending. The same path without them gets 200.
            Assert.StartsWith("HTTP/1.1 204", Support.Raw(s.Port, "/Root/../Root/page.png"));
            Assert.StartsWith("HTTP/1.1 200", Support.Raw(s.Port, "/Root/page.png"));
        }

        [Fact]
        public void RequestsAreLoggedWhenAsked()
        {
            var folder = Support.TempDir();
            var before = Directory.GetCurrentDirectory();
            // The current directory belongs to the whole process, so it is moved to a temporary
            // folder only for this test and is always restored in finally.
            Directory.SetCurrentDirectory(folder);
            try
            {
                using var s = new Running("{\"Log\": true}");
                s.Text("/welcome.102");
                // The log file is named after the current UTC date and holds the client address
                // and the path, separated by a tab.
                var file = Path.Combine(folder, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".txt");
                Support.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("127.0.0.1\t/welcome.102"));
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }

        [Fact]
        public void StoppedServerCanStartAgainOnItsPort()
        {
            // Not wrapped in using, because the server is stopped by hand and a second one must
            // then take the same port.
            var s = new Running();
            s.Server.Stop();
            Thread.Sleep(200);
            Assert.ThrowsAny<Exception>(() => Support.Raw(s.Port, "/welcome.102"));
            // The new server is built from the same saved settings, so Start binds s.Port again;
            // the short sleep before lets the old listener release it.
            var again = new AirComixServer();
            Assert.True(again.Start());
            try
            {
                Assert.Contains("allowDownload", Support.Raw(s.Port, "/welcome.102"));
            }
            finally
            {
                again.Stop();
            }
        }

        [Fact]
        public void RequestBodiesAreReadAndEveryRequestIsAnsweredOrClosed()
        {
            var server = new HttpServer102();
            // The responder echoes the request body, and it throws when the body is "fail".
            server.SetResponder(c => { if (c.Body == "fail") throw new InvalidOperationException(); c.Response(c.Body); });
            var port = Support.FreePort();
            Assert.True(server.Start(port));
            try
            {
                // A lower-case content-length header is honoured, so the three body bytes are read
                // and echoed back.
                Assert.Equal("HTTP/1.1 200 Ok\r\n\r\nabc", Support.Raw(port, "/", "content-length: 3\r\n", "abc"));
                Assert.Equal("HTTP/1.1 200 Ok\r\n\r\n", Support.Raw(port, "/", "Content-Length: 0\r\n"));
                // When the responder throws, the connection is closed without sending a single
                // byte.
                Assert.Equal("", Support.Raw(port, "/", "Content-Length: 4\r\n", "fail"));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void SettingsKeepAPinAndTheChoices()
        {
            var dir = Support.UseNewConfig();
            var first = new AirComixServer();
            var saved = JObject.Parse(File.ReadAllText(Support.ConfigFile(dir)));
            Assert.Matches(@"^\d{10}$", (string)saved["PinNumber"]);
            Assert.Matches(@"^\d{3}-\d{3}-\d{4}$", first.DashedPinNumber);
            Assert.False(string.IsNullOrEmpty((string)saved["Token"]));
            first.Port = 4321;
            first.Password = "pw";
            first.AddSharedFolder("/some/Folder");
            first.AllowDownload = false;

            var reloaded = new AirComixServer();
            // The setters save straight away: a fresh instance reads back every value with no
            // explicit save call.
            Assert.Equal((4321, "pw", false, first.PinNumber), (reloaded.Port, reloaded.Password, reloaded.AllowDownload, reloaded.PinNumber));
            Assert.Equal(new[] { "/some/Folder" }, reloaded.SharedFolders);

            // Changing the pin in the file without its matching check value makes the next load
            // create a new pin, unlike both the edited pin and the old one.
            var edited = File.ReadAllText(Support.ConfigFile(dir)).Replace(first.PinNumber, "1234567890");
            File.WriteAllText(Support.ConfigFile(dir), edited);
            var replaced = new AirComixServer().PinNumber;
            Assert.NotEqual("1234567890", replaced);
            Assert.NotEqual(first.PinNumber, replaced);
        }

        [Fact]
        public void PinNumbersAlwaysHaveTenDigits()
        {
            // 10000 samples check that the pin keeps its ten digits even when its leading digits
            // are zero.
            Assert.All(Enumerable.Range(0, 10000), _ => Assert.Matches(@"^\d{10}$", AirComixOptions.CreatePinNumber()));
        }
    }
}
