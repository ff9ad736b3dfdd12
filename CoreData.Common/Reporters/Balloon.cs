/*
 * Holds a balloon notification's title, message, icon, optional click action and timeout as
 * read-only values.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace CoreData.Common.Reporters
{
    [DebuggerDisplay("{DisplayInfo}")]
    public class Balloon : IDisplayInfo
    {
        public Balloon(string title, string message, ToolTipIcon icon, Action onClick = null, int timeout = 10000)
        {
            Title = title;
            Message = message;
            Icon = icon;
            OnClick = onClick;
            Timeout = timeout;
            // This text feeds the debugger display, the hash code and equality.
            DisplayInfo = string.Format("Icon =\"{0}\"; Title=\"{1}\"; Message=\"{2}\"", icon, title, message);
        }
        public string Title { get; }
        public string Message { get; }
        public ToolTipIcon Icon { get; }
        public Action OnClick { get; }
        public int Timeout { get; }
        public string DisplayInfo { get; }
        public override int GetHashCode() => DisplayInfo.GetHashCode();
        public override bool Equals(object obj)
        {
            var o = obj as Balloon;
            // Equality ignores OnClick and Timeout, so balloons with the same icon, title and
            // message are equal and hash alike.
            return o != null && string.Equals(DisplayInfo, o.DisplayInfo);
        }
    }
}
