/*
 * Maps the JSON command {"method": ..., "params": [{"name": ..., "value": ...}]}. Opt-in
 * serialization limits the JSON to the attributed members, and MethodAction gives the typed view
 * of the method string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CoreData.Engine.CDDS
{
	[JsonObject(MemberSerialization.OptIn)]
	public class CDDSMessage
	{
		public CDDSMessage() { }

		[JsonProperty(PropertyName = "method")]
		public string Method { get; set; }

		[JsonProperty(PropertyName = "params")]
		public List<MethodParam> Parameters { get; set; }

		[JsonIgnore]
		public MethodAction MethodAction
		{
			// Parsing ignores case, so "openfolder" maps to OpenFolder. A null or unrecognised
			// method gives UnknownMethod, and setting the property writes the enum name back into
			// Method.
			get => Enum.TryParse(Method, true, out MethodAction action) ? action : MethodAction.UnknownMethod;
			set => Method = value.ToString();
		}

		public class MethodParam
		{
			[JsonProperty(PropertyName = "name")]
			public string Name { get; set; }

			[JsonProperty(PropertyName = "value")]
			public string Value { get; set; }
		}
	}
}
