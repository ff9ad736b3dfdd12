/*
 * Finds which process and thread issued the current CallbackFS request and packs them into a
 * CallbackOriginator. Each lookup that returns false leaves its field null or zero, and a null
 * sender leaves all three empty.
 */
namespace CoreData.Desktop.Engine.FileSystem
{
    public static class FileSystemExtensions
    {
        public static CallbackOriginator GetOriginatorInfo(this CallbackFS.CallbackFileSystem sender)
        {
            uint originatorPid = 0;
            uint? pid = null;
            uint threadId = 0;
            string pname = null;
            if (sender != null)
            {
                pid = sender.GetOriginatorProcessId(ref originatorPid) ? originatorPid : (uint?)null;
                threadId = sender.GetOriginatorThreadId(ref threadId) ? threadId : 0;
                pname = sender.GetOriginatorProcessName(ref pname) ? pname : null;
            }
            return new CallbackOriginator(pid, threadId, pname);
        }
    }
}
