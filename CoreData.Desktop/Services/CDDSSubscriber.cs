/*
 * Receives CDDS requests, logs their JSON and hands it to the request processor through the main
 * form's SafeInvoke. The reply is OK whenever SafeInvoke returns, whatever the processor made of
 * the request.
 */
using System.Net;
using System.Reflection;
using CoreData.Desktop.Forms;
using CoreData.Engine.CDDS;
using log4net;

namespace CoreData.Desktop.Services
{
	public class CDDSSubscriber : ICDDSSubscriber
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly IMainForm _mainForm;
		private readonly ICoreDataRequestProcessor _processor;

		public CDDSSubscriber(IMainForm mainForm, ICoreDataRequestProcessor processor)
		{
			_mainForm = mainForm;
			_processor = processor;
		}

		public HttpStatusCode NotifyMessage(CDDSRequest request)
		{
			Log.InfoFormat("Received ProcessMessage Event. json: {0}", request.Json);

			_mainForm.SafeInvoke(() =>
			{
				_processor.Process(request.Json);
			});

			return HttpStatusCode.OK;
		}
	}
}
