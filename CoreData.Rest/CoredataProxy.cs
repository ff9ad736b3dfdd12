/*
 * Wraps the CoreData REST backend: public methods build a relative path under api/v2 or api/v3,
 * send it through the ProxyBase request helpers or straight through the IWebClient, and turn the
 * reply into a node, document, id, digest or BackendResult. Reads go through GetString or
 * GetStringAsync, so most lookups yield null or default on any failure other than an unset
 * BaseUri. Write methods let client exceptions propagate unless they catch them themselves.
 * Uploads take either a one-request path or a three-step direct path: ask for a pre-signed blob
 * URL, PUT the bytes there, then register the blob with its MD5 digest. Upload and navigation
 * methods set the client timeout just before their request.
 */
using CoreData.Common;
using CoreData.Common.Config;
using CoreData.Common.Extensions;
using CoreData.Rest.Contracts;
using CoreData.Rest.Contracts.Nodes;
using CoreData.Rest.Exceptions;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Rest
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Implements ICoreDataBackend on top of the shared client, base URI and context kept by
    /// ProxyBase; the upload route is chosen again on each call, because UseDirectUpload is not
    /// cached.
    /// </summary>
    public class CoredataProxy : ProxyBase, ICoreDataBackend
    {
        /// <summary>
        /// Turns navigation and target JSON into VirtualNode objects; it is used by the nav and
        /// target lookups, not by the generic Get.
        /// </summary>
        private readonly Contracts.Nodes.IVirtualNodeSerializer _nodeSerializer;
        /// <summary>
        /// Response header read after a content PUT; its value is returned to callers as the stored
        /// file's digest.
        /// </summary>
        private const string COREDATA_DIGEST_HEADER = "X-Coredata-fields-filedigest";
        private const string V2Prefix = "api/v2";

        /// <summary>
        /// The configuration holds the navigation timeout in seconds; a setting of 30 becomes 30000
        /// ms here.
        /// </summary>
        private int VirtualNavApiTimeout => _configuration.VirtualNavApiTimeout * 1000;

        public CoredataProxy(IWebClient client, Contracts.Nodes.IVirtualNodeSerializer nodeSerializer,
            IConfiguration configuration) : base(client, configuration)
        {
            _nodeSerializer = nodeSerializer;
        }

        /// <summary>
        /// Synchronous typed GET: a failed request or an empty body both come back as default(T),
        /// so callers must check for null rather than catch.
        /// </summary>
        public T Get<T>(string resource, int timeout = TIMEOUT_MS)
        {
            string json = GetString(resource, timeout);

            return Deserialize<T>(json);
        }

        public async Task<T> GetAsync<T>(string resource, int timeout = TIMEOUT_MS)
        {
            string json = await GetStringAsync(resource, timeout).ConfigureAwait(false);

            return Deserialize<T>(json);
        }

        /// <summary>
        /// Empty or null JSON gives default(T) without parsing; malformed JSON is logged with the
        /// raw text and also gives default(T), so a parse failure looks the same as a missing
        /// reply. Only JsonReaderException is caught here; other Json.NET exceptions propagate.
        /// </summary>
        private static T Deserialize<T>(string json)
        {
            try
            {
                return !string.IsNullOrEmpty(json)
                    ? JsonConvert.DeserializeObject<T>(json)
                    : default(T);
            }
            catch (JsonReaderException exc)
            {
                Log.Error("JSON Exception: " + json, exc);
                return default(T);
            }
        }

        /// <summary>
        /// This folder creation API exists only in v2 API version in CoreData backend
        /// </summary>
        /// <param name="parentId">ID of the parent folder (0 for root)</param>
        /// <param name="title">Folder title</param>
        /// <returns>ID of the created folder.</returns>
        public async Task<string> CreateFolderAsync(string parentId, string title)
        {
            // Only Title and Parent are filled; the object is sent as the JSON request body.
            V2DocumentOperation opArgs = new V2DocumentOperation
            {
                Title = title,
                Parent = parentId
            };

            var resourcePath = "api/v2/folders/";
            var operation = JsonConvert.SerializeObject(opArgs);
            Log.Debug("serializing document: " + resourcePath);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(operation)))
            {
                // Folder creation uses the navigation timeout, not the default 45 s.
                Client.SetTimeout(VirtualNavApiTimeout);
                using (var response = await RequestAsync(HttpMethod.POST, resourcePath, data: stream, contentType: "application/json").ConfigureAwait(false))
                {
                    // The new id is taken as the last path segment of the Location header, so a
                    // Location ending in /folders/42 yields "42".
                    string[] tokens = response.Headers.Get("location").Split('/');
                    return tokens[tokens.Length - 1];
                }
            }
        }

        /// <summary>
        /// Does a plain substring search on the raw capabilities body, so any flag whose text
        /// contains the given name also matches. An empty reply, a failed request or an exception
        /// all count as unsupported.
        /// </summary>
        private bool IsFeatureSupported(string name)
        {
            try
            {
                var content = GetString("api/v3/capabilities/", TIMEOUT_MS);
                return !string.IsNullOrEmpty(content) && content.Contains(name);
            }
            catch (Exception e)
            {
                Log.Error("FeatureFlags Support check has failed", e);
                return false;
            }
        }

        /// <summary>
        /// Makes a capabilities request on every read, even when ForceIndirectUpload is set,
        /// because the feature check is evaluated first; the config flag can only turn direct
        /// upload off.
        /// </summary>
        public bool UseDirectUpload => IsFeatureSupported("FEATURE_DIRECT_UPLOAD") && !_configuration.ForceIndirectUpload;

        /// <summary>
        /// Both paths return the new file's id; the direct path needs a stream whose Length can be
        /// read up front.
        /// </summary>
        public Task<string> UploadFileAsync(string parentRef, string docType, string title,
            string filename, Stream content, CancellationToken ct, IProgress<int> progress)
        {
            return UseDirectUpload
                    ? DirectPostFileContentAsync(parentRef, title, filename, content, ct, progress)
                    : UploadFileContentAsync(parentRef, docType, title, filename, content, ct, progress);
        }

        /// <summary>
        /// Renaming comes before the content upload, and only when the document is found and its
        /// stored filename differs. If GetDocumentById returns null because the lookup failed, the
        /// rename is silently skipped. The returned string is the digest from the content request.
        /// </summary>
        public async Task<string> SetFileContentAsync(string docRef, string snapshotId, string filename, bool rename,
            Stream content, CancellationToken ct, IProgress<int> progress)
        {
            if (rename)
            {
                V2Document info = GetDocumentById(docRef);
                if (info != null && info.Filename != filename)
                {
                    await RenameDocumentAsync(docRef, snapshotId, RenameDocumentType.File, filename)
                            .ConfigureAwait(false);
                }
            }

            var setContentTask = UseDirectUpload
                ? DirectPutFileContentAsync(docRef, snapshotId, content, ct, progress)
                : SetFileContentAsync(docRef, snapshotId, content, ct, progress);

            return await setContentTask.ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the whole file in one client upload call to api/v2/files/ under the long upload
        /// timeout. The id is the second-to-last segment of the Location, so ".../files/17/" splits
        /// to [..., "17", ""] and yields "17". The URL is built from BaseUri directly, bypassing
        /// the unset-BaseUri check in ProxyBase.
        /// </summary>
        private async Task<string> UploadFileContentAsync(string parentRef, string docType, string title,
            string filename, Stream content, CancellationToken ct, IProgress<int> progress)
        {
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            using (HttpWebResponse response = await Client
                    .UploadFileAsync(BaseUri + "api/v2/files/", parentRef, docType, title, filename, content, Context, ct, progress)
                    .ConfigureAwait(false))
            {
                string[] tokens = response.Headers.GetValues("location").FirstOrDefault().Split('/');
                return tokens[tokens.Length - 2];
            }
        }

        /// <summary>
        /// Runs the three direct-upload steps in order; each step needs the result of the one
        /// before it, and the digest passed to the last step comes from the stream after it was
        /// uploaded.
        /// </summary>
        private async Task<string> DirectPostFileContentAsync(string parentRef, string title, string filename,
            Stream content, CancellationToken ct, IProgress<int> progress)
        {
            var uploadInfo = await GetDirectUploadInfo(content.Length, ct, progress).ConfigureAwait(false);
            var digest = await DirectUploadToBlobStorage(uploadInfo, content, ct, progress).ConfigureAwait(false);
            return await SaveFileWithPreuploadedContent(uploadInfo, digest, parentRef, title, filename, ct, progress).ConfigureAwait(false);
        }

        /// <summary>
        /// Same three steps as DirectPostFileContentAsync, but the last step replaces the content
        /// of an existing document instead of creating one.
        /// </summary>
        private async Task<string> DirectPutFileContentAsync(string docRef, string snapshotId, Stream content, CancellationToken ct, IProgress<int> progress)
        {
            NodeUploadInfo uploadInfo = await GetDirectUploadInfo(content.Length, ct, progress).ConfigureAwait(false);
            var digest = await DirectUploadToBlobStorage(uploadInfo, content, ct, progress).ConfigureAwait(false);
            return await CreateFileWithPreuploadedContent(uploadInfo, digest, docRef, snapshotId, ct, progress).ConfigureAwait(false);
        }

        /// <summary>
        /// This is the first step of the direct upload to blob storage.
        /// </summary>
        /// <returns>Response contains pre-signed url, blob name, content length/type and server instructions.
        /// This must be JSON-serialised into the body of upload request</returns>
        public async Task<NodeUploadInfo> GetDirectUploadInfo(
            long contentLength,
            CancellationToken ct = default,
            IProgress<int> progress = null)
        {
            // The content type is both a query parameter and the request content type, and matches
            // the type later used for the blob PUT.
            const string contentType = "application/octet-stream";
            var part = $"api/v3/blob/presigned-upload-url/?content_length={contentLength}&content_type={contentType}";
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            using (var response = await RequestAsync(HttpMethod.POST, part, ct: ct, contentType: contentType, progress: progress).ConfigureAwait(false))
            {
                using (var stream = response.GetResponseStream())
                {
                    var content = stream.ReadToEnd();
                    // A missing or malformed body yields null, which the next step dereferences
                    // through PresignedUrl.
                    return Deserialize<NodeUploadInfo>(content);
                }
            }
        }

        /// <summary>
        /// Uploads file directly to the blob storage. This is the second step of such upload
        /// when client receives the pre-signed blob storage url and uploads file to this url
        /// </summary>
        /// <returns>MD5 checksum of uploaded blob</returns>
        public async Task<string> DirectUploadToBlobStorage(NodeUploadInfo uploadInfo,
            Stream blob,
            CancellationToken ct = default,
            IProgress<int> progress = null)
        {
            // Uses SendAsync, not RequestAsync, because PresignedUrl is already absolute and must
            // not be prefixed with BaseUri. The prepare callback clears every header on the
            // outgoing request before it is sent to the storage URL.
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            using (var response = await SendAsync(HttpMethod.PUT, uploadInfo.PresignedUrl,
                    r => { r.Headers.Clear(); }, ct, blob, "application/octet-stream", progress)
                .ConfigureAwait(false))
            {
            }

            // The response body is ignored; the using block only disposes the response. The digest
            // is computed from the same stream after the PUT, through the CalculateDigest
            // extension with MD5Cng.
            return blob.CalculateDigest<MD5Cng>();
        }

        /// <summary>
        /// This is the final step in the direct upload workflow. After we've successfully uploaded
        /// the file to blob storage, we must create file record.
        /// </summary>
        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        private async Task<string> SaveFileWithPreuploadedContent(
            NodeUploadInfo uploadInfo,
            string digest,
            string parentRef,
            string title,
            string filename,
            CancellationToken ct,
            IProgress<int> progress)
        {
            // The blob is registered as form fields through the client's SaveUploadedInfoAsync,
            // not as JSON, and the URL is absolute, so this call also bypasses the BaseUri check.
            var uri = BaseUri + "api/v2/files/";
            var data = new System.Collections.Specialized.NameValueCollection
            {
                ["blob_name"] = uploadInfo.BlobName.ToString(),
                ["digest"] = digest,
                ["parent"] = parentRef,
                ["filename"] = filename,
                ["title"] = title,
            };
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            using (var response = await Client
                    .SaveUploadedInfoAsync(HttpMethod.POST, uri, Context, data, ct, progress)
                    .ConfigureAwait(false))
            {
                // As in UploadFileContentAsync, the id is the second-to-last Location segment.
                var result = response.Headers.GetValues("location").FirstOrDefault().Split('/');
                return result[result.Length - 2];
            }
        }

        /// <summary>
        /// Last step in direct file upload. This method will register
        /// a new file record in coredata database
        /// </summary>
        [SuppressMessage("ReSharper", "StringLiteralTypo")]
        private async Task<string> CreateFileWithPreuploadedContent(
            NodeUploadInfo uploadInfo,
            string digest,
            string docRef,
            string snapshotId,
            CancellationToken ct,
            IProgress<int> progress)
        {
            // Blob name and digest travel as query parameters; because the path already contains
            // '?', PropagateSnapshotIdToUri will append the snapshot id with '&'.
            var part = $"api/v2/files/{UrlHelper.EscapeVirtualPath(docRef)}/content/?blob_name={uploadInfo.BlobName}&digest={digest}";
            part = PropagateSnapshotIdToUri(part, snapshotId);
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            using (var response = await RequestAsync(HttpMethod.PUT, part, ct: ct, progress: progress).ConfigureAwait(false))
            {
                return response.Headers.Get(COREDATA_DIGEST_HEADER);
            }
        }

        /// <summary>
        /// Asks the server whether the document at the given virtual path changed after the given
        /// time; the path is escaped, while docRef is inserted as it is.
        /// </summary>
        public bool IsModifiedSince(string docRef, string virtualPath, DateTime since)
        {
            var resource = "api/v2/docs/" + docRef + "/modifiedsince/" + "?vpath=" + Uri.EscapeDataString(virtualPath) + "&since=" + since.FormatDateForUriString();
            var dict = Get<Dictionary<string, bool>>(resource);

            // A null result, which is what any failed request produces, is treated as modified, so
            // callers lean toward reprocessing rather than skipping.
            return (dict == null) || dict["result"] == true;
        }

        #region Operations

        /// <summary>
        /// Fetches the document a reference points at; on failure the serializer receives null from
        /// GetString.
        /// </summary>
        public VirtualNode GetTargetNode(string docRef)
        {
            var relativeUri = "api/v2/docs/" + docRef + "/target/";
            var json = GetString(relativeUri);
            return _nodeSerializer.Deserialize(json);
        }

        /// <summary>
        /// Returns true only on 200 OK; any exception is logged and turned into false, so callers
        /// cannot tell a network error from a rejection. A null newName is sent as an empty name.
        /// </summary>
        public bool MoveDocument(string srcDocRef, string dstDocRef, string newName)
        {
            var relativeUri = "api/v2/docs/" + srcDocRef + "/move/" + "?parent=" + dstDocRef + "&name=" + Uri.EscapeDataString(newName ?? string.Empty);
            try
            {
                using (var response = Request(HttpMethod.PUT, relativeUri))
                {
                    return response.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Unable to move document '" + srcDocRef + "'->'" + dstDocRef + "'", ex);
            }

            return false;
        }

        /// <summary>
        /// A status other than 201 Created is thrown as a WebException inside the try, so it goes
        /// through the same catch. Every failure is therefore logged once and then rethrown to the
        /// caller.
        /// </summary>
        public void RestoreDocument(string docRef)
        {
            var relativeUri = "api/v2/docs/" + docRef + "/restore/";
            try
            {
                using (var response = Request(HttpMethod.POST, relativeUri))
                {
                    if (response.StatusCode != HttpStatusCode.Created)
                    {
                        throw new WebException($"Expected Created status response but got {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Unable to restore document '{docRef}'", ex);
                throw;
            }
        }

        /// <summary>
        /// Files and folders use different endpoints and payloads: a file gets both Filename and a
        /// Title without the extension, so "report.pdf" sends Title "report" and Filename
        /// "report.pdf", while a folder gets only Title. An unknown type throws before any request
        /// is made.
        /// </summary>
        public async Task RenameDocumentAsync(string docRef, string snapshotId, RenameDocumentType type, string newName)
        {
            V2DocumentOperation opArgs = new V2DocumentOperation();
            string uri;
            switch (type)
            {
                case RenameDocumentType.File:
                    uri = "api/v2/files/" + UrlHelper.EscapeVirtualPath(docRef) + "/";
                    opArgs.Title = Path.GetFileNameWithoutExtension(newName);
                    opArgs.Filename = newName;
                    break;
                case RenameDocumentType.Folder:
                    uri = "api/v2/folders/" + UrlHelper.EscapeVirtualPath(docRef) + "/";
                    opArgs.Title = newName;
                    break;
                default:
                    throw new ArgumentException("Unknown RenameDocumentType " + type.ToString());
            }

            uri = PropagateSnapshotIdToUri(uri, snapshotId);
            var operation = JsonConvert.SerializeObject(opArgs);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(operation)))
            {
                try
                {
                    // Cancellation is not offered here; the request always runs with
                    // CancellationToken.None.
                    using (var response = await RequestAsync(HttpMethod.PUT, uri, ct: CancellationToken.None, data: stream, contentType: "application/json").ConfigureAwait(false))
                    {
                        // Only 204 No Content counts as success; any other status becomes a
                        // WebException, which the catch below logs and rethrows.
                        if (response.StatusCode != HttpStatusCode.NoContent)
                        {
                            var status = response.StatusCode;
                            string message = $"Unable to rename file ({(int)status})";
                            throw new WebException(message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string message = "Unable to rename document: " + ex.Message;
                    WebException webException = ex as WebException;
                    // For HTTP error replies the log message carries the numeric and named status,
                    // for example "(409) Conflict". Other failures keep the exception text, and
                    // the original exception is rethrown either way.
                    if (webException?.Status == WebExceptionStatus.ProtocolError)
                    {
                        var webResponse = webException.Response as HttpWebResponse;
                        if (webResponse != null)
                        {
                            message =
                                $"Unable to rename document ({(int)webResponse.StatusCode}) {webResponse.StatusCode}";
                        }
                    }

                    Log.Error(message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds snapshot_id only when a non-empty id is given, using '?' or '&amp;' depending on
        /// whether a query already exists. For example, "api/v2/files/a/content/" with "s1" becomes
        /// "api/v2/files/a/content/?snapshot_id=s1". The id is appended without escaping.
        /// </summary>
        private static string PropagateSnapshotIdToUri(string uri, string snapshotId)
        {
            if (!string.IsNullOrEmpty(snapshotId))
            {
                var concatSymbol = uri.Contains("?") ? "&" : "?";
                uri += concatSymbol + "snapshot_id=" + snapshotId;
            }

            return uri;
        }

        #endregion

        #region FileOps

        public bool CopyDocumentContent(string srcDocRef, string dstDocRef)
        {
            return false;
        }

        /// <summary>
        /// Raw-body upload to the content endpoint under the upload timeout; it is the non-direct
        /// branch of the public SetFileContentAsync and returns the server digest header.
        /// </summary>
        private async Task<string> SetFileContentAsync(string docRef, string snapshotId, Stream content, CancellationToken ct, IProgress<int> progress)
        {
            var resource = "api/v2/files/" + UrlHelper.EscapeVirtualPath(docRef) + "/content/";
            resource = PropagateSnapshotIdToUri(resource, snapshotId);
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            using (var response = await RequestAsync(HttpMethod.PUT, resource, ct: ct, data: content, contentType: "application/octet-stream", progress: progress).ConfigureAwait(false))
            {
                return response.Headers.Get(COREDATA_DIGEST_HEADER);
            }
        }

        /// <summary>
        /// Blocks on the async copy with no version, cancellation or progress; because it uses
        /// Task.Wait, failures reach the caller wrapped in an AggregateException.
        /// </summary>
        public void CopyFileContent(string docRef, Stream copyTo)
        {
            // Wait is to simplify usage, otherwise compiler throws an error: The 'await' operator can only be used within an async method.
            CopyFileContentAsync(docRef, null, copyTo, default, null).Wait();
        }

        /// <summary>
        /// Returns the client's success flag as it is; filename and key are URI-escaped, and the
        /// URL is built from BaseUri without the ProxyBase check.
        /// </summary>
        public bool UploadFile(string fileName, string contentType, string key)
        {
            var url = BaseUri + "api/v2/files/upload/" + "?filename=" + Uri.EscapeDataString(fileName) + "&key=" + Uri.EscapeDataString(key);
            Client.SetTimeout(UPLOAD_TIMEOUT_MS);
            return Client.UploadFile(url, fileName, contentType, Context);
        }
        #endregion

        #region Nav

        /// <summary>
        /// The escaped virtual path is appended directly after "dir", with no separator added.
        /// GetStringAsync returns null on failure, and that null is handed to the serializer as it
        /// is.
        /// </summary>
        public async Task<List<VirtualNode>> GetChildrenByVirtualPathAsync(string pathRef, CancellationToken ct)
        {
            var resource = "api/v2/nav/dir" + UrlHelper.EscapeVirtualPath(pathRef);
            Client.SetTimeout(VirtualNavApiTimeout);
            var response = await GetStringAsync(resource, VirtualNavApiTimeout).ConfigureAwait(false);
            return _nodeSerializer.DeserializeV2ApiNodes(response);
        }

        /// <summary>
        /// An empty or null version fetches the current content; otherwise ?ver= selects one.
        /// Redirects are followed and keep-alive is off for this request.
        /// </summary>
        public async Task CopyFileContentAsync(
            string docRef,
            string version,
            Stream copyTo,
            CancellationToken ct,
            IProgress<int> progress)
        {
            var uri = "api/v2/files/" + UrlHelper.EscapeVirtualPath(docRef) + "/content/";
            if (!string.IsNullOrEmpty(version))
            {
                uri += "?ver=" + version;
            }

            using (var response = await RequestAsync(HttpMethod.GET, uri, req =>
            {
                req.AllowAutoRedirect = true;
                req.KeepAlive = false;
            }, ct).ConfigureAwait(false))
            {
                // The whole response is first buffered in memory, then rewound and copied to the
                // target with progress and cancellation. Memory use grows with file size, and the
                // size check below needs a seekable copyTo.
                using (var completeStream = new MemoryStream())
                {
                    using (var stream = response.GetResponseStream())
                    {
                        await stream.CopyToAsync(completeStream).ConfigureAwait(false);
                        completeStream.Seek(0, SeekOrigin.Begin);
                        await completeStream.CopyToAsync(copyTo, 4096, ct, progress).ConfigureAwait(false);
                        // A size mismatch is only logged, not thrown. copyTo.Length includes any
                        // bytes the target held before, so a 1000-byte download into a target that
                        // already held 10 bytes logs 1000/1010.
                        if (completeStream.Length != copyTo.Length)
                        {
                            Log.Error($"Incorrect file[{docRef}] sizes of server/local versions: {completeStream.Length}/{copyTo.Length}");
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Synchronous lookup through GetString, so request failures reach the serializer as null
        /// instead of throwing.
        /// </summary>
        public Contracts.Nodes.VirtualNode GetNodeByVirtualPath(string pathRef)
        {
            var resource = "api/v2/nav" + UrlHelper.EscapeVirtualPath(pathRef);
            var response = GetString(resource);
            return _nodeSerializer.Deserialize(response);
        }

        /// <summary>
        /// Unlike the synchronous version, request exceptions propagate here, because RequestAsync
        /// is called directly without the GetString error handling.
        /// </summary>
        public async Task<VirtualNode> GetNodeByVirtualPathAsync(string pathRef)
        {
            var resource = "api/v2/nav" + UrlHelper.EscapeVirtualPath(pathRef);
            Client.SetTimeout(TIMEOUT_MS);
            using (var response = await RequestAsync(HttpMethod.GET, resource).ConfigureAwait(false))
            {
                using (var stream = response.GetResponseStream())
                {
                    var json = stream.ReadToEnd();
                    return _nodeSerializer.Deserialize(json);
                }
            }
        }

        /// <summary>
        /// Returns null when the request fails or the body cannot be parsed, which
        /// SetFileContentAsync relies on to skip renaming.
        /// </summary>
        public V2Document GetDocumentById(string docRef)
        {
            var resource = "api/v2/docs/" + UrlHelper.EscapeVirtualPath(docRef) + "/";
            return Get<V2Document>(resource);
        }

        /// <summary>
        /// Delegates to DeleteDocument; the permanently argument is not passed on.
        /// </summary>
        public Task<BackendResult> DeleteDocumentAsync(string docRef, bool permanently)
        {
            return DeleteDocument(docRef);
        }

        /// <summary>
        /// Every outcome is reported as a BackendResult: 2xx is success, a null or non-2xx response
        /// is an error carrying the status when known, and exceptions go through
        /// HandleDeleteDocException.
        /// </summary>
        private async Task<BackendResult> DeleteDocument(string docRef)
        {
            var resource = "api/v2/docs/" + UrlHelper.EscapeVirtualPath(docRef) + "/";
            try
            {
                using (var response = await RequestAsync(HttpMethod.DELETE, resource).ConfigureAwait(false))
                {
                    if (response == null || !response.StatusCode.Is2xx())
                    {
                        string message = "Unable to delete document (null response)";
                        HttpStatusCode? statusCode = null;
                        if (response != null)
                        {
                            statusCode = response.StatusCode;
                            message = $"Unable to delete document ({(int)statusCode}): ";
                        }

                        return BackendResult.Error(message, statusCode);
                    }

                    return BackendResult.Success(response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                return HandleDeleteDocException(ex);
            }
        }

        /// <summary>
        /// An AggregateException is unwrapped to its first inner exception, so a wrapped
        /// WebException is still recognised. Protocol errors report the HTTP status, or 0 without a
        /// response, plus the response body. All other failures return an error with no status.
        /// </summary>
        private static BackendResult HandleDeleteDocException(Exception ex)
        {
            string message = "Unable to delete document: " + ex.Message;
            WebException webException = ex as WebException;
            if (webException == null && ex is AggregateException)
            {
                message = "Unable to delete document: " + ((AggregateException)ex).InnerException?.Message;
                webException = ((AggregateException)ex).InnerException as WebException;
            }

            if (webException?.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse webResponse = webException.Response as HttpWebResponse;
                HttpStatusCode statusCode = webResponse != null ? webResponse.StatusCode : 0;
                message = $"Unable to delete document ({statusCode})";
                if (webResponse != null)
                {
                    using (var stream = webResponse.GetResponseStream())
                    {
                        message = stream.ReadToEnd().AppendResponseBody(message + ": ");
                    }
                }

                return BackendResult.Error(message, statusCode);
            }

            return BackendResult.Error(message, null);
        }
        /// <summary>
        /// A failed request passes null to the CoreDataVersion constructor.
        /// </summary>
        public CoreDataVersion GetVersions()
        {
            const string resource = "api/v2/version/";
            Dictionary<string, string> versions = Get<Dictionary<string, string>>(resource);

            return new CoreDataVersion(versions);
        }

        /// <summary>
        /// Returns null when the request fails or the reply has no "token" key.
        /// </summary>
        public string GetToken()
        {
            const string resource = "api/v2/token/";
            Dictionary<string, string> token = Get<Dictionary<string, string>>(resource);

            return token == null || !token.ContainsKey("token") ? null : token["token"];
        }
    }
}
