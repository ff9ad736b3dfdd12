/*
 * An exception type with no state of its own; each constructor passes its arguments unchanged to
 * the matching Exception base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace CoreData.Rest.Exceptions
{
	public class BaseUriUndefinedException : Exception
	{
		public BaseUriUndefinedException() : base() { }

		public BaseUriUndefinedException(string message) : base(message) { }

		public BaseUriUndefinedException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// Used when deserializing; the Exception base constructor restores the message and inner
		/// exception from the stored data.
		/// </summary>
		public BaseUriUndefinedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
