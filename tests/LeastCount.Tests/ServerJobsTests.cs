/*
 * Starts the LoungeServer program as a child dotnet process for each test, on a port it chooses
 * and with its own temp data folder. Each test then drives feedback, bug reports, play-recording
 * upload, Patch Notes or the update button against it and checks the files it stores. The
 * constructor reads the server's first stdout line to learn its URL, and Dispose kills the
 * process; one test calls Dispose part-way through to take the server down. Booting with -server
 * and the URL turns sending on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using UnityEngine;
using Player = UnityPlayer.Player;
using Xunit;

namespace LeastCount.Tests
{
    /// <summary>Send Feedback, Report Bug, the play recordings, Patch Notes and the update button, against the server
    /// stand-in (stubs/LoungeServer, built with the solution) started on 127.0.0.1 for each test.</summary>
    public class ServerJobsTests : Booted, IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, so Stored sees only this test's files.
        /// </summary>
        readonly string serverData = Path.Combine(Path.GetTempPath(), "lc-lounge-" + Guid.NewGuid().ToString("N"));
        readonly Process server;
        readonly string url;

        public ServerJobsTests()
        {
            // The server's dll is found by swapping the tests path segment for the stubs one in
            // the test output folder.
            string dll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "LeastCount.Tests"), Path.Combine("stubs", "LoungeServer")), "LoungeServer.dll");
            // Port 0 leaves the choice of port to the server, which is why the URL has to be read
            // back from its output.
            server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--port", "0", "--data", serverData }, RedirectStandardOutput = true });
            string first = server.StandardOutput.ReadLine() ?? "";
            // Takes the first word starting with the loopback http prefix and drops a trailing
            // comma; First throws if the line has no such word.
            url = first.Split(' ').First(w => w.StartsWith("http://127.0.0.1:")).TrimEnd(',');
        }

        /// <summary>
        /// The HasExited check makes a second call, after a test's own Dispose, do nothing.
        /// </summary>
        public void Dispose() { if (!server.HasExited) { server.Kill(); server.WaitForExit(); } }

        string[] Stored(string folder) => Directory.GetFiles(Path.Combine(serverData, folder));
        /// <summary>
        /// Types into the element named Box, the message field of the feedback and bug dialogs.
        /// </summary>
        static void Type(string text) => Player.Run($"type {PlayerLoopHost.Elements().First(e => e.Name == "Box").Number} {text}");

        [Fact]
        public void FeedbackIsSentAndStoredAndAnEmptyMessageIsRefused()
        {
            Boot("-server", url);
            Click("Send Feedback");
            // Sending with an empty box stores nothing on the server.
            Click("Send");
            Assert.Empty(Stored("reports"));
            Type("The drinks are fun");
            Click("Send");
            Assert.True(OnScreen("Sent. Thank you!"));
            // Single also proves that exactly one report was stored.
            string json = File.ReadAllText(Stored("reports").Single());
            Assert.Contains("\"kind\":\"feedback\"", json);
            Assert.Contains("\"where\":\"Title\"", json);
            Assert.Contains("\"message\":\"The drinks are fun\"", json);

            // Booted again without -server, sending shows as off.
            Boot();
            Click("Send Feedback");
            Assert.True(OnScreen("Sending is off in this build"));
        }

        [Fact]
        public void ABugReportFromThePauseMenuIsSavedAndSentOrSavedWhenTheServerIsDown()
        {
            Boot("-server", url);
            Click("New Run", 3f);
            Player.Run("key escape");
            Click("Report Bug");
            Type("The bot took two turns");
            Click("Send");
            Assert.True(OnScreen("Sent. Thank you!"));
            string saved = Directory.GetFiles(Path.Combine(DataPath, "BugReports"), "bug-*.txt").Single();
            // A local copy is written even when the send succeeds; a leading BOM is trimmed before
            // the check.
            Assert.StartsWith("Message: The bot took two turns", File.ReadAllText(saved).TrimStart('\uFEFF'));
            string json = File.ReadAllText(Stored("reports").Single());
            Assert.Contains("\"kind\":\"bug\"", json);
            // The report carries a context line naming the round, the phase and the turn.
            Assert.Contains("Round 1 · Round · Turn 1", json);

            // With the server killed, the next Send fails and the dialog reports the local folder
            // it saved to.
            Dispose();
            Player.Wait(1f);
            Click("Report Bug");
            Click("Send");
            Assert.Contains(PlayerLoopHost.Elements(), e => e.Text.StartsWith("Couldn't reach the server. Saved to " + Path.Combine(DataPath, "BugReports")));
        }

        [Fact]
        public void ARecordedRunIsUploadedWithItsHeadersAndTheSentFileDeleted()
        {
            Boot("-autoplay", "-record", "-seed", "5", "-server", url);
            // 150 s of autoplay gives time for at least one recorded batch to be uploaded.
            Player.Wait(150f);
            // Each upload is stored as a .json header with a .gz body of the same name; sorting by
            // name picks the first.
            var meta = Stored("telemetry").Where(f => f.EndsWith(".json")).OrderBy(f => f).ToList();
            Assert.NotEmpty(meta);
            Assert.Contains($"\"run\": \"{G.RunId}\"", File.ReadAllText(meta[0]));
            Assert.Contains($"\"install\": \"{View.PlayRecorder.InstallId}\"", File.ReadAllText(meta[0]));
            Assert.Contains("\"version\": \"0.0.4.1\"", File.ReadAllText(meta[0]));
            using var gz = new StreamReader(new GZipStream(File.OpenRead(meta[0].Replace(".json", ".gz")), CompressionMode.Decompress));
            Assert.StartsWith("{\"type\":\"batch\"", gz.ReadLine());
            Assert.Contains("\"ph\":\"Results\",\"save\":", gz.ReadLine());
            // Once uploads succeed, the local telemetry folder is left empty.
            Assert.Empty(Directory.GetFiles(Path.Combine(DataPath, "telemetry")));
        }

        [Fact]
        public void PatchNotesOpensTheServersPage()
        {
            Boot("-server", url);
            Assert.Contains($"OpenURL: {url}/patchnotes", Player.Run("click Patch Notes"));
        }

        [Fact]
        public void TheUpdateButtonOffersANewerBuildFailsWithoutItAndInstallsIt()
        {
            // A zip in the server's updates folder, carrying a higher version in its name, makes
            // the title offer that update.
            string zip = Path.Combine(serverData, "updates", "LeastCount-0.0.5.0.zip");
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("readme.txt");
            Boot("-server", url);
            Assert.True(OnScreen("Update To 0.0.5.0"));

            // With the zip moved away the download fails. Putting it back and clicking the failed
            // button retries it.
            File.Move(zip, zip + ".gone");
            Click("Update To 0.0.5.0");
            RealTimeUntil(() => OnScreen("Update Failed"));
            Assert.True(OnScreen("Update Failed"));

            File.Move(zip + ".gone", zip);
            Click("Update Failed");
            string unpacked = Path.Combine(DataPath, "Updates", "0.0.5.0", "readme.txt");
            RealTimeUntil(() => File.Exists(unpacked));
            Assert.True(File.Exists(unpacked));
            // Once installed, neither an Installing nor an Update button remains.
            Assert.DoesNotContain(PlayerLoopHost.Elements(), e => e.Text.StartsWith("Installing") || e.Text.StartsWith("Update"));   // installed: nothing more on offer
        }

        /// <summary>The download is polled frame by frame, so it needs real time to arrive.</summary>
        static void RealTimeUntil(Func<bool> done)
        {
            // Sleeps real time as well as stepping the game, for at most 200 rounds of 25 ms,
            // about 5 s of real sleep.
            for (int i = 0; i < 200 && !done(); i++) { Thread.Sleep(25); Player.Wait(0.05f); }
        }
    }
}
