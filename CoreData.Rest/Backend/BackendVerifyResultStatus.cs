namespace CoreData.Rest.Backend
{
	/// <summary>
	/// None is the default value, so a result that was never set reads as None.
	/// </summary>
	public enum BackendVerifyResultStatus
	{
		None,
		Authenticated,
		AuthenticationFailed,
		NoAuthenticatedData,
		NoConnection,
		AzureSignInIsRequired,
		Validated,
		ConnectionNotEstablished,
		Cancelled,
		Ignored,
		AuthNotPerformed,
		Declined,
		// Names the Outlook add-in uses for the statuses above.
		Ok = Authenticated,
		BadCredentials = AuthenticationFailed,
		AccessDenied = NoAuthenticatedData,
		Waiting = AuthNotPerformed
	}
}
