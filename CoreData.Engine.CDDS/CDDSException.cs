/*
 * Carries a failure out of CDDS message handling: the request processor wraps any exception in it
 * and attaches the message that was being handled through the CDDSMessage property.
 */
namespace CoreData.Engine.CDDS
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class CDDSException : Exception
	{
		//// Constructors
		public CDDSException() { }

		public CDDSException(string message)
			: base(message) { }

		public CDDSException(string message, Exception inner)
			: base(message, inner) { }

		protected CDDSException(
		  SerializationInfo info,
		  StreamingContext context)
			: base(info, context) { }

		//// Properties

		public CDDSMessage CDDSMessage { get; set; }
	}
}
