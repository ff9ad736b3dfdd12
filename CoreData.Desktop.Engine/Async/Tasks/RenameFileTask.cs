/*
 * Describes one rename or move of a node from a source path to a destination path, in a form that
 * can be saved to JSON and recovered later. Only the node and the two paths are serialized;
 * noRetry and DisplayInfo exist only at runtime. Equality and hashing combine the base task's
 * values with the node and both paths.
 */
using System;
using System.Net;
using CoreData.Rest.Contracts.Nodes;
using Newtonsoft.Json;

namespace CoreData.Desktop.Engine.Async.Tasks
{
    [JsonObject(MemberSerialization.OptIn)]
    [Serializable]
    public class RenameFileTask : BaseTask, ICoreDataRecoverableTask
    {
        /// <summary>
        /// The runner sets this on an HTTP 409, so that ShouldRetry refuses and IsTerminalFailure
        /// reports true.
        /// </summary>
        public bool noRetry;

        [JsonProperty] public string DstFileName { get; private set; }
        [JsonProperty] public string SrcFileName { get; private set; }
        [JsonProperty] public VirtualNode Node { get; private set; }

        /// <summary>
        /// Used when the task is rebuilt from JSON. DisplayInfo then stays null, since only the
        /// other constructor sets it.
        /// </summary>
        protected RenameFileTask()
        {
        }

        public RenameFileTask(VirtualNode node, string srcFileName, string dstFileName)
        {
            var displayContent = node.hasContent() ? node.content.Id.ToString() : "empty";
            
            DisplayInfo = srcFileName + " -> " + dstFileName + "; id: " + node.Id + "; content: " + displayContent + "; snapshot: " + node.SnapshotId;
            
            Log.Info("RenameFileTask.ctor " + DisplayInfo);
            
            Node = node;
            DstFileName = dstFileName;
            SrcFileName = srcFileName;
        }

        public string VirtualPath => Node.Path;

        public HttpStatusCode[] AcceptStatusCodes => RenameFileTaskAcceptStatusCodes;

        public bool IsTerminalFailure => noRetry;
        
        public override string ToString() => "Rename " + SrcFileName + " -> " + DstFileName;

        private static readonly HttpStatusCode[] RenameFileTaskAcceptStatusCodes = {HttpStatusCode.Gone};

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;
            var other = obj as RenameFileTask;
            if (other == null)
                return false;
            // The node check applies only when this task has a node; otherwise just the paths are
            // compared.
            if (Node != null && !Node.Equals(other.Node))
                return false;
            return DstFileName == other.DstFileName && SrcFileName == other.SrcFileName;
        }

        public override int GetHashCode()
        {
            var r = base.GetHashCode();
            if (DstFileName != null)
                r ^= DstFileName.GetHashCode();
            if (SrcFileName != null)
                r ^= SrcFileName.GetHashCode();
            if (Node != null)
                r ^= Node.GetHashCode();
            return r;
        }
        
        public string DisplayInfo { get; }
    }
}
