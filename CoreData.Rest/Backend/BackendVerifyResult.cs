/*
 * Pairs a verification status with the backend it concerns, and offers shortcuts for the two
 * statuses callers test most.
 */
namespace CoreData.Rest.Backend
{
	public sealed class BackendVerifyResult
	{
		public BackendVerifyResult(BackendVerifyResultStatus status, ICoreDataBackend backend)
		{
			Status = status;
			Backend = backend;
		}

		public BackendVerifyResultStatus Status { get; private set; }
		public ICoreDataBackend Backend { get; private set; }

		/// <summary>
		/// Only Authenticated counts as valid; Validated is a separate status and leaves IsValid
		/// false.
		/// </summary>
		public bool IsValid => Status == BackendVerifyResultStatus.Authenticated;
		public bool AuthenticationFailed => Status == BackendVerifyResultStatus.AuthenticationFailed;
	}
}
