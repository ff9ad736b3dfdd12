namespace CoreData.Common.Authentication
{
    /// <summary>
    /// Who asked for a sign-in attempt.
    /// </summary>
    public enum EAuthenticationAttemptSource
    {
        Gui,
        Reconnection,
        Background,
        PriviDor
    }

    public static class EAuthenticationAttemptSourceExtensions
    {
        /// <summary>
        /// Only an attempt the user started from the program's own window is manual.
        /// </summary>
        public static bool IsManual(this EAuthenticationAttemptSource source) => source == EAuthenticationAttemptSource.Gui;
    }
}
