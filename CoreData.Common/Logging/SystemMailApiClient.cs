/*
 * Collects recipients and attachment paths, then builds a Simple MAPI message in unmanaged memory
 * and calls MAPISendMail. Allocate records a cleanup action for every structure and block it
 * creates, and the finally block runs them whether the call succeeds or throws. A missing
 * MAPI32.DLL or entry point becomes NotSupported rather than an exception. The two lists are never
 * cleared, so later calls include earlier entries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CoreData.Common.Extensions;
using log4net;

namespace CoreData.Common.Logging
{
    /// <summary>
    /// Simple MAPI result codes.
    /// </summary>
    public enum MApiResult
    {
        /// <summary>
        /// MAPISendMail's return value is cast straight to this enum; a code that has no member
        /// here still casts, and its name prints as the number.
        /// </summary>
        Success = 0,
        UserAbort = 1,
        Failure = 2,
        LoginFailure = 3,
        DiskFull = 4,
        InsufficientMemory = 5,
        AccessDenied = 6,
        TooManySessions = 8,
        TooManyFiles = 9,
        TooManyRecipients = 10,
        AttachmentNotFound = 11,
        AttachmentOpenFailure = 12,
        AttachmentWriteFailure = 13,
        UnknownRecipient = 14,
        BadRecipientType = 15,
        InvalidMessage = 17,
        TextTooLarge = 18,
        InvalidSession = 19,
        TypeNotSupported = 20,
        AmbiguousRecipient = 21,
        NetworkFailure = 23,
        InvalidEditFields = 24,
        InvalidRecipients = 25,
        NotSupported = 26
    }

    /// <summary>
    /// Opens a new message in the user's default mail program (Simple MAPI MAPISendMail) with the
    /// recipients and attachments added beforehand.
    /// </summary>
    public class SystemMailApiClient
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();

        /// <summary>
        /// MAPI_LOGON_UI lets the mail program prompt for a logon; MAPI_DIALOG shows the compose
        /// window instead of sending at once.
        /// </summary>
        private const int MAPI_LOGON_UI = 0x1;
        private const int MAPI_DIALOG = 0x8;
        private const int MAPI_TO = 1;

        private readonly List<string> _attachments = new List<string>();
        private readonly List<string> _recipientsTo = new List<string>();

        public void AddAttachment(string path) => _attachments.Add(path);

        public void AddRecipientTo(string email) => _recipientsTo.Add(email);

        /// <summary>
        /// Shows the mail program's compose window. Any result other than Success or UserAbort is
        /// also passed to onError with its description.
        /// </summary>
        public MApiResult SendMailPopup(string subject, string body, Action<string> onError)
        {
            // The call marshals the message object itself; only the recipient and file arrays it
            // points to are allocated by hand.
            var message = new MapiMessage { Subject = subject, NoteText = body };
            var cleanup = new List<Action>();
            MApiResult result;
            try
            {
                // The email gets an SMTP: prefix in Address so MAPI reads it as an SMTP address,
                // while Name shows it unchanged.
                message.Recips = Allocate(_recipientsTo, email => new MapiRecipDesc { RecipClass = MAPI_TO, Name = email, Address = "SMTP:" + email }, cleanup, out message.RecipCount);
                // Position -1 keeps the attachment out of the body text; Name is just the file
                // name, e.g. C:\logs\app.log is listed as app.log.
                message.Files = Allocate(_attachments, path => new MapiFileDesc { Position = -1, Path = path, Name = System.IO.Path.GetFileName(path) }, cleanup, out message.FileCount);
                // Zero session and window handles let MAPI open its own session with no parent
                // window.
                result = (MApiResult)MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                Log.Warn("No Simple MAPI mail program is available", ex);
                result = MApiResult.NotSupported;
            }
            finally
            {
                // Cleanup runs only after the call returns, so the unmanaged strings and blocks
                // stay valid for the whole MAPISendMail call.
                cleanup.ForEach(free => free());
            }

            // UserAbort means the user closed the compose window, so it is returned but not
            // reported.
            if (result != MApiResult.Success && result != MApiResult.UserAbort)
            {
                onError?.Invoke($"MAPI error {(int)result}: {result}");
            }
            return result;
        }

        /// <summary>
        /// Writes one marshaled T per item into a single HGlobal block at size-byte steps; if size
        /// is 24, three items sit at offsets 0, 24 and 48. An empty list gives a zero pointer and
        /// count 0 with nothing allocated.
        /// </summary>
        private static IntPtr Allocate<T>(List<string> items, Func<string, T> create, List<Action> cleanup, out int count)
        {
            count = items.Count;
            if (count == 0)
            {
                return IntPtr.Zero;
            }
            var size = Marshal.SizeOf(typeof(T));
            var block = Marshal.AllocHGlobal(size * count);
            for (var i = 0; i < count; i++)
            {
                var item = block + i * size;
                // false because the block is new, so there is no earlier structure to free.
                Marshal.StructureToPtr(create(items[i]), item, false);
                // DestroyStructure frees the ANSI strings that StructureToPtr allocated; item is a
                // new local on each turn, so each action keeps its own address.
                cleanup.Add(() => Marshal.DestroyStructure(item, typeof(T)));
            }
            // Added last, so the block is freed only after every structure in it has been
            // destroyed.
            cleanup.Add(() => Marshal.FreeHGlobal(block));
            return block;
        }

        /// <summary>
        /// CharSet.Ansi makes each string field marshal as an ANSI char pointer.
        /// </summary>
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        /// <summary>
        /// A class, so passing it to MAPISendMail hands over a pointer to the marshaled layout; the
        /// field order must match the native message structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int Reserved;
            public string Subject;
            public string NoteText;
            public string MessageType;
            public string DateReceived;
            public string ConversationId;
            public int Flags;
            public IntPtr Originator;
            public int RecipCount;
            public IntPtr Recips;
            public int FileCount;
            public IntPtr Files;
        }

        /// <summary>
        /// The field order and types must match the native recipient layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiRecipDesc
        {
            public int Reserved;
            public int RecipClass;
            public string Name;
            public string Address;
            /// <summary>
            /// Left zero, so no entry id is passed.
            /// </summary>
            public int EntryIdSize;
            public IntPtr EntryId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiFileDesc
        {
            public int Reserved;
            public int Flags;
            public int Position;
            public string Path;
            public string Name;
            /// <summary>
            /// Left zero, so no file type is given.
            /// </summary>
            public IntPtr FileType;
        }
    }
}
