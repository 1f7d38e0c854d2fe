// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through System.Net.Http.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient sClient = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly string itsUrl;
        readonly string itsMethod;
        readonly Dictionary<string, string> itsHeaders = new Dictionary<string, string>();
        readonly CancellationTokenSource itsCancel = new CancellationTokenSource();
        volatile bool itsDone;
        long itsBytesSent;
        long itsBytesReceived;
        long itsBytesToReceive;

        public UnityWebRequest(string theUrl, string theMethod) { itsUrl = theUrl; itsMethod = theMethod; }

        public static UnityWebRequest Get(string theUrl) => new UnityWebRequest(theUrl, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public float uploadProgress => Progress(Interlocked.Read(ref itsBytesSent), uploadHandler?.data?.Length ?? 0);
        public float downloadProgress => Progress(Interlocked.Read(ref itsBytesReceived), Interlocked.Read(ref itsBytesToReceive));

        // Bytes moved over bytes expected; where the size is unknown, 0 until done.
        float Progress(long theMoved, long theTotal)
        {
            if (itsDone) return 1f;
            return theTotal > 0 ? Math.Min(1f, (float)theMoved / theTotal) : 0f;
        }

        /// <summary>
        /// An empty name is stored as it is here, while Unity throws an ArgumentException for a
        /// null or empty header name.
        /// </summary>
        public void SetRequestHeader(string theName, string theValue) { itsHeaders[theName] = theValue; }

        /// <summary>
        /// Each call starts a new send on the thread pool, so a second call sends the request
        /// again; Unity instead throws an InvalidOperationException once the request has already
        /// been sent.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var anOperation = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(() => Send(anOperation));
            return anOperation;
        }

        async Task Send(UnityWebRequestAsyncOperation theOperation)
        {
            try
            {
                using var aMessage = new HttpRequestMessage(new HttpMethod(itsMethod), itsUrl);
                if (uploadHandler != null) aMessage.Content = new CountingContent(uploadHandler.data ?? new byte[0], this);
                foreach (var h in itsHeaders)
                {
                    if (!aMessage.Headers.TryAddWithoutValidation(h.Key, h.Value) && aMessage.Content != null)
                    {
                        aMessage.Content.Headers.Remove(h.Key);
                        aMessage.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                using var aTimeout = CancellationTokenSource.CreateLinkedTokenSource(itsCancel.Token);
                if (timeout > 0) aTimeout.CancelAfter(TimeSpan.FromSeconds(timeout));
                using var aResponse = await sClient.SendAsync(aMessage, HttpCompletionOption.ResponseHeadersRead, aTimeout.Token);
                Interlocked.Exchange(ref itsBytesToReceive, aResponse.Content.Headers.ContentLength ?? 0);
                using var aStream = await aResponse.Content.ReadAsStreamAsync(aTimeout.Token);
                using var aBodyStream = new MemoryStream();
                byte[] aChunk = new byte[ChunkSize];
                int aRead;
                while ((aRead = await aStream.ReadAsync(aChunk, aTimeout.Token)) > 0)
                {
                    aBodyStream.Write(aChunk, 0, aRead);
                    Interlocked.Add(ref itsBytesReceived, aRead);
                }
                byte[] aBody = aBodyStream.ToArray();
                responseCode = (long)aResponse.StatusCode;
                if (downloadHandler != null) downloadHandler.data = aBody;
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + aResponse.ReasonPhrase;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = itsCancel.IsCancellationRequested ? "Request aborted" : "Request timeout";
            }
            catch (Exception anException)
            {
                result = Result.ConnectionError;
                error = anException.InnerException?.Message ?? anException.Message;
            }
            // Here completion is marked from the thread-pool task, after result, error and
            // responseCode are set; Unity updates the operation on the main thread.
            itsDone = true;
            theOperation.progress = 1f;
            theOperation.isDone = true;
        }

        public void Abort() { itsCancel.Cancel(); }

        const int ChunkSize = 16384;

        // Writes the upload in chunks and counts the bytes sent, for uploadProgress.
        sealed class CountingContent : HttpContent
        {
            readonly byte[] itsData;
            readonly UnityWebRequest itsRequest;
            public CountingContent(byte[] theData, UnityWebRequest theRequest) { itsData = theData; itsRequest = theRequest; }

            protected override async Task SerializeToStreamAsync(Stream theStream, TransportContext theContext)
            {
                Interlocked.Exchange(ref itsRequest.itsBytesSent, 0);
                for (int i = 0; i < itsData.Length; i += ChunkSize)
                {
                    int aCount = Math.Min(ChunkSize, itsData.Length - i);
                    await theStream.WriteAsync(itsData, i, aCount);
                    Interlocked.Add(ref itsRequest.itsBytesSent, aCount);
                }
            }

            protected override bool TryComputeLength(out long theLength) { theLength = itsData.Length; return true; }
        }

        /// <summary>
        /// This body is empty, so nothing is released; Unity's Dispose by default also disposes the
        /// attached upload and download handlers.
        /// </summary>
        public void Dispose() { }
    }

    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public partial class UploadHandler
    {
        public byte[] data { get; protected set; }
    }

    public partial class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] theData) { data = theData; }
    }

    public partial class DownloadHandler
    {
        public byte[] data { get; internal set; }
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public partial class DownloadHandlerBuffer : DownloadHandler { }
}
