/*
 * The four HTTP verbs that IWebClient.HttpRequest and HttpRequestAsync accept.
 */
namespace CoreData.Rest
{
	public enum HttpMethod
	{
		GET,
		PUT,
		POST,
		DELETE
	}
}
