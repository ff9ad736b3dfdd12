/*
 * Lets a state choose which state the machine's loop enters after it returns.
 */
#region Usings

using CoreData.Common.StateMachine;

#endregion

namespace CoreData.Common.Settings.ConnectionHealthMonitor
{
    public interface IConnectionStateMachine : IStateMachine
    {
        #region Properties

        IState NextState { get; set; }

        #endregion
    }
}
