using System.Threading;

namespace CoreData.Common.Services
{
    /// <summary>
    /// Owner of the application's lifetime token; cancelling it stops every service loop.
    /// </summary>
    public interface IAppActivity
    {
        CancellationTokenSource TokenSource { get; }
    }

    public interface IAppActivityToken
    {
        CancellationToken Token { get; }
    }

    public class AppActivity : IAppActivity, IAppActivityToken
    {
        public CancellationTokenSource TokenSource { get; } = new CancellationTokenSource();

        public CancellationToken Token => TokenSource.Token;
    }
}
