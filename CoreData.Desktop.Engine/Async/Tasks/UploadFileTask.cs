/*
 * Describes saving a node's content to the server, holding an exclusive stream on that content
 * that is taken when the task is created. Only the node and the rename flag go to JSON, so a task
 * restored from storage has no stream. Persisting is allowed only when the node has a local file
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using CoreData.Rest.Contracts.Nodes;
using Newtonsoft.Json;

namespace CoreData.Desktop.Engine.Async.Tasks
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    [DebuggerDisplay("{DisplayInfo}")]
    public class UploadFileTask : BaseTask, ICoreDataRecoverableTask
    {
        public bool noRetry;
        
        public Stream DataStream;

        [JsonProperty]
        public VirtualNode Node { get; internal set; }

        /// <summary>
        /// Serialized and true by default, so both the one-argument constructor and a restore that
        /// lacks this field leave it set.
        /// </summary>
        [JsonProperty]
        public bool rename = true;

        const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

        protected UploadFileTask()
        {
        }

        public UploadFileTask(VirtualNode node, bool rename) :
            this()
        {
            Log.Debug("UploadFileTask.ctor: " + node.DisplayInfo);
            
            Node = node;
            // The exclusive stream is obtained here, when the task is created, rather than when a
            // runner starts it.
            DataStream = node.content.GetExclusiveStream();
            this.rename = rename;
        }

        public UploadFileTask(VirtualNode node) : this(node, true)
        {
        }

        public override bool IsValidToPersist
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Node?.LocalFilePath);
            }
        }

        public string VirtualPath => Node?.Path;


        public HttpStatusCode[] AcceptStatusCodes => UploadFileTaskAcceptStatusCodes;

        public bool IsTerminalFailure => noRetry;
        
        private static readonly HttpStatusCode[] UploadFileTaskAcceptStatusCodes = { HttpStatusCode.Gone, HttpStatusCode.Conflict, HttpStatusCode.Forbidden, HttpStatusCode.InternalServerError, TooManyRequests };
        
        public string DisplayInfo => "Save " + VirtualPath;
        
        public override string ToString() => DisplayInfo;

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;
            var other = obj as UploadFileTask;
            if (other == null)
                return false;
            if (Node != null && !Node.Equals(other.Node))
                return false;
            // Tasks for the same node differ when one renames and the other does not. GetHashCode
            // leaves rename out, so such tasks may share a hash.
            return rename == other.rename;
        }

        public override int GetHashCode()
        {
            var r = base.GetHashCode();
            if (Node != null)
                r ^= Node.GetHashCode();
            return r;
        }
    }
}
