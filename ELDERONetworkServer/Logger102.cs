/*
 * Collects formatted log lines in a shared concurrent queue and writes them out only when
 * FlushAsync runs the current flusher. By default the flusher prints to the console.
 * UseDailyLogFile switches it to appending to one file per UTC day and sets the prefix to the
 * host's first IPv4 address. WriteLine keeps the queue near 10000 entries by dropping the oldest.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ELDERO.Network.Server {
    public static class Logger102 {
        static ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();
        static string prefix;
        /// <summary>
        /// Starting at MinValue makes the first file flush always pick a path.
        /// </summary>
        static DateTime dailyLogDate = DateTime.MinValue;
        static string dailyLogFolder;
        static string dailyLogPath;

        static Func<ConcurrentQueue<string>, Task> asyncFlusher = FlushToConsole;

        public static void SetPrefix(string text) {
            prefix = text;
        }

        static Task FlushToConsole(ConcurrentQueue<string> queue) {
            // Counting first means lines added during a flush wait for the next flush.
            int count = queue.Count;
            if(count > 0) {
                string line = null;
                for(int i = 0; i < count; i++) {
                    if(!queue.TryDequeue(out line)) {
                        break;
                    }
                    Console.Write(line);
                }
            }
            return Task.FromResult(0);
        }

        static async Task FlushToDailyLogFile(ConcurrentQueue<string> queue) {
            int count = queue.Count;
            if(count == 0) return;
            var date = DateTime.UtcNow;
            // Only the date part is compared, so the path changes at UTC midnight, while line
            // timestamps use local time.
            if(date.Date > dailyLogDate.Date) {
                // Zero padding gives names such as 0005-03-07.txt for year 5, month 3, day 7.
                dailyLogPath = Path.Combine(dailyLogFolder, date.Year.ToString("D4") + "-" + date.Month.ToString("D2") + "-" + date.Day.ToString("D2") + ".txt");
                dailyLogDate = date;
            }
            string line = null;
            using(var stream = File.Open(dailyLogPath, FileMode.Append, FileAccess.Write, FileShare.Read))
            using(var writer = new StreamWriter(stream, new UTF8Encoding(false))) {
                for(int i = 0; i < count; i++) {
                    if(!queue.TryDequeue(out line)) {
                        break;
                    }
                    await writer.WriteAsync(line);
                }
            }
        }

        public static void UseDailyLogFile(string folder) {
            dailyLogFolder = folder;
            // Also default prefix to IP address
            prefix = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString();
            asyncFlusher = FlushToDailyLogFile;
        }

        public static void SetFlusher(Func<ConcurrentQueue<string>, Task> newFlusher) {
            asyncFlusher = newFlusher;
        }

        public static Task FlushAsync() {
            return asyncFlusher(logQueue);
        }

        public static void WriteException(Exception e) {
            WriteLine("{0}", e);
        }

        public static void WriteLine(string logFormat, params object[] args) {
            try {
                string text = string.Format(logFormat, args);
                if(prefix != null) {
                    text = string.Format("[{0}] [{1}] [{2}]\r\n", DateTime.Now, prefix, text);
                }else {
                    text = string.Format("[{0}] [{1}]\r\n", DateTime.Now, text);
                }
                logQueue.Enqueue(text);
                // One line is dropped per call, so 10001 queued lines become 10000.
                if(logQueue.Count > 10000) {
                    string line = null;
                    logQueue.TryDequeue(out line);
                }
            }catch(Exception) {
            }
        }
    }
}
