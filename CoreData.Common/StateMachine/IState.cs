/*
 * A state entered asynchronously under a cancellation token, and a machine that reports whether it
 * is active.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CoreData.Common.StateMachine
{
    public interface IState
    {
        Task<bool> Enter(CancellationToken cancellationToken);
    }

    public interface IStateMachine
    {
        bool Active { get; }
    }
}
