namespace CoreData.Rest.Backend
{
	/// <summary>
	/// A signed-in backend and the session it was signed in with.
	/// </summary>
	public class BackendConnection
	{
		public BackendConnection(ICoreDataBackend backend, WebContext context)
		{
			Backend = backend;
			Context = context;
		}

		public ICoreDataBackend Backend { get; }
		public WebContext Context { get; }
	}
}
