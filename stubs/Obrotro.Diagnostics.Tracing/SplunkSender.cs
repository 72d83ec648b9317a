// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): sends events to Splunk,
// as HEC JSON posted to the HTTP Event Collector or as JSON lines appended to the agent's log file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Each event is {"time","host","source","sourcetype","index","event"}; a batch is the events
    /// concatenated (HEC batch format), or one line each in the log file.
    /// </summary>
    public sealed class SplunkSender : EventSender
    {
        private readonly string _token;
        private bool _append;

        private SplunkSender(string index, string token, Uri httpEventCollectorUri, string outputFile, bool append, TraceModule traceModule)
            : base(traceModule)
        {
            SplunkIndex = index;
            _token = token;
            HttpEventCollectorUri = httpEventCollectorUri;
            OutputFile = outputFile;
            _append = append;
        }

        /// <summary>A sender that posts to the HTTP Event Collector at hostUri.</summary>
        public static SplunkSender GetInstance(string index, string token, Uri hostUri, TraceModule traceModule)
        {
            if (hostUri == null)
            {
                throw new ArgumentNullException(nameof(hostUri));
            }
            const string collectorPath = "/services/collector";
            var uri = hostUri.AbsolutePath.TrimEnd('/').EndsWith(collectorPath, StringComparison.OrdinalIgnoreCase)
                ? hostUri
                : new Uri(hostUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + collectorPath);
            return new SplunkSender(index, token, uri, null, false, traceModule);
        }

        /// <summary>A sender that writes to the agent's log file, appending to it when append is true.</summary>
        public static SplunkSender GetInstance(string index, string outputFile, bool append, TraceModule traceModule)
        {
            if (string.IsNullOrEmpty(outputFile))
            {
                throw new ArgumentNullException(nameof(outputFile));
            }
            return new SplunkSender(index, null, null, outputFile, append, traceModule);
        }

        public string OutputFile { get; }

        public Uri HttpEventCollectorUri { get; }

        public string SplunkIndex { get; }

        public string SourceType { get; set; }

        public string Version { get; set; }

        protected override string RecordVersion => Version;

        protected override int EventSeparatorLength => OutputFile != null ? Environment.NewLine.Length : 0;

        protected override string FormatEvent(DateTime timestamp, string source, string sourceType, string eventJson)
        {
            var seconds = (timestamp.ToUniversalTime() - Epoch).Ticks / TimeSpan.TicksPerMillisecond / 1000m;
            var json = new StringBuilder("{\"time\":").Append(seconds.ToString("0.000", CultureInfo.InvariantCulture))
                .Append(",\"host\":").Append(Quote(Environment.MachineName))
                .Append(",\"source\":").Append(Quote(source));
            sourceType = string.IsNullOrEmpty(sourceType) ? SourceType : sourceType;
            if (!string.IsNullOrEmpty(sourceType))
            {
                json.Append(",\"sourcetype\":").Append(Quote(sourceType));
            }
            if (!string.IsNullOrEmpty(SplunkIndex))
            {
                json.Append(",\"index\":").Append(Quote(SplunkIndex));
            }
            return json.Append(",\"event\":").Append(eventJson).Append('}').ToString();
        }

        protected override void SendBatch(string source, IList<string> events)
        {
            if (OutputFile == null)
            {
                Post(HttpEventCollectorUri, string.Concat(events), "Authorization", "Splunk " + _token);
                return;
            }
            // The agent reads the file while it grows, so it stays shared.
            using (var stream = new FileStream(OutputFile, _append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(string.Concat(events.Select(item => item + Environment.NewLine)));
            }
            _append = true;
        }
    }
}
