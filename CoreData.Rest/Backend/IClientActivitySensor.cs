/*
 * Exposes wait handles for success, stop, failure and authentication failure, alongside Raise
 * methods for those four outcomes.
 */
using System.Threading;

namespace CoreData.Rest.Backend
{
	public interface IClientActivitySensor
	{
		EventWaitHandle SuccessEvent { get; }
		EventWaitHandle StopEvent { get; }
		EventWaitHandle FailEvent { get; }
		EventWaitHandle AuthFailEvent { get; }

		void RaiseSuccess();
		void RaiseStop();
		void RaiseAuthFailure();
		void RaiseFailure();
	}
}
