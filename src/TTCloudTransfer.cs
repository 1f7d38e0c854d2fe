using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;

/// <summary>
/// Manages cloud-based transfer of large network messages via Cloudflare R2.
/// Falls back gracefully when unavailable — caller checks IsAvailable().
/// Worker URL comes from the settings, with a default fallback.
/// </summary>
public class TTCloudTransfer : KGFObject {

    /// <summary>
    /// 52428800 is 50 × 1024 × 1024 bytes; compressed payloads larger than this are never sent
    /// through the relay.
    /// </summary>
    public const int MAX_UPLOAD_BYTES = 52428800; // 50MB
    /// <summary>
    /// 51200 is 50 × 1024 bytes; smaller payloads stay inline because the round trip through the
    /// relay is not worth it.
    /// </summary>
    public const int MIN_CLOUD_TRANSFER_BYTES = 51200; // 50KB — below this, use inline


    /// <summary>
    /// Uploads get three times the download timeout because the host pushes up to MAX_UPLOAD_BYTES
    /// in one PUT.
    /// </summary>
    private const int UPLOAD_TIMEOUT_SECONDS = 180; // 3 minutes
    private const int DOWNLOAD_TIMEOUT_SECONDS = 60; // 1 minute

    // MARK: - Notification Message

    [Serializable]
    public class CloudTransferNotification {
        /// <summary>
        /// The single-letter field names keep the serialized notification short, since it travels
        /// inline over Photon.
        /// </summary>
        public int t;   // TTNetworkMessageBigData.eBigDataType
        public string d; // additionalData
        public string k; // R2 object key
    }

    // MARK: - Events

    public Action<int, Guid> EventStartReceivingData;
    public Action<string, float, Guid> EventReceivingDataProgress;
    public Action<string, float, Guid> EventSendingDataProgress;
    public Action<Guid> EventTransferFailed;
    public Action<TTNetworkMessageBigData.eBigDataType, string, byte[], string> EventDataDownloaded;

    // MARK: - Default Worker URL (used when build config doesn't specify one)

    private const string DEFAULT_WORKER_URL = "https://transfer-worker.example";

    /// <summary>
    /// Stays null until Start runs, so IsAvailable() reports false before then.
    /// </summary>
    private string itsWorkerUrl;
    /// <summary>
    /// Tracks every request still in flight so CancelAll can abort it; each coroutine removes its
    /// own entry once the request finishes.
    /// </summary>
    private readonly List<UnityWebRequest> itsActiveRequests = new List<UnityWebRequest>();

    private const int DOWNLOAD_MAX_RETRIES = 3;

    /// <summary>
    /// Empty settings fall back to the default URL. The trailing slash is trimmed so "/upload/..."
    /// and "/download/..." never produce a double slash.
    /// </summary>
    private void Start() {
        itsWorkerUrl = TTGlobals.GetSettingCloudTransferWorkerUrl();
        if (string.IsNullOrEmpty(itsWorkerUrl)) {
            itsWorkerUrl = DEFAULT_WORKER_URL;
        }
        itsWorkerUrl = itsWorkerUrl.TrimEnd('/');
        if (!string.IsNullOrEmpty(itsWorkerUrl)) {
            Debug.Log("[TTCloudTransfer] Worker URL configured: " + itsWorkerUrl);
        }
    }

    public bool IsAvailable() {
        return !string.IsNullOrEmpty(itsWorkerUrl);
    }

    /// <summary>
    /// Cancel all in-flight cloud transfer operations (uploads and downloads).
    /// </summary>
    public void CancelAll() {
        // Coroutines are stopped first so no loop touches a request after it has been aborted and
        // disposed below. This also cancels any pending download retry waits.
        StopAllCoroutines();
        foreach (var request in itsActiveRequests) {
            request.Abort();
            request.Dispose();
        }
        itsActiveRequests.Clear();
    }

    // MARK: - Upload (host side)

