/*
 * Fetches a remote file to a local path on a worker thread. It resumes by HTTP range request when
 * the partial file on disk matches the byte count this instance has already written. Run creates a
 * fresh cancellation source for each attempt, checks free space before a fresh start, then hands
 * off to Start. Start streams 8 KB blocks until end of stream, a pause, or an abort triggered by
 * Cancel. Progress is shared between Run, Start and Completed, and the total size comes from a
 * cached request for the response length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.AndroidPlayer {
    public class Download {
        /// <summary>
        /// Before a fresh start, free bytes on the target drive must be at least this many times
        /// the download size; a 1,000,000,000-byte image needs 2,500,000,000 bytes free.
        /// </summary>
        const double freeSpaceMultiplier = 2.5;
        public delegate Task DownloadCompletedDelegate();
        public delegate void ProgressChangedDelegate(long progress);
        /// <summary>
        /// Non-null and undisposed only while a Run is in progress; Run uses that to refuse a
        /// second concurrent run, and Cancel uses it to reach the live token.
        /// </summary>
        CTS cts;
        /// <summary>
        /// Bytes written to the file by this instance; it starts at 0, so resuming works only
        /// across Run calls on the same object.
        /// </summary>
        long Progress;
        string fileName = "";
        string address;
        bool paused;
        private object _lock = new object();
        /// <summary>
        /// Total size from the server's response length, fetched on first use.
        /// </summary>
        Lazy<long> downloadSize;

        [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
        static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        DownloadCompletedDelegate downloadCompleted;
        public event DownloadCompletedDelegate DownloadCompleted
        {
            // Adds the handler with a compare-and-swap retry loop, so concurrent subscribers don't
            // overwrite each other's updates and no lock is taken.
            add
            {
                DownloadCompletedDelegate handler = this.downloadCompleted;
                DownloadCompletedDelegate comparand;
                do
                {
                    comparand = handler;
                    DownloadCompletedDelegate combined = (DownloadCompletedDelegate)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange<DownloadCompletedDelegate>(ref this.downloadCompleted, combined, comparand);
                }
                while (handler != comparand);
            }
            // Same retry loop as add, but removing the handler.
            remove
            {
                DownloadCompletedDelegate handler = this.downloadCompleted;
                DownloadCompletedDelegate comparand;
                do
                {
                    comparand = handler;
                    DownloadCompletedDelegate remaining = (DownloadCompletedDelegate)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange<DownloadCompletedDelegate>(ref this.downloadCompleted, remaining, comparand);
                }
                while (handler != comparand);
            }
        }

        ProgressChangedDelegate progressChanged;
        public event ProgressChangedDelegate ProgressChanged
        {
            add
            {
                ProgressChangedDelegate handler = this.progressChanged;
                ProgressChangedDelegate comparand;
                do
                {
                    comparand = handler;
                    ProgressChangedDelegate combined = (ProgressChangedDelegate)Delegate.Combine(comparand, value);
                    handler = Interlocked.CompareExchange<ProgressChangedDelegate>(ref this.progressChanged, combined, comparand);
                }
                while (handler != comparand);
            }
            remove
            {
                ProgressChangedDelegate handler = this.progressChanged;
                ProgressChangedDelegate comparand;
                do
                {
                    comparand = handler;
                    ProgressChangedDelegate remaining = (ProgressChangedDelegate)Delegate.Remove(comparand, value);
                    handler = Interlocked.CompareExchange<ProgressChangedDelegate>(ref this.progressChanged, remaining, comparand);
                }
                while (handler != comparand);
            }
        }


        /// <summary>
        /// Root of the target path, such as C:\ for a file on drive C, used for the free-space
        /// query.
        /// </summary>
        string dirName
        {
            get
            {
                return System.IO.Directory.GetDirectoryRoot(this.fileName);
            }
        }

        public Download(string address, string fileName) {
            this.address = address;
            this.fileName = fileName;

            // With PublicationOnly a failed size request is not cached, so the next access to
            // DownloadSize retries it; the 10-second timeout bounds how long that access can
            // block.
            downloadSize = new Lazy<long>(() => {
                var webRequest = baseRequest(address);
                webRequest.Timeout = 10000;
                using (var response =  (HttpWebResponse)webRequest.GetResponse()) {
                    return response.ContentLength;
                }
            }, LazyThreadSafetyMode.PublicationOnly);
        }

        static HttpWebRequest baseRequest(string address) {
            var webRequest = (HttpWebRequest)WebRequest.Create(address);

            // Default credentials go on both the request and the system proxy, so a proxy that
            // demands authentication gets them for every request built here.
            webRequest.Credentials = CredentialCache.DefaultNetworkCredentials;
            webRequest.Proxy = WebRequest.DefaultWebProxy;
            webRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;

            return webRequest;
        }

        /// <summary>
        /// Decodes the whole body as ASCII, so any non-ASCII byte comes back as a question mark.
        /// </summary>
        public static string DownloadString(string address) {
            var webRequest = baseRequest(address);
            using (var response =  (HttpWebResponse)webRequest.GetResponse()) {
                using (var sr = new StreamReader(response.GetResponseStream(), Encoding.ASCII)) {
                    return sr.ReadToEnd();
                }
            }
        }
        
        bool Completed
        {
            // An empty body of size 0 never counts as complete, because Progress must be non-zero.
            get { return Progress != 0 && Progress == this.DownloadSize; }
        }

        public long DownloadSize {
            get {
                return downloadSize.Value;
            }
        }

        bool Paused
        {
            // Locked because Pause is called from the caller's thread while Start reads the flag
            // on a worker thread.
            get { lock(_lock) return paused; }
            set { lock(_lock) paused = value; }
        }

        public void Pause()
        {
            this.Paused = true;
        }

        public async Task Run() {
            // Cleared first so a resumed run doesn't stop after its first block.
            this.Paused = false;
            if (cts != null && !cts.IsDisposed) return;
            cts = new CTS();
            try
            {
                // Keeps the resume offset only if the file exists and its length equals Progress,
                // and otherwise restarts at 0; a new instance that finds a 5,000-byte file keeps 0
                // and overwrites it.
                Progress = (!File.Exists(fileName) || new System.IO.FileInfo(fileName).Length != Progress) ? 0 : Progress;
                bool low = false;
                // Any failure in the size lookup or the native call is swallowed and leaves low
                // false, so the download goes ahead without the check.
                try {
                    if (Progress == 0) {
                        string drive = dirName;
                        // The native free-space call expects a root that ends in a backslash, and
                        // a network share root comes back without one.
                        if (!drive.EndsWith("\\")) drive += "\\";

                        ulong freeBytesAvailable, totalBytes, totalFreeBytes;
                        // Compares the bytes available to the caller, not the disk's total free
                        // bytes, against the scaled size.
                        low = Download.GetDiskFreeSpaceEx(drive, out freeBytesAvailable, out totalBytes, out totalFreeBytes)
                            && freeBytesAvailable < DownloadSize * freeSpaceMultiplier;
                    }
                } catch { }
                if (low)
                {
                    throw new IOException("Low space available on disk.");
                }

                try
                {
                    // Skips the transfer when an earlier run on this object already received every
                    // byte, so Run goes straight to firing completion.
                    if (!Completed)
                    {
                        await Task.Run(() => Start(Progress, cts.Token)).ConfigureAwait(false); //do not resume on UI thread
                    }
                }
                catch (Exception x)
                {
                    // Web errors keep Progress so the next Run resumes with a range request; any
                    // other error resets it so the next Run starts over.
                    if (x is WebException)
                    {
                        // A timeout while paused is treated as a normal stop.
                        if (((WebException)x).Status == WebExceptionStatus.Timeout && Paused)
                        {
                            return;
                        }
                    }
                    else
                    {
                        Progress = 0;
                    }
                    // Cancel aborts the request, which surfaces here as an exception; when
                    // cancellation was requested it is swallowed and Run falls through to the
                    // completion check.
                    if (!cts.Token.IsCancellationRequested) throw;
                }
                if (Completed)
                {
                    Logger.Log("Download of {0} completed.", this.address);
                    if (downloadCompleted != null) {
                        // Awaited, so Run finishes only after every handler's task does; after a
                        // transfer they run on a pool thread rather than the caller's context.
                        await Task.WhenAll(downloadCompleted.GetInvocationList().Cast<DownloadCompletedDelegate>().Select(x => x()));
                    }
                }
            }
            finally
            {
                // Disposing marks the source as disposed, which lets the next Run create a new one
                // and turns Cancel into a no-op until then.
                if (cts != null) cts.Dispose();
            }
        }

        public void Cancel()
        {
            if (cts != null && !cts.IsDisposed)
            {
                cts.Cancel();
            }
        }

        /// <summary>
        /// Runs blocking on a pool thread; progress is the byte offset to resume from and must
        /// equal the file's current length.
        /// </summary>
        void Start(long progress, CancellationToken ct) {
            var request = baseRequest(address);
            // Asks for bytes from that offset to the end; with 0 this asks for the whole file.
            request.AddRange(progress);
            request.Timeout = 10000;
            // Timeout bounds getting the response; ReadWriteTimeout bounds each blocking Read at
            // two minutes.
            request.ReadWriteTimeout = 120000;
            // Cancellation aborts the request, so a Read blocked on the network throws instead of
            // waiting out the timeout; the registration ends with this block.
            using (ct.Register(() => request.Abort(), useSynchronizationContext: false)) {
                using (var response = (HttpWebResponse)request.GetResponse()) { // throws WebException
                    // A server that ignores the range sends the whole file again, so it is written
                    // from the start.
                    if (response.StatusCode != HttpStatusCode.PartialContent) Progress = progress = 0;
                    using (Stream input = response.GetResponseStream()) {
                        // Create truncates a stale file on a fresh start, and Append continues
                        // after the bytes already written; FileShare.Read lets other readers open
                        // the file meanwhile.
                        using (FileStream output = new FileStream(fileName, progress == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read)) {
                            byte[] buffer = new byte[8192];
                            long chunk = 0;
                            int received;
                            // Pause is checked once per block, so the loop stops after the current
                            // block is written and Progress equals the file length for the next
                            // Run.
                            while (!Paused) {
                                received = input.Read(buffer, 0, buffer.Length); // throws WebException
                                if (received == 0) break; // EOF
                                output.Write(buffer, 0, received);
                                Progress += received;
                                // chunk counts down from about 1% of the size and starts at 0, so
                                // the first block always reports. With a 1,000,000-byte size it is
                                // reset to 10,000; after two full 8,192-byte reads it reaches
                                // -6,384 and triggers a report.
                                chunk -= received;
                                if (progressChanged != null) {
                                    // The final block reports even when the countdown hasn't run
                                    // out.
                                    if (chunk < 0 || Completed) {
                                        progressChanged?.Invoke(Progress);
                                        chunk = DownloadSize / 100;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
