using System.Reflection;
using System.Threading;
using CoreData.Common.Authentication;
using CoreData.Common.Extensions;
using log4net;

namespace CoreData.Rest.Services.Authentication
{
    /// <summary>
    /// Whether a sign-in is running in this program, and who asked for the latest one.
    /// </summary>
    public class AuthenticationStateService : IAuthenticationStateService
    {
        private static readonly ILog Log = LogExtensions.GetCurrentClassLogger();
        private int _attempts;
        private string _product;

        /// <summary>
        /// Counts the attempts that run at once: setting true starts one, setting false ends one.
        /// </summary>
        public bool IsAuthAttemptInProgress
        {
            get => Volatile.Read(ref _attempts) > 0;
            set
            {
                var attempts = value ? Interlocked.Increment(ref _attempts) : Interlocked.Decrement(ref _attempts);
                if (attempts < 0)
                {
                    Interlocked.CompareExchange(ref _attempts, 0, attempts);
                }
                Log.Debug($"{_product}: sign-in attempts running: {(attempts < 0 ? 0 : attempts)}");
            }
        }

        public EAuthenticationAttemptSource CurrentAttemptSource { get; set; }

        /// <summary>
        /// Names the program the state belongs to in the log.
        /// </summary>
        public void InitProduct(Assembly assembly)
        {
            _product = assembly.GetName().Name;
            Log.Info("Authentication state for " + _product);
        }
    }
}