    /// <summary>
    /// Check if this message should go through cloud transfer instead of inline Photon.
    /// </summary>
    public bool ShouldUseCloudTransfer(TTNetworkMessageBigData.eBigDataType theType, byte[] theCompressedData, bool theIsPhotonMode) {
        // The checks run cheapest first. Only online payloads between MIN_CLOUD_TRANSFER_BYTES and
        // MAX_UPLOAD_BYTES, inclusive, go through the cloud. eDuplicate messages always stay
        // inline.
        if (!IsAvailable()) return false;
        if (!theIsPhotonMode) return false; // Cloud transfer is for online mode only
        if (theType == TTNetworkMessageBigData.eBigDataType.eDuplicate) return false;
        if (theCompressedData.Length < MIN_CLOUD_TRANSFER_BYTES) return false;
        if (theCompressedData.Length > MAX_UPLOAD_BYTES) return false; // Exceeds upload limit
        return true;
    }

    /// <summary>
    /// Compute SHA-256 hash of data, return as hex string.
    /// </summary>
    private static string ComputeSHA256(byte[] theData) {
        // Produces 64 lowercase hex characters, which serve as the content-addressed object key.
        using (var sha256 = System.Security.Cryptography.SHA256.Create()) {
            byte[] hash = sha256.ComputeHash(theData);
            var sb = new System.Text.StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++) {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Upload compressed data to R2 via Worker. Content-addressed (key = SHA256 hash).
    /// Calls onComplete with the object key on success, or null on failure.
    /// </summary>
    public void Upload(byte[] theCompressedData, Guid theMsgGuid, Action<string> theOnComplete) {
        // Identical payloads hash to the same key, so a repeat upload targets an object that
        // already exists.
        string key = ComputeSHA256(theCompressedData);
        StartCoroutine(UploadCoroutine(theCompressedData, key, theMsgGuid, theOnComplete));
    }

    /// <summary>
    /// Reports upload progress every frame. On completion it calls theOnComplete exactly once, with
    /// the key on success or null on failure.
    /// </summary>
    private IEnumerator UploadCoroutine(byte[] theData, string theKey, Guid theMsgGuid, Action<string> theOnComplete) {
        string uploadUrl = itsWorkerUrl + "/upload/transfer/" + theKey;
        Debug.Log($"[TTCloudTransfer] Uploading {theData.Length} bytes to {theKey}");

        var request = new UnityWebRequest(uploadUrl, "PUT");
        request.uploadHandler = new UploadHandlerRaw(theData);
        request.downloadHandler = new DownloadHandlerBuffer();
        request.SetRequestHeader("Content-Type", "application/octet-stream");
        request.timeout = UPLOAD_TIMEOUT_SECONDS;

        // Registered before sending so that CancelAll can also abort a request that has just
        // started.
        itsActiveRequests.Add(request);
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();

        while (!operation.isDone) {
            if (EventSendingDataProgress != null) {
                EventSendingDataProgress("cloud", request.uploadProgress, theMsgGuid);
            }
            yield return null;
        }
        itsActiveRequests.Remove(request);

        // A 412 response is counted as success: the object for this content hash is already
        // stored, so receivers can still fetch it by key.
        if (request.responseCode == 200 || request.responseCode == 412) {
            string reason = request.responseCode == 412 ? "already cached" : "uploaded";
            Debug.Log($"[TTCloudTransfer] Upload complete ({reason}): {theKey}");
            if (EventSendingDataProgress != null) {
                EventSendingDataProgress("cloud", 1f, theMsgGuid);
            }
            // The final 1.0 progress is reported before the callback, so any UI is complete before
            // the caller sends the notification.
            theOnComplete?.Invoke(theKey);
        } else {
            Debug.LogWarning($"[TTCloudTransfer] Upload failed: HTTP {request.responseCode} — {request.error}");
            if (EventTransferFailed != null) {
                EventTransferFailed(theMsgGuid);
            }
            theOnComplete?.Invoke(null);
        }
        request.Dispose();
    }

    // MARK: - Download (network client side)

    /// <summary>
    /// Download data from R2 via Worker. Notifies EventDataDownloaded on success.
    /// </summary>
    public void Download(string theObjectKey, TTNetworkMessageBigData.eBigDataType theOriginalType, string theAdditionalData, Guid theMsgGuid, string theSenderIP) {
        StartCoroutine(DownloadCoroutine(theObjectKey, theOriginalType, theAdditionalData, theMsgGuid, theSenderIP, 0));
    }

    // DownloadCoroutine retries up to DOWNLOAD_MAX_RETRIES times with backoff (2s, 4s, 8s)
    // before marking the transfer failed.
    private IEnumerator DownloadCoroutine(string theObjectKey, TTNetworkMessageBigData.eBigDataType theOriginalType, string theAdditionalData, Guid theMsgGuid, string theSenderIP, int theAttempt) {
        string downloadUrl = itsWorkerUrl + "/download/transfer/" + theObjectKey;
        if (theAttempt == 0) {
            Debug.Log($"[TTCloudTransfer] Downloading {theObjectKey} (type: {theOriginalType})");
        } else {
            Debug.Log($"[TTNetDiag] R2 download retry {theAttempt}/{DOWNLOAD_MAX_RETRIES} for {theObjectKey}");
        }

        // Only fire EventStartReceivingData once per download (first attempt) so the
        // progress bar doesn't reset on retry.
        if (theAttempt == 0 && EventStartReceivingData != null) {
            // The count is one byte above the display threshold so the receiving UI always shows
            // the transfer message. The real size is unknown until the download finishes.
            EventStartReceivingData(TTGlobals.GetByteCountToShowTransferMessage(true) + 1, theMsgGuid);
        }

        var request = UnityWebRequest.Get(downloadUrl);
        request.timeout = DOWNLOAD_TIMEOUT_SECONDS;
        itsActiveRequests.Add(request);
        UnityWebRequestAsyncOperation operation = request.SendWebRequest();

        while (!operation.isDone) {
            if (EventReceivingDataProgress != null) {
                EventReceivingDataProgress("cloud", request.downloadProgress, theMsgGuid);
            }
            yield return null;
        }
        itsActiveRequests.Remove(request);

        // A failure after a successful HTTP response, such as decompression failing, is not
        // retried; only request failures are.
        if (request.result == UnityWebRequest.Result.Success) {
            byte[] downloadedData = request.downloadHandler.data;
            Debug.Log($"[TTCloudTransfer] Downloaded {downloadedData.Length} bytes, decompressing...");
            if (EventReceivingDataProgress != null) {
                EventReceivingDataProgress("cloud", 1f, theMsgGuid);
            }

            // Decompress
            byte[] decompressed = CompressionManager.Decompress(downloadedData);
            // Null or empty output from decompression is treated as failure, so
            // EventDataDownloaded never receives an empty payload.
            if (decompressed != null && decompressed.Length > 0) {
                Debug.Log($"[TTCloudTransfer] Decompressed to {decompressed.Length} bytes");
                if (EventDataDownloaded != null) {
                    EventDataDownloaded(theOriginalType, theAdditionalData, decompressed, theSenderIP);
                }
            } else {
                Debug.LogError("[TTCloudTransfer] Decompression failed");
                if (EventTransferFailed != null) {
                    EventTransferFailed(theMsgGuid);
                }
            }
        } else {
            Debug.LogWarning($"[TTCloudTransfer] Download failed: HTTP {request.responseCode} — {request.error}");

            if (theAttempt < DOWNLOAD_MAX_RETRIES) {
                // The delay is taken by attempt index: attempt 0 waits 2s, attempt 1 waits 4s,
                // attempt 2 waits 8s. The Min clamps the index to the last entry if the retry
                // count grows.
                float delay = DOWNLOAD_RETRY_DELAYS[System.Math.Min(theAttempt, DOWNLOAD_RETRY_DELAYS.Length - 1)];
                Debug.Log($"[TTNetDiag] R2 download will retry in {delay}s (attempt {theAttempt + 1}/{DOWNLOAD_MAX_RETRIES})");
                // The request is disposed before waiting because this coroutine exits with yield
                // break and never reaches the final Dispose.
                request.Dispose();
                yield return new WaitForSeconds(delay);
                StartCoroutine(DownloadCoroutine(theObjectKey, theOriginalType, theAdditionalData, theMsgGuid, theSenderIP, theAttempt + 1));
                yield break;
            }

            Debug.LogError($"[TTNetDiag] R2 download failed after {DOWNLOAD_MAX_RETRIES} retries: {theObjectKey}");
            if (EventTransferFailed != null) {
                EventTransferFailed(theMsgGuid);
            }
        }
        request.Dispose();
    }

    /// <summary>
    /// This must hold at least one entry, because the clamp above indexes Length - 1.
    /// </summary>
    private static readonly float[] DOWNLOAD_RETRY_DELAYS = { 2f, 4f, 8f };
}
