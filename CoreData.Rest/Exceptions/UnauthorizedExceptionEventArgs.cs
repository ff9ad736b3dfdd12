using System;
using CoreData.Common.Config;
using CoreData.Rest.Backend;

namespace CoreData.Rest.Exceptions
{
	/// <summary>
	/// Raised on a 401; the handler signs in again and reports the outcome and the new session.
	/// </summary>
	public class UnauthorizedExceptionEventArgs : EventArgs
	{
		public UnauthorizedExceptionEventArgs(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }
		public WebContext WebContext { get; set; }
		public BackendVerifyResultStatus Status { get; set; }
	}
}
