// Stand-in for the SharpRaven library (not on the package registry): only the members this program calls; posts events to the server the DSN names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharpRaven.Data;

namespace SharpRaven
{
    public class RavenClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Dsn _dsn;

        /// <param name="dsn">scheme://publickey[:secretkey]@host[:port][/path]/projectid</param>
        public RavenClient(string dsn)
        {
            _dsn = new Dsn(dsn);
        }

        public string Logger { get; set; } = "root";

        /// <summary>Called with each event before it is sent; the returned requester is what gets sent.</summary>
        public Func<Requester, Requester> BeforeSend { get; set; }

        /// <summary>Posts the event; returns its id, or null when it could not be delivered.</summary>
        public async Task<string> CaptureAsync(SentryEvent @event)
        {
            try
            {
                var requester = new Requester(new JsonPacket(@event, Logger));
                requester = BeforeSend?.Invoke(requester) ?? requester;
                var json = JsonConvert.SerializeObject(requester.Packet, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                using (var request = new HttpRequestMessage(HttpMethod.Post, _dsn.StoreUri))
                {
                    request.Headers.TryAddWithoutValidation("X-Sentry-Auth", _dsn.AuthHeader());
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    using (var response = await Http.SendAsync(request).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        return requester.Packet.EventID;
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Sentry event could not be sent: " + e.Message);
                return null;
            }
        }

        private sealed class Dsn
        {
            public readonly Uri StoreUri;
            private readonly string _publicKey, _secretKey;

            public Dsn(string dsn)
            {
                var uri = new Uri(dsn);
                var keys = uri.UserInfo.Split(new[] { ':' }, 2);
                _publicKey = keys[0];
                _secretKey = keys.Length > 1 ? keys[1] : null;
                var path = uri.AbsolutePath.TrimEnd('/');
                var slash = path.LastIndexOf('/');
                var projectId = path.Substring(slash + 1);
                if (string.IsNullOrEmpty(_publicKey) || string.IsNullOrEmpty(projectId))
                    throw new ArgumentException("The DSN has no public key or project id.", nameof(dsn));
                StoreUri = new Uri($"{uri.Scheme}://{uri.Authority}{path.Substring(0, slash)}/api/{projectId}/store/");
            }

            public string AuthHeader() =>
                "Sentry sentry_version=7, sentry_client=SharpRaven/2.4.0, sentry_timestamp="
                + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture)
                + ", sentry_key=" + _publicKey + (_secretKey != null ? ", sentry_secret=" + _secretKey : "");
        }
    }

    /// <summary>One outgoing request; BeforeSend may change its packet.</summary>
    public class Requester
    {
        internal Requester(JsonPacket packet)
        {
            Packet = packet;
        }

        public JsonPacket Packet { get; }
    }
}

namespace SharpRaven.Data
{
    public enum ErrorLevel { Fatal, Error, Warning, Info, Debug }

    public class SentryMessage
    {
        public SentryMessage(string message)
        {
            Message = message;
        }

        [JsonProperty("message")]
        public string Message { get; set; }

        public override string ToString() => Message;
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
        }

        public SentryEvent(SentryMessage message)
        {
            Message = message;
        }

        public Exception Exception { get; }
        public SentryMessage Message { get; }
        public ErrorLevel Level { get; set; } = ErrorLevel.Error;
        public IDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
        public object Extra { get; set; }
    }

    public class SentryException
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("module")] public string Module { get; set; }
        [JsonProperty("stacktrace")] public object Stacktrace { get; set; }
    }

    /// <summary>The event as sent in the store request body.</summary>
    public class JsonPacket
    {
        internal JsonPacket(SentryEvent @event, string logger)
        {
            Logger = logger;
            Level = @event.Level.ToString().ToLowerInvariant();
            Tags = @event.Tags;
            Extra = @event.Extra;
            MessageObject = @event.Message;
            Message = @event.Message?.ToString() ?? @event.Exception?.Message;
            if (@event.Exception == null) return;

            // Innermost exception first, as the store API expects the most recent one last.
            Exceptions = new List<SentryException>();
            for (var e = @event.Exception; e != null; e = e.InnerException)
                Exceptions.Insert(0, new SentryException
                {
                    Type = e.GetType().Name,
                    Value = e.Message,
                    Module = e.GetType().Namespace,
                    Stacktrace = Frames(e)
                });
        }

        [JsonProperty("event_id")] public string EventID { get; set; } = Guid.NewGuid().ToString("n");
        [JsonProperty("timestamp")] public string TimeStamp { get; set; } = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
        [JsonProperty("platform")] public string Platform { get; set; } = "csharp";
        [JsonProperty("logger")] public string Logger { get; set; }
        [JsonProperty("level")] public string Level { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("logentry")] public SentryMessage MessageObject { get; set; }
        [JsonProperty("tags")] public IDictionary<string, string> Tags { get; set; }
        [JsonProperty("extra")] public object Extra { get; set; }
        [JsonIgnore] public List<SentryException> Exceptions { get; set; }
        [JsonProperty("exception")] private object ExceptionValues => Exceptions == null ? null : new { values = Exceptions };

        private static object Frames(Exception e)
        {
            var frames = new StackTrace(e, true).GetFrames();
            if (frames == null) return null;
            return new
            {
                // Oldest call first.
                frames = frames.Reverse().Select(f => new
                {
                    function = f.GetMethod()?.Name,
                    module = f.GetMethod()?.DeclaringType?.FullName,
                    filename = f.GetFileName(),
                    lineno = f.GetFileLineNumber()
                })
            };
        }
    }
}
