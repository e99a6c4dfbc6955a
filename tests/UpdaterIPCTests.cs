/*
 * Tests UpdaterIPC by pairing an updater made with CreateUpdaterIPC and blades made with
 * ConnectToUpdater in the same process. Most blades come from ConnectBlade, whose handlers reply
 * according to a closure the test can flip between calls. Each test checks what ask and tell
 * return, which request files are left in the IPC folder, and what the posted telemetry line
 * contains. That line is read back by capturing standard output around PostTelemetry.
 */
using EPNetUpdaterIPC;
using EPNetUtils.Helper.Log;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace EPNetUpdaterIPC.Tests
{
    /// <summary>
    /// One class, so its tests run one at a time: the IPC folder is static in UpdaterIPC and
    /// follows the ProgramData variable that each test points at a fresh temporary folder.
    /// </summary>
    public class UpdaterIPCTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder, since xUnit builds a new class
        /// instance for every test.
        /// </summary>
        readonly string _programData = Path.Combine(Path.GetTempPath(), "updater-ipc-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Log lines are dropped, so the tests check only return values, files and telemetry.
        /// </summary>
        readonly CallbackLogManager _log = new CallbackLogManager(line => { });

        public UpdaterIPCTests()
        {
            Directory.CreateDirectory(_programData);
            // The trailing separator keeps the Windows-style rest of the path inside this folder.
            Environment.SetEnvironmentVariable("ProgramData", _programData + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Runs after each test and deletes the folder recursively, along with the IPC folder and
        /// any files the updater left in it.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(_programData, true);
        }

        /// <summary>
        /// EPTelemetry writes each event to standard output, so redirecting Console.Out for one
        /// PostTelemetry call returns exactly that event's line.
        /// </summary>
        static string PostedEvent(UpdaterIPC updater)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                updater.PostTelemetry();
            }
            finally
            {
                // Restoring in finally keeps later console output from going to the StringWriter,
                // even if posting throws.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// A blade that answers both requests ready or not ready as <paramref name="ready"/> says.
        /// </summary>
        UpdaterIPC ConnectBlade(string bladeId, Func<bool> ready)
        {
            // Both handlers read ready() each time they run, so changing the captured variable
            // changes the next reply without reconnecting.
            UpdaterIPC blade = UpdaterIPC.ConnectToUpdater(_log, bladeId);
            blade.IsBladeReadyForUpdate += () =>
            {
                if (ready()) blade.ReplyBladeReadyForUpdate(); else blade.ReplyBladeNotReadyForUpdate();
            };
            blade.NotifyBladeFileUpdateFinish += () =>
            {
                if (ready()) blade.ReplyBladeReadyAfterUpdate(); else blade.ReplyBladeNotReadyAfterUpdate();
            };
            return blade;
        }

        [Fact]
        public void AskReturnsWhetherTheBladeAnswersReady()
        {
            bool ready = true;
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (ConnectBlade("A1", () => ready))
            {
                // The same ask returns true while the blade replies ready and false once it
                // replies not ready.
                Assert.True(updater.AskBladeReadyForUpdate("A1"));
                ready = false;
                Assert.False(updater.AskBladeReadyForUpdate("A1"));
            }
        }

        [Fact]
        public void TellReturnsWhetherTheBladeIsReadyAfterUpdate()
        {
            bool ready = true;
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (ConnectBlade("A1", () => ready))
            {
                Assert.True(updater.TellBladeFileUpdateFinish("A1"));
                ready = false;
                Assert.False(updater.TellBladeFileUpdateFinish("A1"));
            }
        }

        [Fact]
        public void NoAnswerTimesOutAndLeavesNoRequestFile()
        {
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (ConnectBlade("B2", () => true))
            {
                // Only B2 listens, so nobody answers the request for A1; with 1 as the second
                // argument the ask gives up and returns false.
                Assert.False(updater.AskBladeReadyForUpdate("A1", 1));
                // After the timeout, no request file for any blade may remain in the IPC folder.
                Assert.Empty(Directory.GetFiles(Path.Combine(updater.DataDirectory, "UpdaterIPC"), "*_request*"));
            }
        }

        [Fact]
        public void ReplyFailsOnUpdaterSideAndWithNoRequestWaiting()
        {
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (UpdaterIPC blade = UpdaterIPC.ConnectToUpdater(_log, "A1"))
            {
                // An updater-side instance is expected to fail all four replies.
                Assert.False(updater.ReplyBladeReadyForUpdate());
                Assert.False(updater.ReplyBladeNotReadyForUpdate());
                Assert.False(updater.ReplyBladeReadyAfterUpdate());
                Assert.False(updater.ReplyBladeNotReadyAfterUpdate());

                // A blade with no request waiting also fails to reply.
                Assert.False(blade.ReplyBladeReadyForUpdate());
            }
        }

        [Fact]
        public async Task SecondRequestWhileTheFirstWaitsFailsAndTheFirstIsAnswered()
        {
            using (var asked = new ManualResetEventSlim())
            using (var answer = new ManualResetEventSlim())
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (UpdaterIPC blade = UpdaterIPC.ConnectToUpdater(_log, "A1"))
            {
                // The handler signals asked, then blocks until answer is set, which holds the
                // first request open while the second one is made.
                blade.IsBladeReadyForUpdate += () =>
                {
                    asked.Set();
                    answer.Wait();
                    blade.ReplyBladeReadyForUpdate();
                };

                // The first ask runs on the thread pool because it blocks until the blade replies.
                Task<bool> first = Task.Run(() => updater.AskBladeReadyForUpdate("A1"));
                // Waits up to 10000 ms for the blade to receive the first request.
                Assert.True(asked.Wait(10000));

                // A second ask for the same blade while the first is still waiting is expected to
                // return false at once.
                Assert.False(updater.AskBladeReadyForUpdate("A1"));
                answer.Set();
                Assert.True(await first);
            }
        }

        [Fact]
        public void PostedTelemetryCarriesTheCountsAndSuccessOfTheAsks()
        {
            bool ready = true;
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (ConnectBlade("A1", () => ready))
            {
                Assert.True(updater.AskBladeReadyForUpdate("A1"));
                // The trailing space keeps True from matching a longer value.
                Assert.Contains("DataString4=True ", PostedEvent(updater));

                Assert.True(updater.AskBladeReadyForUpdate("A1"));
                ready = false;
                Assert.False(updater.AskBladeReadyForUpdate("A1"));
                string posted = PostedEvent(updater);

                Assert.StartsWith("122011 ", posted);
                Assert.Contains("DataString4=False ", posted);
                // After the first post, two more asks are made, one ready and one not. The event
                // is then expected to start with the number 122011, carry the last result as
                // DataString4, and have DataNum1 at 2 and DataNum2 at 1.
                Assert.Contains("DataNum1=2 DataNum2=1 ", posted);
            }
        }

        [Fact]
        public void FileNameWithoutOneUnderscoreRaisesNoBladeEvent()
        {
            int requests = 0;
            using (UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log))
            using (UpdaterIPC blade = UpdaterIPC.ConnectToUpdater(_log, "A1"))
            {
                blade.IsBladeReadyForUpdate += () =>
                {
                    Interlocked.Increment(ref requests);
                    blade.ReplyBladeReadyForUpdate();
                };

                string folder = Path.Combine(updater.DataDirectory, "UpdaterIPC");
                // Neither name has exactly one underscore: the first has none and the second has
                // two. Writing and deleting each file fires folder events that must not reach the
                // blade's handler.
                foreach (string name in new[] { "A1request-ready.updaterIPC", "A1_request-ready_x.updaterIPC" })
                {
                    File.WriteAllText(Path.Combine(folder, name), "");
                    File.Delete(Path.Combine(folder, name));
                }

                // The malformed files' events come before this request's, so its answer means they
                // were seen.
                Assert.True(updater.AskBladeReadyForUpdate("A1"));
                // Only the genuine request reached the handler.
                Assert.Equal(1, requests);
            }
        }

        [Fact]
        public void UnwritableFolderIsLoggedAndAskFailsWithTheIOError()
        {
            // With ProgramData pointing below a regular file, the IPC folder cannot be created
            // under it.
            string regularFile = Path.Combine(_programData, "file");
            File.WriteAllText(regularFile, "");
            Environment.SetEnvironmentVariable("ProgramData", regularFile + Path.DirectorySeparatorChar);

            UpdaterIPC updater = UpdaterIPC.CreateUpdaterIPC(_log);

            // The ask is expected to fail, and the posted line must carry a System.IO exception
            // and not the text for a request that was not registered.
            Assert.False(updater.AskBladeReadyForUpdate("A1", 1));
            string posted = PostedEvent(updater);
            Assert.Contains("DataString4=False ", posted);
            Assert.Contains("System.IO.", posted);
            Assert.DoesNotContain("not registered request", posted);
            updater.Dispose();
        }
    }
}
