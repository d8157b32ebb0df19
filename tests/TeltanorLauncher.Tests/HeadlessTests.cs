using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Teltanor.Launcher;
using Teltanor.Patching;
using Xunit;

namespace TeltanorLauncher.Tests {
    /// <summary>
    /// One test a job, through the exe as its user runs it.
    /// </summary>
    public class HeadlessTests {
        static Dictionary<string, object> Data(Dictionary<string, object> result) { return Sandbox.Data(result); }

        [Fact]
        public void UpdateInstallsTheFirstRelease() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                var result = Data(box.Headless("update"));
                Assert.Equal("release-1", result["releaseId"]);
                Assert.Equal(2, result["downloadedFiles"]);
                Assert.Equal("client 1", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
                var state = Data(box.Headless("state"));
                Assert.Equal("1.0", ((Dictionary<string, object>)state["installed"])["version"]);
            }
        }

        [Fact]
        public void SecondReleaseUpdatesRemovesAndReusesMovedContent() {
            using (var box = new Sandbox()) {
                box.Game("Content/maps/r1/world.bin", "world data");
                box.Game("TeltanorOnline_Data/old.dat", "old");
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                box.Headless("update");
                Directory.Delete(Path.Combine(box.GameDir, "Content/maps/r1"), true);
                File.Delete(Path.Combine(box.GameDir, "TeltanorOnline_Data/old.dat"));
                box.Game("Content/maps/r2/world.bin", "world data");
                box.Game("TeltanorOnline.exe", "client 2");
                box.Publisher.Publish(box.GameDir, 2, "2.0");
                var result = Data(box.Headless("update"));
                Assert.Equal(1, result["reusedFiles"]);
                Assert.Equal(1, result["downloadedFiles"]);
                Assert.Contains("TeltanorOnline_Data/old.dat", ((ArrayList)result["removedFiles"]).Cast<string>());
                Assert.False(File.Exists(box.Installed("TeltanorOnline_Data/old.dat")));
                Assert.Equal("world data", File.ReadAllText(box.Installed("Content/maps/r2/world.bin")));
                Assert.Equal("client 2", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
            }
        }

        [Fact]
        public void VerifyListsADamagedFileAndRepairRestoresIt() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                box.Headless("update");
                File.WriteAllText(box.Installed("TeltanorOnline.exe"), "damaged");
                var verify = Data(box.Headless("verify"));
                Assert.Equal(new[] { "TeltanorOnline.exe" }, ((ArrayList)verify["changedFiles"]).Cast<string>());
                Assert.Equal("damaged", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
                var repair = Data(box.Headless("repair"));
                Assert.True((bool)repair["success"]);
                Assert.Equal("client 1", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
            }
        }

        [Fact]
        public void PlanAndSummaryGiveTheSizes() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                var plan = Data(box.Headless("plan"));
                Assert.Equal(10, Convert.ToInt64(plan["plannedDownloadBytes"]));
                Assert.Equal(2, ((ArrayList)plan["changedFiles"]).Count);
                var summary = Data(box.Headless("summary"));
                Assert.Equal(2 * 10 + 64L * 1024 * 1024, Convert.ToInt64(summary["requiredBytes"]));
                Assert.Equal(ContentProtocol.Sha256Bytes(File.ReadAllBytes(Path.Combine(box.Publisher.Folder, "manifest.json"))), summary["manifestSha256"]);
                Assert.False(File.Exists(box.Installed("TeltanorOnline.exe")));
            }
        }

        [Fact]
        public void StartupChecksTheReleaseAndNamesItsSource() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                var startup = Data(box.Headless("startup"));
                Assert.Equal(false, startup["needsFolder"]);
                Assert.Equal(box.Publisher.Latest, startup["source"]);
                Assert.Equal("release-1", ((Dictionary<string, object>)startup["plan"])["releaseId"]);
            }
        }

        [Fact]
        public void AnUpdateLockHeldByAnotherProcessRefusesThePlan() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                Directory.CreateDirectory(box.Installed(".teltanor"));
                using (var held = new FileStream(box.Installed(".teltanor/update.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    held.Lock(0, 1);
                    var refused = box.Headless("plan", 2);
                    Assert.Equal(false, refused["success"]);
                    Assert.Contains("Gra lub inna aktualizacja jest uruchomiona. Zamknij ją i spróbuj ponownie.", (string)refused["error"]);
                }
                Assert.Equal(true, box.Headless("plan")["success"]);
            }
        }

        [Fact]
        public void AnActionOutsideTheHeadlessListIsRefused() {
            using (var box = new Sandbox()) {
                var result = box.Headless("launch", 2);
                Assert.Equal(false, result["success"]);
                Assert.Contains("Niedozwolona operacja testowa.", (string)result["error"]);
            }
        }

        [Fact]
        public void HistoryListsFinishedRunsNewestFirst() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                box.Headless("update");
                box.Headless("repair");
                var backend = new OnlineBackend(box.LauncherDir, null);
                var history = ((List<UpdateHistoryEntry>)backend.Invoke("history", new Dictionary<string, object>()).Result);
                Assert.Equal(new[] { "repair", "update" }, history.Select(h => h.action));
                Assert.True(history.All(h => h.success && h.releaseId == "release-1"));
            }
        }

        [Fact]
        public void ARefusedSaveStoresNothing() {
            using (var box = new Sandbox()) {
                var backend = new OnlineBackend(box.LauncherDir, null);
                var bad = new Dictionary<string, object> { { "Theme", "navy" }, { "OnlineUpdateUrl", "http://evil.invalid/latest.json" } };
                Assert.Throws<AggregateException>(() => backend.Invoke("save", bad).Wait());
                backend.Save(new Dictionary<string, object> { { "Theme", "black" } });
                var settings = (Dictionary<string, string>)new OnlineBackend(box.LauncherDir, null).State()["settings"];
                Assert.Equal("black", settings["Theme"]);
                Assert.Equal("", settings["OnlineUpdateUrl"]);
                Assert.Throws<InvalidDataException>(() => backend.Save(new Dictionary<string, object> { { "Colour", "red" } }));
            }
        }

        static int FreePort() {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in update server with the pinned https channel and the content mirror,
        /// and waits until it has published release 1.
        /// </summary>
        static System.Diagnostics.Process ServeOverThePinnedChannel(Sandbox box, System.Collections.Concurrent.ConcurrentQueue<string> log) {
            string tests = Path.GetDirectoryName(typeof(HeadlessTests).Assembly.Location);
            string server = Path.Combine(tests.Replace(Path.Combine("tests", "TeltanorLauncher.Tests", "bin"), Path.Combine("stubs", "ReleaseServer", "bin")).Replace("net48", "net10.0"), "ReleaseServer.dll");
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + server + "\" --game \"" + box.GameDir + "\" --state \"" + Path.Combine(box.Root, "server") + "\" --launcher \"" + box.LauncherDir + "\" --channel --mirror --http-port " + FreePort() + " --https-port " + FreePort()) { UseShellExecute = false, RedirectStandardOutput = true };
            var process = System.Diagnostics.Process.Start(start);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) log.Enqueue(e.Data); };
            process.BeginOutputReadLine();
            for (int i = 0; i < 300 && !log.Any(line => line.StartsWith("release-1")); i++) System.Threading.Thread.Sleep(100);
            return process;
        }

        /// <summary>
        /// Against the stand-in update server: the pinned https channel with the content mirror,
        /// and a channel whose certificate is not the pinned one.
        /// </summary>
        [Fact]
        public void UpdateGoesOverThePinnedChannelAndItsMirror() {
            using (var box = new Sandbox()) {
                var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
                using (var process = ServeOverThePinnedChannel(box, log)) {
                    try {
                        var result = Data(box.Headless("update"));
                        Assert.Equal("release-1", result["releaseId"]);
                        Assert.Equal("client 1", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
                        Assert.Contains(log, line => line.StartsWith("https /latest.json 200"));
                        Assert.Equal(2, log.Count(line => line.StartsWith("http /mirror/") && line.EndsWith(" 200")));
                        string config = Path.Combine(box.LauncherDir, "launcher-config.json");
                        File.WriteAllText(config, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(config), "[0-9a-f]{64}", new string('0', 64)));
                        Assert.Contains("Certyfikat kanału aktualizacji nie jest zaufany.", (string)box.Headless("plan", 2)["error"]);
                    }
                    finally { process.Kill(); }
                }
            }
        }

        [Fact]
        public void StartupUsesTheSignedCopyWhenTheChannelIsDown() {
            using (var box = new Sandbox()) {
                using (var process = ServeOverThePinnedChannel(box, new System.Collections.Concurrent.ConcurrentQueue<string>())) {
                    try { box.Headless("update"); }
                    finally { process.Kill(); process.WaitForExit(); }
                }
                var startup = Data(box.Headless("startup"));
                Assert.Equal("Korzystanie z podpisanej kopii informacji o wydaniu.", startup["warning"]);
                Assert.Equal(Path.Combine(box.Installed(".teltanor/channel-cache"), "latest.json"), startup["source"]);
                Assert.Equal(true, ((Dictionary<string, object>)startup["plan"])["upToDate"]);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task LaunchStartsTheInstalledGame() {
            using (var box = new Sandbox()) {
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(HeadlessTests).Assembly.Location), "TeltanorOnline.exe"), Path.Combine(box.GameDir, "TeltanorOnline.exe"), true);
                File.WriteAllText(Path.Combine(box.LauncherDir, "launcher-config.json"), Publisher.Json.Serialize(new LauncherConfig { latestUrl = box.Publisher.Latest, privateUpdateUrl = "", gameArguments = "-mode test" }));
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                box.Headless("update");
                var backend = new OnlineBackend(box.LauncherDir, null);
                var launched = await backend.Invoke("launch", new Dictionary<string, object>());
                int id = (int)launched.GetType().GetProperty("processId").GetValue(launched);
                string record = box.Installed("launched.txt");
                for (int i = 0; i < 300 && (!File.Exists(record) || File.ReadAllLines(record).Length < 2); i++) await System.Threading.Tasks.Task.Delay(100);
                Assert.True(id > 0);
                Assert.Equal(new[] { "arguments: -mode test", "folder: " + box.InstallDir }, File.ReadAllLines(record));
            }
        }

        [Fact]
        public void RollbackAfterTwoUpdatesBringsTheFirstReleaseBack() {
            using (var box = new Sandbox()) {
                box.Publisher.Publish(box.GameDir, 1, "1.0");
                box.Headless("update");
                box.Game("TeltanorOnline.exe", "client 2");
                box.Publisher.Publish(box.GameDir, 2, "2.0");
                box.Headless("update");
                using (var engine = new PatchEngine(box.InstallDir, box.Publisher.Latest, null, box.Publisher.Trust())) {
                    var result = engine.RollbackAsync().Result;
                    Assert.True(result.success, result.error);
                    Assert.Equal("release-1", result.releaseId);
                }
                Assert.Equal("client 1", File.ReadAllText(box.Installed("TeltanorOnline.exe")));
                Assert.Equal("1.0", ((Dictionary<string, object>)Data(box.Headless("state"))["installed"])["version"]);
            }
        }
    }
}
