/*
 * Integration tests that drive Service1 end to end against the stub Sage engine and a Python queue
 * server. xUnit builds a fresh instance for each test. The constructor clears the log and earlier
 * Sage output, then writes a two-request queue file and starts the server on port 8766. Each test
 * writes LanreLorService.config, triggers the service and waits for expected lines in
 * ServiceLog.txt. Dispose then kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PriraLix.Tests
{
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The log, the config, the sage company folder and the queue file all live in the test
        /// binary folder.
        /// </summary>
        private string _Folder = AppDomain.CurrentDomain.BaseDirectory;
        private string _Sage;
        private string _Queue;
        private string _Log = AppDomain.CurrentDomain.BaseDirectory + "\\ServiceLog.txt";
        private Process _QueueServer;

        /// <summary>
        /// Exposes the protected start and stop hooks. CallOnStop loads settings itself, since no
        /// OnStart runs before it.
        /// </summary>
        private class TestService : Service1
        {
            public void CallOnStart()
            {
                OnStart(null);
            }

            public void CallOnStop()
            {
                LoadSettings();
                OnStop();
            }
        }

        public ServiceTests()
        {
            _Sage = Path.Combine(_Folder, "sage");
            _Queue = Path.Combine(_Folder, "queue.json");
            // File.Delete does nothing when the file is absent. Clearing these files keeps output
            // from an earlier test from satisfying this test's assertions.
            File.Delete(_Log);
            Directory.CreateDirectory(_Sage);
            File.Delete(Path.Combine(_Sage, "SalesRecord"));
            File.WriteAllText(_Queue, "[{\"Id\":\"7\",\"Type\":\"SalesRecord\",\"Fields\":{\"ACCOUNT_REF\":\"A001\"}},{\"Id\":\"8\",\"Type\":\"SalesRecord\",\"Fields\":{\"ACCOUNT_REF\":\"B002\"}}]");
            // The script path climbs four folders from the binary folder. The script receives a
            // port, the queue file and the token it should accept.
            string arguments = Path.Combine(_Folder, "../../../../stubs/queue_server.py") + " 8766 " + _Queue + " test-token";
            _QueueServer = Process.Start(new ProcessStartInfo("python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading one output line waits for the server's first line before any test polls.
            _QueueServer.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _QueueServer.Kill();
            _QueueServer.WaitForExit();
        }

        private void Configure(params string[] settings)
        {
            // Extra settings must come in key/value pairs and are appended after the defaults. The
            // tests that override Token, Version or Location expect the later entry to take
            // effect.
            string[] all = new[] { "URL", "http://localhost:8766/requests", "Token", "test-token", "Location", _Sage, "Version", "32", "Logging", "On" }.Concat(settings).ToArray();
            string xml = "<configuration><appSettings>";
            for (int i = 0; i < all.Length; i += 2)
            {
                xml += "<add key=\"" + all[i] + "\" value=\"" + all[i + 1] + "\" />";
            }
            File.WriteAllText(Path.Combine(_Folder, "LanreLorService.config"), xml + "</appSettings></configuration>");
        }

        private string Log()
        {
            return File.Exists(_Log) ? File.ReadAllText(_Log) : string.Empty;
        }

        private void WaitForLog(string text)
        {
            // Retries for up to 100 × 100 ms = 10 s, and the final assert fails if the text never
            // appears.
            for (int i = 0; i < 100 && !Log().Contains(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(text, Log());
        }

        [Fact]
        public void PollWritesEachQueuedRequestIntoSage()
        {
            Configure();
            new Service1().ScheduleService();
            WaitForLog("Request 8: written");
            Assert.Contains("Request 7: written", Log());
            // The stub appends one line per record, so the file holds the two requests in queue
            // order. The queue file is expected to be "[]" once both results are posted.
            Assert.Equal(new[] { "ACCOUNT_REF=A001", "ACCOUNT_REF=B002" }, File.ReadAllLines(Path.Combine(_Sage, "SalesRecord")));
            Assert.Equal("[]", File.ReadAllText(_Queue));
        }

        [Fact]
        public void StartLogsSettingsWithTokenMaskedAndPolls()
        {
            Configure("PollingPeriod", "soon");
            new TestService().CallOnStart();
            WaitForLog("Request 8: written");
            Assert.Contains("Token = ********", Log());
            // An unparsable period like "soon" is expected to be logged as 1.
            Assert.Contains("PollingPeriod = 1", Log());
        }

        [Fact]
        public void StopIsLogged()
        {
            Configure();
            new TestService().CallOnStop();
            Assert.Contains("Service is stopped", Log());
        }

        [Fact]
        public void DailyScheduleRunsAPollAtItsTime()
        {
            // Schedules a daily run two seconds ahead, using the service's HH:mm:ss format.
            Configure("Mode", "DAILY", "ScheduledTime", DateTime.Now.AddSeconds(2).ToString("HH:mm:ss"));
            new Service1().ScheduleServiceFull();
            WaitForLog("Request 8: written");
        }

        [Fact]
        public void RefusedQueueMissingSageVersionOrCompanyLeavesRequestsQueued()
        {
            // Fails at three stages in turn, each with a fresh Service1: a wrong token (401), an
            // unregistered engine version, then a missing company folder. Afterwards nothing is
            // written and request 8 is still queued.
            Configure("Token", "wrong");
            new Service1().ScheduleService();
            WaitForLog("401");
            Configure("Version", "99");
            new Service1().ScheduleService();
            WaitForLog("SDOEngine.99: Cannot create");
            Configure("Location", _Sage + "/none", "PollingPeriod", "43200");
            new Service1().ScheduleService();
            WaitForLog("Sage refused to connect");
            WaitForLog("Service is stopped");
            Assert.False(File.Exists(Path.Combine(_Sage, "SalesRecord")));
            Assert.Contains("\"8\"", File.ReadAllText(_Queue));
        }
    }
}
