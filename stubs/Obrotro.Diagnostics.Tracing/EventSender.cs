// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): what SplunkSender and
// GrafanaLokiSender share. Events become JSON text when sent, wait in a bounded queue and go out in
// batches of limited size on a timer and on Flush().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Queues events and sends them in batches. Thread-safe; a failed batch is traced and dropped.
    /// </summary>
    public abstract class EventSender : IDisposable
    {
        protected static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static readonly string[] CdfFieldNames = { "Message", "Class", "Level", "ModuleName", "ProcessId", "ThreadId", "Version" };
        private static readonly string[] EventTraceFieldNames = { "Message", "ProviderName" };

        private readonly object _queueLock = new object();
        private readonly object _sendLock = new object();
        private readonly Queue<KeyValuePair<string, string>> _queue = new Queue<KeyValuePair<string, string>>();
        private readonly Timer _timer;
        private TimeSpan _autoFlushInterval = TimeSpan.FromSeconds(10);
        private string[] _excludedProperties = new string[0];
        private int _droppedCount;
        private bool _disposed;

        protected EventSender(TraceModule traceModule)
        {
            TraceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
            _timer = new Timer(_ => OnTimer(), null, _autoFlushInterval, _autoFlushInterval);
        }

        protected TraceModule TraceModule { get; }

        public int MaxMessageCharLength { get; set; } = 32766;

        public int MaxEventCharLength { get; set; } = 100000;

        public int MaxBatchCharLength { get; set; } = 1000000;

        /// <summary>The most events the queue holds; events sent while it is full are dropped.</summary>
        public int ThrottlingThreshold { get; set; } = 100000;

        public string PropertiesWrapper { get; set; }

        public string[] PropertiesWrapperExclude { get; set; }

        public bool EmbedJsonAlways { get; set; }

        /// <summary>Metadata keys left out of the events (compared without regard to case).</summary>
        public IEnumerable<string> ExcludedProperties
        {
            get => _excludedProperties;
            set => _excludedProperties = value?.ToArray() ?? new string[0];
        }

        /// <summary>How often queued events are sent; zero or less sends only on Flush().</summary>
        public TimeSpan AutoFlushInterval
        {
            get => _autoFlushInterval;
            set
            {
                lock (_queueLock)
                {
                    _autoFlushInterval = value;
                    if (!_disposed)
                    {
                        var period = value > TimeSpan.Zero ? value : Timeout.InfiniteTimeSpan;
                        _timer.Change(period, period);
                    }
                }
            }
        }

        // Version field of CDF events; only SplunkSender has one.
        protected virtual string RecordVersion => null;

        // Loki sends one stream per module, so its batches hold one source each.
        protected virtual bool GroupBySource => false;

        // Characters a batch adds around its events, and after each event.
        protected virtual int BatchOverhead(string source) => 0;

        protected virtual int EventSeparatorLength => 0;

        // The queued text of one event, from the "event" object's JSON.
        protected abstract string FormatEvent(DateTime timestamp, string source, string sourceType, string eventJson);

        protected abstract void SendBatch(string source, IList<string> events);

        public void Send(ICdfTraceRecord record)
        {
            var fields = new StringBuilder()
                .Append("\"Class\":").Append(Quote(record.Class.ToString()))
                .Append(",\"Level\":").Append(record.Level.ToString(CultureInfo.InvariantCulture))
                .Append(",\"ModuleName\":").Append(Quote(record.ModuleName))
                .Append(",\"ProcessId\":").Append(record.ProcessId.ToString(CultureInfo.InvariantCulture))
                .Append(",\"ThreadId\":").Append(record.ThreadId.ToString(CultureInfo.InvariantCulture));
            var version = RecordVersion;
            if (!string.IsNullOrEmpty(version))
            {
                fields.Append(",\"Version\":").Append(Quote(version));
            }
            Enqueue(record.Timestamp, record.ModuleName, null, record.Message, fields.ToString(), CdfFieldNames, record.Metadata);
        }

        public void Send(EventTrace eventTrace)
        {
            var metadata = CdfTraceRecord.ParseMetadata(eventTrace.Metadata?.ToString());
            Enqueue(eventTrace.Timestamp, eventTrace.ProviderName, eventTrace.SourceType, eventTrace.Message,
                "\"ProviderName\":" + Quote(eventTrace.ProviderName), EventTraceFieldNames, metadata);
        }

        /// <summary>Sends every queued event before returning.</summary>
        public void Flush()
        {
            lock (_sendLock)
            {
                List<KeyValuePair<string, string>> pending;
                int droppedCount;
                lock (_queueLock)
                {
                    pending = _queue.ToList();
                    _queue.Clear();
                    droppedCount = _droppedCount;
                    _droppedCount = 0;
                }
                if (droppedCount > 0)
                {
                    TraceModule.TraceWarning(new TC(), "{0} - {1} events dropped: the queue was full (ThrottlingThreshold {2})", GetType().Name, droppedCount, ThrottlingThreshold);
                }

                foreach (var group in pending.GroupBy(item => GroupBySource ? item.Key : null))
                {
                    var overhead = BatchOverhead(group.Key);
                    var batch = new List<string>();
                    var length = overhead;
                    foreach (var item in group)
                    {
                        var cost = item.Value.Length + EventSeparatorLength;
                        if (overhead + cost > MaxBatchCharLength)
                        {
                            TraceModule.TraceWarning(new TC(), "{0} - event of {1} dropped: {2} chars do not fit MaxBatchCharLength {3}", GetType().Name, item.Key, cost, MaxBatchCharLength);
                            continue;
                        }
                        if (batch.Count > 0 && length + cost > MaxBatchCharLength)
                        {
                            SendSafely(group.Key, batch);
                            batch = new List<string>();
                            length = overhead;
                        }
                        batch.Add(item.Value);
                        length += cost;
                    }
                    if (batch.Count > 0)
                    {
                        SendSafely(group.Key, batch);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (_queueLock)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }
            _timer.Dispose();
        }

        protected void Post(Uri uri, string body, params string[] headerNamesAndValues)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            for (var i = 0; i + 1 < headerNamesAndValues.Length; i += 2)
            {
                if (!string.IsNullOrEmpty(headerNamesAndValues[i + 1]))
                {
                    request.Headers[headerNamesAndValues[i]] = headerNamesAndValues[i + 1];
                }
            }
            var bytes = new UTF8Encoding(false).GetBytes(body);
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException exc) when (exc.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)exc.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var text = reader.ReadToEnd();
                if ((int)response.StatusCode / 100 != 2)
                {
                    throw new WebException(string.Format(CultureInfo.InvariantCulture, "{0} answered {1} {2}: {3}", uri, (int)response.StatusCode, response.StatusDescription, text));
                }
            }
        }

        /// <summary>The text as a JSON string; null gives null.</summary>
        protected static string Quote(string text)
        {
            if (text == null)
            {
                return "null";
            }
            var json = new StringBuilder(text.Length + 2).Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"': json.Append("\\\""); break;
                    case '\\': json.Append("\\\\"); break;
                    case '\n': json.Append("\\n"); break;
                    case '\r': json.Append("\\r"); break;
                    case '\t': json.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            json.Append(c);
                        }
                        break;
                }
            }
            return json.Append('"').ToString();
        }

        private void Enqueue(DateTime timestamp, string source, string sourceType, string message, string fields, string[] fieldNames, IEnumerable<KeyValuePair<string, string>> metadata)
        {
            var properties = FormatProperties(metadata, fieldNames);
            message = Cut(message, MaxMessageCharLength);
            string text;
            while (true)
            {
                var eventJson = "{" + (message == null ? string.Empty : "\"Message\":" + Quote(message) + ",") + fields + properties + "}";
                text = FormatEvent(timestamp, source, sourceType, eventJson);
                var excess = text.Length - MaxEventCharLength;
                if (excess <= 0)
                {
                    break;
                }
                if (string.IsNullOrEmpty(message))
                {
                    TraceModule.TraceWarning(new TC(), "{0} - event of {1} dropped: {2} chars exceed MaxEventCharLength {3} even without its message", GetType().Name, source, text.Length, MaxEventCharLength);
                    return;
                }
                // Each message character takes at least one character of JSON.
                message = Cut(message, message.Length - excess);
            }

            lock (_queueLock)
            {
                if (_disposed)
                {
                    return;
                }
                if (_queue.Count >= ThrottlingThreshold)
                {
                    _droppedCount++;
                    return;
                }
                _queue.Enqueue(new KeyValuePair<string, string>(source, text));
            }
        }

        // The metadata as ",name:value" members of "event", the wrapped ones in one member.
        private string FormatProperties(IEnumerable<KeyValuePair<string, string>> metadata, string[] fieldNames)
        {
            var excluded = _excludedProperties;
            var wrapper = PropertiesWrapper;
            var wrapperExclude = PropertiesWrapperExclude ?? new string[0];
            var top = new StringBuilder();
            var wrapped = new StringBuilder();
            foreach (var item in metadata)
            {
                if (excluded.Contains(item.Key, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                var atTop = string.IsNullOrEmpty(wrapper) || wrapperExclude.Contains(item.Key, StringComparer.OrdinalIgnoreCase);
                // The event's own fields win over metadata of the same name.
                if (atTop && (fieldNames.Contains(item.Key) || item.Key == wrapper))
                {
                    continue;
                }
                var embed = EmbedJsonAlways || item.Key.EndsWith("Json", StringComparison.OrdinalIgnoreCase);
                var value = (embed ? AsJsonContainer(item.Value) : null) ?? Quote(item.Value);
                (atTop ? top : wrapped).Append(',').Append(Quote(item.Key)).Append(':').Append(value);
            }
            if (wrapped.Length > 0)
            {
                top.Append(',').Append(Quote(wrapper)).Append(":{").Append(wrapped.ToString(1, wrapped.Length - 1)).Append('}');
            }
            return top.ToString();
        }

        // The text re-serialized when it is a JSON object or array, else null.
        private static string AsJsonContainer(string text)
        {
            try
            {
                var value = new JavaScriptSerializer().DeserializeObject(text);
                return value is IDictionary<string, object> || value is object[] ? new JavaScriptSerializer().Serialize(value) : null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        // The text cut to at most length characters, without splitting a surrogate pair.
        private static string Cut(string text, int length)
        {
            if (text == null || text.Length <= length)
            {
                return text;
            }
            length = Math.Max(0, length);
            if (length > 0 && char.IsHighSurrogate(text[length - 1]))
            {
                length--;
            }
            return text.Substring(0, length);
        }

        private void SendSafely(string source, IList<string> events)
        {
            try
            {
                SendBatch(source, events);
            }
            catch (Exception exc)
            {
                TraceModule.TraceError(new TC(), "{0} - batch of {1} events dropped: {2}", GetType().Name, events.Count, exc);
            }
        }

        private void OnTimer()
        {
            // A timer tick that finds a batch going out leaves the queue to the next tick.
            if (!Monitor.TryEnter(_sendLock))
            {
                return;
            }
            try
            {
                Flush();
            }
            catch (Exception exc)
            {
                try
                {
                    TraceModule.TraceError(new TC(), "{0} - auto flush failed: {1}", GetType().Name, exc);
                }
                catch
                {
                }
            }
            finally
            {
                Monitor.Exit(_sendLock);
            }
        }
    }
}
