namespace CoreData.Common.Reporters
{
    /// <summary>
    /// Shows a balloon notification to the user.
    /// </summary>
    public interface IBubbleProvider
    {
        void ShowBalloonTip(Balloon balloon);
    }
}
