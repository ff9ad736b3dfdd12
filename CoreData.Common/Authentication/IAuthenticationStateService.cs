using System.Reflection;

namespace CoreData.Common.Authentication
{
    /// <summary>
    /// Sign-in state shared by the program's parts.
    /// </summary>
    public interface IAuthenticationStateService
    {
        bool IsAuthAttemptInProgress { get; set; }
        EAuthenticationAttemptSource CurrentAttemptSource { get; set; }
        void InitProduct(Assembly assembly);
    }
}
