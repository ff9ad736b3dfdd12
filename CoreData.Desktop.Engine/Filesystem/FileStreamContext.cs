/*
 * Per-file state shared across opens: the node, its stream, an open count changed through
 * IncrementCounter and DecrementCounter, and a pending-save flag.
 */
using System.IO;
using CoreData.Rest.Contracts.Nodes;

namespace CoreData.Desktop.Engine.Filesystem
{
    public class FileStreamContext
    {
        public int OpenCount;
        public VirtualNode Node;
        public Stream hStream;                      // handle to io.stream
        public bool PendingSave;

        public FileStreamContext()
        {
            OpenCount = 0;
            hStream = null;
        }

        public void IncrementCounter()
        {
            OpenCount++;
        }

        public void DecrementCounter()
        {
            OpenCount--;
        }
    }
}
