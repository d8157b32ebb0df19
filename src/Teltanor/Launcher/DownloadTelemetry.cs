/*
 * Tracks the progress of a multi-file download that runs on several tasks, and turns it into a
 * status line. Download workers call Position, Receive, Active, Complete, Retry and Finish as they
 * go, and every one of these takes the single gate lock. Snapshot copies the counters into a
 * DownloadSnapshot, with a speed taken over a sliding window of timed samples and a remaining-time
 * estimate. ShouldReport limits how often progress is pushed out. DownloadDisplay.Format renders a
 * snapshot as one line of text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Teltanor.Launcher {
    sealed class DownloadTelemetry {
        readonly object gate = new object();
        /// <summary>
        /// Per-file byte position, indexed by the file's place in the download list. Position
        /// overwrites the value and does not add to it, so a file that restarts at zero also lowers
        /// the completed total that Snapshot sums.
        /// </summary>
        readonly long[] positions;
        /// <summary>
        /// Expected byte count of all files in this download. It is used both as the displayed
        /// total and as the base for the remaining-time estimate.
        /// </summary>
        readonly long total;
        /// <summary>
        /// Timed samples of the cumulative received count. The head of the queue is the start of
        /// the speed window.
        /// </summary>
        readonly Queue<Sample> samples = new Queue<Sample>();
        /// <summary>
        /// Clock in seconds. It can be supplied through the constructor; otherwise it defaults to a
        /// Stopwatch started in the constructor.
        /// </summary>
        readonly Func<double> now;
        readonly bool remote;
        /// <summary>
        /// Bytes actually read from any source. This only ever grows, while positions can move
        /// back, so the two values may differ.
        /// </summary>
        long received;
        int active;
        int completed;
        int retries;
        bool finished;
        /// <summary>
        /// -1 means never. The first ShouldReport call therefore passes, and Snapshot reports a
        /// speed of 0 until Receive has run once.
        /// </summary>
        double lastReport = -1;
        double lastData = -1;

        struct Sample {
            public double time;
            public long bytes;
        }

        /// <summary>
        /// The zero sample taken at construction anchors the speed window, so the first Receive
        /// already yields a rate measured from the start.
        /// </summary>
        internal DownloadTelemetry(int files, long bytes, bool network, Func<double> clock = null) {
            positions = new long[files];
            total = bytes;
            remote = network;
            var watch = Stopwatch.StartNew();
            now = clock ?? (() => watch.Elapsed.TotalSeconds);
            samples.Enqueue(new Sample { time = now(), bytes = 0 });
        }

        internal void Position(int index, long bytes) {
            lock (gate) positions[index] = bytes;
        }

        /// <summary>
        /// Adds the bytes, stamps lastData, appends a sample holding the new cumulative total, then
        /// trims old samples. All of this happens under one lock, so samples stay in time order.
        /// </summary>
        internal void Receive(int bytes) {
            lock (gate) {
                received += bytes;
                lastData = now();
                samples.Enqueue(new Sample { time = lastData, bytes = received });
                Trim(lastData);
            }
        }

        /// <summary>
        /// Drops samples older than 6 seconds but always keeps at least two. For example, with
        /// samples at 0, 1 and 7.5 and time 8, only the sample at 0 goes; the one at 1 stays
        /// because the count has reached two.
        /// </summary>
        void Trim(double time) {
            while (samples.Count > 2 && samples.Peek().time < time - 6.0) samples.Dequeue();
        }

        internal void Active(int delta) {
            lock (gate) active += delta;
        }

        internal void Complete() {
            lock (gate) completed++;
        }

        internal void Retry() {
            lock (gate) retries++;
        }

        internal void Finish() {
            lock (gate) finished = true;
        }

        /// <summary>
        /// Returns true at most once per 0.2 seconds unless force is set. A forced true also moves
        /// lastReport, so it restarts the interval.
        /// </summary>
        internal bool ShouldReport(bool force = false) {
            lock (gate) {
                var time = now();
                if (!force && time - lastReport < 0.2) return false;
                lastReport = time;
                return true;
            }
        }

        internal DownloadSnapshot Snapshot() {
            lock (gate) {
                var time = now();
                Trim(time);
                var oldest = samples.Peek();
                // A rate is shown only if data arrived in the last 4 seconds. Otherwise speed is
                // 0, so a stalled connection shows the waiting text rather than an old rate.
                var recent = lastData >= 0 && time - lastData < 4.0;
                // Bytes received since the oldest kept sample, divided by the time since that
                // sample, with the time floored at 0.1 s. For example, oldest sample (2.0 s, 1
                // MiB), now 6.0 s with 9 MiB received: 8 MiB / 4 s = 2 MiB/s.
                var speed = recent ? (received - oldest.bytes) / Math.Max(0.1, time - oldest.time) : 0;
                var completedBytes = positions.Sum();
                // remainingSeconds is -1 when speed is at most 1 B/s, and Format then hides the
                // estimate. Otherwise it is the bytes still missing (never below 0) divided by
                // speed: 100 MiB missing at 2 MiB/s gives 50 s.
                return new DownloadSnapshot {
                    bytesCompleted = completedBytes,
                    bytesTotal = total,
                    receivedBytes = received,
                    activeFiles = active,
                    completedFiles = completed,
                    totalFiles = positions.Length,
                    retries = retries,
                    bytesPerSecond = speed,
                    remainingSeconds = speed > 1 ? Math.Max(0, total - completedBytes) / speed : -1,
                    finished = finished,
                    remote = remote
                };
            }
        }
    }

    /// <summary>
    /// Plain copy of the telemetry state at one moment. Later telemetry changes do not alter it.
    /// </summary>
    public sealed class DownloadSnapshot {
        public long bytesCompleted;
        public long bytesTotal;
        public long receivedBytes;
        public int activeFiles;
        public int completedFiles;
        public int totalFiles;
        public int retries;
        public double bytesPerSecond;
        public double remainingSeconds;
        public bool finished;
        public bool remote;
    }

    static class DownloadDisplay {
        /// <summary>
        /// Shows GiB with two decimals from 1 GiB upward, and MiB with one decimal below that;
        /// 536870912 bytes gives 512.0 MiB. ToString has no culture argument, so the decimal
        /// separator follows the current culture.
        /// </summary>
        internal static string Bytes(long bytes) {
            return bytes >= 1073741824L
                ? (bytes / 1073741824.0).ToString("0.00") + " GiB"
                : (bytes / 1048576.0).ToString("0.0") + " MiB";
        }

        /// <summary>
        /// Returns empty text for a null snapshot and a fixed message once the download is
        /// finished. Otherwise the line is: speed or waiting text, completed/total size, optional
        /// time left, parallel file count, and retries only when there are any.
        /// </summary>
        internal static string Format(DownloadSnapshot s) {
            if (s == null) return "";
            if (s.finished) return "Przygotowano pliki · zapis i weryfikacja";
            var speedText = s.bytesPerSecond > 1
                ? (s.bytesPerSecond / 1048576.0).ToString("0.00") + " MiB/s"
                : "Łączenie / oczekiwanie na dane";
            var eta = "";
            // A negative, infinite or NaN estimate leaves eta empty; Snapshot's -1 lands here.
            if (s.remainingSeconds >= 0 && !double.IsInfinity(s.remainingSeconds) && !double.IsNaN(s.remainingSeconds)) {
                // The estimate is capped at 31536000 seconds (365 days).
                var t = TimeSpan.FromSeconds(Math.Min(s.remainingSeconds, 31536000));
                // Days are shown only from one day up, then hours within the day. For example,
                // 90061 s gives "1d 01:01:01", while 3725 s gives "01:02:05" from TotalHours.
                eta = " · pozostało " + (t.TotalDays >= 1 ? ((int)t.TotalDays).ToString() + "d " : "") +
                      (t.Days > 0 ? t.Hours : (int)t.TotalHours).ToString("00") + ":" +
                      t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
            }
            return speedText + " · " + Bytes(s.bytesCompleted) + " / " + Bytes(s.bytesTotal) + eta +
                   " · pliki równolegle: " + s.activeFiles + (s.retries > 0 ? " · wznowienia: " + s.retries : "");
        }
    }
}
