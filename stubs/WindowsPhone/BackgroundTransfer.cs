// Stand-in for Microsoft.Phone.BackgroundTransfer: queued requests really download their URI with
// HTTP into their DownloadLocation in isolated storage when the host lets transfers run, raising
// progress and status events on the app's thread, and complete with the server's status code.
// As on the phone the queue outlives the app: each change writes it to a file in isolated storage
// that the app never reads, and each start of the app gets the requests back as new objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;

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

        public string RequestId { get; private set; } = Guid.NewGuid().ToString();
        public Uri RequestUri { get; }
        public string Method { get; set; } = "GET";
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// The preferences are stored but never read: a transfer runs whenever the host lets it. On
        /// the phone, None makes a transfer wait for Wi-Fi and external power.
        /// </summary>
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
            BackgroundTransferService.Save();
            TransferStatusChanged?.Invoke(this, new BackgroundTransferEventArgs(this));
        }

        internal void Run()
        {
            SetStatus(TransferStatus.Transferring);
            try
            {
                // Method is never read, so every transfer is a GET that downloads. The phone also
                // supports POST requests that upload a file.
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

        internal XElement ToXml()
        {
            return new XElement("Request",
                new XAttribute("RequestId", RequestId),
                new XAttribute("RequestUri", RequestUri.OriginalString),
                new XAttribute("DownloadLocation", DownloadLocation.OriginalString),
                Tag == null ? null : new XAttribute("Tag", Tag),
                new XAttribute("TransferPreferences", TransferPreferences),
                new XAttribute("TransferStatus", TransferStatus),
                new XAttribute("StatusCode", StatusCode),
                new XAttribute("BytesReceived", BytesReceived),
                new XAttribute("TotalBytesToReceive", TotalBytesToReceive));
        }

        internal static BackgroundTransferRequest FromXml(XElement saved)
        {
            return new BackgroundTransferRequest(new Uri((string)saved.Attribute("RequestUri")))
            {
                RequestId = (string)saved.Attribute("RequestId"),
                DownloadLocation = new Uri((string)saved.Attribute("DownloadLocation"), UriKind.RelativeOrAbsolute),
                Tag = (string)saved.Attribute("Tag"),
                TransferPreferences = Enum.Parse<TransferPreferences>((string)saved.Attribute("TransferPreferences")),
                TransferStatus = Enum.Parse<TransferStatus>((string)saved.Attribute("TransferStatus")),
                StatusCode = (long)saved.Attribute("StatusCode"),
                BytesReceived = (long)saved.Attribute("BytesReceived"),
                TotalBytesToReceive = (long)saved.Attribute("TotalBytesToReceive"),
            };
        }

        private void Save(Stream body)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Nothing checks that DownloadLocation lies under /shared/transfers. Nothing caps
                // how many requests an app may queue. The phone's Add enforces both.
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
        private const string QueueFile = "BackgroundTransferQueue.xml";
        private static readonly List<BackgroundTransferRequest> queue = new List<BackgroundTransferRequest>();

        /// <summary>A new list each time, so the app may remove requests while it walks one.</summary>
        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            // Each call returns the same request objects in a new list. On the phone, each read of
            // Requests creates new request objects, so event handlers have to be attached again.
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
            Save();
        }

        public static BackgroundTransferRequest Find(string requestId)
        {
            return queue.FirstOrDefault(r => r.RequestId == requestId);
        }

        /// <summary>The phone starts the app: the saved requests come back as new objects, with no handlers.</summary>
        public static void Load()
        {
            queue.Clear();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(QueueFile)) return;
                using (IsolatedStorageFileStream file = store.OpenFile(QueueFile, FileMode.Open, FileAccess.Read))
                {
                    queue.AddRange(XElement.Load(file).Elements().Select(BackgroundTransferRequest.FromXml));
                }
            }
        }

        internal static void Save()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (IsolatedStorageFileStream file = store.CreateFile(QueueFile))
            {
                new XElement("Requests", queue.Select(request => request.ToXml())).Save(file);
            }
        }

        /// <summary>The host lets the queued transfers that are not completed run, one by one.</summary>
        public static void RunQueued()
        {
            foreach (BackgroundTransferRequest request in Requests)
            {
                // Each transfer runs to its end on the calling thread before the next one starts.
                // On the phone, transfers proceed in the background while the app keeps running.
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
