/*
 * Runs the built launcher's UI self-check under xvfb-run and tests the static URL rules in
 * LauncherForm. The self-check test copies the build output into a fresh temporary tree and starts
 * the launcher with a QA directory. It then reads error.txt, result.json and the screenshots from
 * that directory. The two rule tests pass lists of accepted and refused URLs to LauncherForm.Local
 * and LauncherForm.ValidateExternalLink.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TeltanorLauncher.Tests {
    /// <summary>
    /// The launcher window: its own UI self-check under Xvfb, and the rules for what the page may
    /// load and open.
    /// </summary>
    public class WindowTests {
        [Fact]
        public void UiSelfCheckPassesWithItsScreenshots() {
            string tests = Path.GetDirectoryName(typeof(WindowTests).Assembly.Location);
            // Finds the launcher build by replacing the tests/TeltanorLauncher.Tests/bin segment
            // of this assembly's folder with src/bin, so both builds must share the same subfolder
            // layout below bin.
            string build = tests.Replace(Path.Combine("tests", "TeltanorLauncher.Tests", "bin"), Path.Combine("src", "bin"));
            string root = Path.Combine(Path.GetTempPath(), "teltanor-qa-" + Guid.NewGuid().ToString("N"));
            try {
                foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories)) {
                    // Adding one to build.Length also drops the separator, which leaves each
                    // file's path relative to the build folder.
                    string target = Path.Combine(root, "launcher", file.Substring(build.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                string qa = Path.Combine(root, "qa");
                var start = new ProcessStartInfo("xvfb-run", "-a mono TeltanorLauncher.exe --qa-dir \"" + qa + "\"") { WorkingDirectory = Path.Combine(root, "launcher"), UseShellExecute = false };
                // Points XDG_DATA_HOME inside the temporary root, so anything the launcher writes
                // there is removed along with the root.
                start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(root, "data");
                using (var process = Process.Start(start)) {
                    // Waits at most 180000 ms, which is three minutes, then kills the process and
                    // fails the test.
                    if (!process.WaitForExit(180000)) { process.Kill(); throw new TimeoutException("--qa-dir"); }
                }
                // If error.txt exists, its text becomes the assertion message.
                Assert.False(File.Exists(Path.Combine(qa, "error.txt")), File.Exists(Path.Combine(qa, "error.txt")) ? File.ReadAllText(Path.Combine(qa, "error.txt")) : "");
                var result = Publisher.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(qa, "result.json")));
                Assert.Equal(true, result["passed"]);
                // The self-check must report exactly one startup call.
                Assert.Equal(1, result["startupCalls"]);
                foreach (string name in new[] { "forest", "navy", "black", "updates", "settings" }) {
                    byte[] png = File.ReadAllBytes(Path.Combine(qa, "launcher-" + name + ".png"));
                    // Each screenshot must be larger than 1000 bytes and begin with the four
                    // listed bytes; the screenshot's name is the failure message.
                    Assert.True(png.Length > 1000 && png.Take(4).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 }), name);
                }
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        [Fact]
        public void OnlyTheLocalIndexCountsAsLocal() {
            // Only this exact https URL counts as local; a different scheme, port, path, query,
            // user info or host suffix, or text that is not a URL, is refused.
            Assert.True(LauncherForm.Local("https://launcher.teltanor.local/index.html"));
            foreach (string other in new[] { "http://launcher.teltanor.local/index.html", "https://launcher.teltanor.local:8443/index.html",
                "https://launcher.teltanor.local/other.html", "https://launcher.teltanor.local/index.html?x=1", "https://user@launcher.teltanor.local/index.html",
                "https://launcher.teltanor.local.evil.example/index.html", "not a url" })
                Assert.False(LauncherForm.Local(other), other);
        }

        [Fact]
        public void OnlyTheSiteAndTheCommunityLinksOpen() {
            // Accepted links come back as a Uri equal to the input.
            foreach (string allowed in new[] { "https://game-site.example/news", "https://www.game-site.example/", "https://discord.gg/exampleinvite", "https://www.instagram.com/example.game/" })
                Assert.Equal(new Uri(allowed), LauncherForm.ValidateExternalLink(allowed));
            // An invite with a trailing slash or a different code is refused, just like a wrong
            // scheme, a port, user info, a foreign host or a javascript link.
            foreach (string refused in new[] { "http://game-site.example/", "https://game-site.example:8443/", "https://user@game-site.example/",
                "https://discord.gg/exampleinvite/", "https://discord.gg/other", "https://evil.example/", "javascript:alert(1)" })
                Assert.Throws<InvalidOperationException>(() => LauncherForm.ValidateExternalLink(refused));
        }
    }
}
