// Stand-in for Microsoft.Phone.BackgroundTransfer: queued requests really download their URI with
// HTTP into their DownloadLocation in isolated storage when the host lets transfers run, raising
// progress and status events on the app's thread, and complete with the server's status code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus
    {
        None, Transferring, Waiting, WaitingForWiFi, WaitingForExternalPower,
        WaitingForExternalPowerDueToBatterySaverMode, WaitingForNonVoiceBlockingNetwork, Paused, Completed, Unknown
    }

    public enum TransferPreferences { None, AllowCellular, AllowBattery, AllowCellularAndBattery }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; }
    }

    public sealed class BackgroundTransferRequest : IDisposable
    {
        private static readonly HttpClient http = new HttpClient();

        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
        }

        public string RequestId { get; } = Guid.NewGuid().ToString();
        public Uri RequestUri { get; }
        public string Method { get; set; } = "GET";
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; private set; }
        public long StatusCode { get; private set; }
        public long BytesReceived { get; private set; }
        public long TotalBytesToReceive { get; private set; }

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        /// <summary>Releases nothing the app reads again: the request stays queued.</summary>
        public void Dispose() { }

        internal void SetStatus(TransferStatus status)
        {
            TransferStatus = status;
            TransferStatusChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
        }

        internal void Run()
        {
            SetStatus(TransferStatus.Transferring);
            try
            {
                using (HttpResponseMessage response = http.GetAsync(RequestUri, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    StatusCode = (long)response.StatusCode;
                    TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                    if (response.IsSuccessStatusCode) Save(response.Content.ReadAsStream());
                }
            }
            catch (HttpRequestException)
            {
                // No server answered: the transfer completes without a status code.
            }
            SetStatus(TransferStatus.Completed);
        }

        private void Save(Stream body)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string path = DownloadLocation.OriginalString.TrimStart('/');
                store.CreateDirectory(Path.GetDirectoryName(path));
                using (IsolatedStorageFileStream file = store.CreateFile(path))
                {
                    var buffer = new byte[65536];
                    int read;
                    while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, read);
                        BytesReceived += read;
                        TransferProgressChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
                    }
                }
            }
        }
    }

    public static class BackgroundTransferService
    {
        private static readonly List<BackgroundTransferRequest> queue = new List<BackgroundTransferRequest>();

        /// <summary>A new list each time, so the app may remove requests while it walks one.</summary>
        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { return queue.ToList(); }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            if (queue.Contains(request)) throw new InvalidOperationException("The request is already queued.");
            queue.Add(request);
            request.SetStatus(TransferStatus.Waiting);
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            queue.Remove(request);
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            return queue.FirstOrDefault(r => r.RequestId == requestId);
        }

        /// <summary>The host lets the queued transfers that are not completed run, one by one.</summary>
        public static void RunQueued()
        {
            foreach (BackgroundTransferRequest request in Requests)
            {
                if (queue.Contains(request) && request.TransferStatus != TransferStatus.Completed) request.Run();
            }
        }

        /// <summary>The host reports a phone condition (a waiting state) to the queued transfers.</summary>
        public static void ReportCondition(TransferStatus status)
        {
            foreach (BackgroundTransferRequest request in Requests)
            {
                if (queue.Contains(request) && request.TransferStatus != TransferStatus.Completed) request.SetStatus(status);
            }
        }
    }
}
