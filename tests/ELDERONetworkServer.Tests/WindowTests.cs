/*
 * Runs the built server program as a child process, types commands into its standard input and
 * waits for the windows it prints. App starts the pin service, writes fresh settings and launches
 * the program. Send then advances through the collected output so that each wait only sees text
 * printed after the last match. The tests click buttons by their action selector, type into
 * outlets, answer the open panel with the next line and check both the printed controls and the
 * settings file or the HTTP port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace ELDERONetworkServer.Tests
{
    // The built program, run with its stand-in Cocoa host: commands on standard input, windows printed.
    sealed class App : IDisposable
    {
        /// <summary>
        /// Output arrives on a reader thread, so output is always read and written under its lock.
        /// seen is the index in output up to which text has already been matched.
        /// </summary>
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        int seen;
        public readonly string Config;

        public App(string settings = null)
        {
            Support.StartPinService();
            // Config holds the folder chosen by Support.UseNewConfig, and Settings reads the
            // config file in it.
            Config = Support.UseNewConfig(settings);
            // The program is started through dotnet with both standard streams redirected. Its
            // AppKit reads one command per input line and prints each window to output.
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ELDERONetworkServer.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            process = Process.Start(info);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        public string Settings => File.ReadAllText(Support.ConfigFile(Config));

        // Types the lines, then waits for the text in what the program printed since the last
        // text waited for, and returns that.
        public string Send(string expected, params string[] lines)
        {
            foreach (var line in lines)
                process.StandardInput.WriteLine(line);
            string shown = null;
            Support.Until(() =>
            {
                lock (output) shown = output.ToString(seen, output.Length - seen);
                return shown.Contains(expected);
            });
            // For example, if shown is "abcXYZdef" and expected is "XYZ", seen moves on by 3 + 3 =
            // 6. The text "def" after the match stays for the next Send.
            seen += shown.IndexOf(expected) + expected.Length;
            return shown;
        }

        public void Dispose()
        {
            // Closing input makes the program's ReadLine return null, which ends its command loop.
            // A program still running after ten seconds is killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }

    public class WindowTests
    {
        /// <summary>
        /// This is the main window's last printed control, so seeing it means the whole window has
        /// been printed.
        /// </summary>
        const string MainWindowPrinted = "button: Status -> StatusButtonClicked:";

        /// <summary>
        /// For example, Settings(5000) gives {"Port":5000,"SharedFolders":[]}, and with folder
        /// /tmp/x the array holds "/tmp/x".
        /// </summary>
        static string Settings(int port, string folder = null) =>
            $"{{\"Port\":{port},\"SharedFolders\":[{(folder == null ? "" : "\"" + folder + "\"")}]}}";

        /// <summary>
        /// Any HTTP reply counts as answering, even 401 or 204; a refused connection counts as not
        /// answering.
        /// </summary>
        static bool Answers(int port)
        {
            try { return Support.Raw(port, "/welcome.102").StartsWith("HTTP/1.1"); }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void LaunchShowsTheSettingsAndStartsWhenFoldersAreShared()
        {
            using (var app = new App())
            {
                var shown = app.Send(MainWindowPrinted);
                // With no shared folder the server does not start at launch; the default port is
                // 31257.
                Assert.Contains("startLabel: Server Stopped\nstartButton: Start", shown);
                Assert.Matches(@"pinNumber: \d{3}-\d{3}-\d{4}\n", shown);
                Assert.Contains("portNumber: 31257\n", shown);
                Assert.Contains("allowDownload: Allow download [On]", shown);
            }
            var port = Support.FreePort();
            using (var app = new App(Settings(port, Support.SharedFolder())))
            {
                Assert.Contains("startLabel: Server Running", app.Send(MainWindowPrinted));
                Assert.True(Answers(port));
            }
        }

        [Fact]
        public void AddFolderSharesItOnce()
        {
            using var app = new App();
            var folder = Support.SharedFolder();
            // The open panel reads the next input line as the chosen folder, so the path follows
            // the click.
            app.Send($"tableView: [{folder}] selected row -1", "AddFolderClicked:", folder);
            Assert.Contains(folder, app.Settings);
            app.Send("This folder already exists in the list.", "AddFolderClicked:", folder);
            // The third add shows the panel, then the empty line sent below cancels it, and the
            // list keeps its one folder.
            app.Send("Choose a folder:", "AddFolderClicked:");
            Assert.Contains($"tableView: [{folder}] selected row -1", app.Send(MainWindowPrinted, ""));
        }

        [Fact]
        public void StartButtonStartsAndStopsTheServer()
        {
            var port = Support.FreePort();
            using var app = new App(Settings(port));
            app.Send(MainWindowPrinted);
            var shown = app.Send(MainWindowPrinted, "StartButtonClicked:");
            Assert.Contains("startLabel: Server Running\nstartButton: Stop", shown);
            Assert.True(Answers(port));
            shown = app.Send("startButton: Start", "StartButtonClicked:");
            Assert.Contains("startLabel: Server Stopped", shown);
            Assert.False(Answers(port));
            // An empty line only prints the key window again, which shows the program still reads
            // commands after the stop.
            app.Send(MainWindowPrinted, "");
        }

        [Fact]
        public void PortChangeChecksTheNumberAndRestartsTheServer()
        {
            var port = Support.FreePort();
            var newPort = Support.FreePort();
            using var app = new App(Settings(port, Support.SharedFolder()));
            // The first click makes the port field editable and turns the button into Confirm. The
            // second click checks what was typed.
            var shown = app.Send("changeButton: Confirm", "PortChangeClicked:");
            Assert.Contains($"portNumber: {port} (editable)", shown);
            app.Send("Please insert a valid port number.", "portNumber abc", "PortChangeClicked:");
            // A valid number saves the port and turns the button back into Change. The server then
            // answers only on the new port.
            shown = app.Send("changeButton: Change", $"portNumber {newPort}", "PortChangeClicked:");
            Assert.Contains($"portNumber: {newPort}\n", shown);
            Assert.Contains($"\"Port\":{newPort},", app.Settings);
            Assert.True(Answers(newPort));
            Assert.False(Answers(port));
        }

        [Fact]
        public void TypedPasswordIsSavedAndAsked()
        {
            var port = Support.FreePort();
            using var app = new App(Settings(port, Support.SharedFolder()));
            // Typing into the password field raises its Changed event, which saves the password
            // and sets it on the running server with no button press.
            app.Send("password: secret", "password secret");
            Assert.Contains("\"Password\":\"secret\"", app.Settings);
            Assert.StartsWith("HTTP/1.1 401", Support.Raw(port, "/welcome.102"));
        }

        [Fact]
        public void DownloadCheckboxTurnsDownloadOff()
        {
            var port = Support.FreePort();
            using var app = new App(Settings(port, Support.SharedFolder()));
            // A click flips the checkbox before its action runs, so the action sees Off and saves
            // false.
            app.Send("allowDownload: Allow download [Off]", "AllowDownloadChanged:");
            Assert.Contains("\"AllowDownload\":false", app.Settings);
            Assert.Contains("allowDownload=False", Support.Raw(port, "/welcome.102"));
        }

        [Fact]
        public void RemoveFolderTakesTheSelectedRow()
        {
            using var app = new App(Settings(Support.FreePort(), Support.SharedFolder()));
            app.Send("Please select folder to remove.", "RemoveFolderClicked:");
            // "tableView 0" selects the first row, so the remove that follows takes the only
            // folder.
            app.Send("tableView: [] selected row -1", "tableView 0", "RemoveFolderClicked:");
            Assert.Contains("\"SharedFolders\":[]", app.Settings);
        }

        [Fact]
        public void TestConnectionTellsWhetherTheServerIsReachable()
        {
            var port = Support.FreePort();
            using (var app = new App(Settings(port)))
            {
                app.Send("OK. Server should be accessible from the internet.", "TestConnectionClicked:");
                // The next app uses the same port, so the test waits until this one has really let
                // it go.
                Support.Until(() => !Answers(port));
            }
            // Holding the port with another listener makes the program's start fail; it reports
            // that first and then the failed reachability check.
            var other = new TcpListener(IPAddress.Any, port);
            other.Start();
            try
            {
                using var app = new App(Settings(port));
                app.Send("Can not start server.", "TestConnectionClicked:");
                app.Send("This server can not accept remote access.");
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public void StatusWindowShowsTheCountsUntilOK()
        {
            using var app = new App();
            // The status button opens a modal window whose last control is the OK button.
            var shown = app.Send("button: OK -> OKButtonClicked:", "StatusButtonClicked:");
            // The fields fill in after the remote address comes, the last one last: an empty line prints them again.
            Support.Until(() => (shown = app.Send("button: OK -> OKButtonClicked:", "")).Contains("bytesPerHour: 0.00M"));
            Assert.Contains("localIP: 127.0.0.1\nremoteIP: 127.0.0.1\n", shown);
            Assert.Contains("started: Not yet\nage: 0.00 Hours\ntotalPages: 0 Pages\npagePerHour: 0.00 Pages\ntotalBytes: 0.00M\nbytesPerHour: 0.00M", shown);
            // OK ends the modal loop and brings back the main window; the next command checks that
            // it still takes input.
            app.Send("== MainWindow ==", "OKButtonClicked:");
            app.Send("allowDownload: Allow download [Off]", "AllowDownloadChanged:");
        }

        [Fact]
        public void ReopenShowsTheMainWindow()
        {
            using var app = new App();
            app.Send(MainWindowPrinted);
            // "reopen" calls the delegate's reopen handler, which must print the main window
            // again.
            app.Send(MainWindowPrinted, "reopen");
        }
    }
}
