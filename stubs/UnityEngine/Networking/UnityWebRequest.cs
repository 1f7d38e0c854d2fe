// Stand-in for UnityEngine.Networking.UnityWebRequest: real HTTP through System.Net.Http.
using System;
using System.Collections.Generic;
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

        public UnityWebRequest(string theUrl, string theMethod) { itsUrl = theUrl; itsMethod = theMethod; }

        public static UnityWebRequest Get(string theUrl) => new UnityWebRequest(theUrl, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public float uploadProgress => itsDone ? 1f : 0f;
        public float downloadProgress => itsDone ? 1f : 0f;

        public void SetRequestHeader(string theName, string theValue) { itsHeaders[theName] = theValue; }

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
                if (uploadHandler != null) aMessage.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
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
                using var aResponse = await sClient.SendAsync(aMessage, aTimeout.Token);
                byte[] aBody = await aResponse.Content.ReadAsByteArrayAsync(aTimeout.Token);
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
            itsDone = true;
            theOperation.progress = 1f;
            theOperation.isDone = true;
        }

        public void Abort() { itsCancel.Cancel(); }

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
