// Stand-in for the vendor's tracing library (Obrotro.Diagnostics.Tracing): sends events to Grafana
// Loki's push API, one stream per module labelled with the control plane, geo, product and component.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Each event is a value ["epoch nanoseconds", "event JSON"] of its module's stream.
    /// </summary>
    public sealed class GrafanaLokiSender : EventSender
    {
        private const string BatchEnd = "]}]}";
        private readonly KeyValuePair<string, string>[] _labels;
        private readonly string _tenantId;
        private readonly string _token;
        private readonly Uri _pushUri;

        private GrafanaLokiSender(KeyValuePair<string, string>[] labels, string tenantId, string token, Uri pushUri, TraceModule traceModule)
            : base(traceModule)
        {
            _labels = labels;
            _tenantId = tenantId;
            _token = token;
            _pushUri = pushUri;
        }

        public static GrafanaLokiSender GetInstance(string controlPlane, string geo, string product, string component, string tenantId, string token, Uri hostUri, TraceModule traceModule)
        {
            if (hostUri == null)
            {
                throw new ArgumentNullException(nameof(hostUri));
            }
            const string pushPath = "/loki/api/v1/push";
            var uri = hostUri.AbsolutePath.TrimEnd('/').EndsWith(pushPath, StringComparison.OrdinalIgnoreCase)
                ? hostUri
                : new Uri(hostUri.GetLeftPart(UriPartial.Path).TrimEnd('/') + pushPath);
            var labels = new[]
            {
                new KeyValuePair<string, string>("controlplane", controlPlane),
                new KeyValuePair<string, string>("geo", geo),
                new KeyValuePair<string, string>("product", product),
                new KeyValuePair<string, string>("component", component),
            };
            return new GrafanaLokiSender(labels, tenantId, token, uri, traceModule);
        }

        protected override bool GroupBySource => true;

        protected override int EventSeparatorLength => 1;

        // The batch's "," separators number one less than its events.
        protected override int BatchOverhead(string source) => BatchStart(source).Length + BatchEnd.Length - 1;

        protected override string FormatEvent(DateTime timestamp, string source, string sourceType, string eventJson)
        {
            var nanoseconds = (timestamp.ToUniversalTime() - Epoch).Ticks * 100;
            return "[" + Quote(nanoseconds.ToString(CultureInfo.InvariantCulture)) + "," + Quote(eventJson) + "]";
        }

        protected override void SendBatch(string source, IList<string> events)
        {
            var body = BatchStart(source) + string.Join(",", events) + BatchEnd;
            Post(_pushUri, body, "X-Scope-OrgID", _tenantId, "Authorization", string.IsNullOrEmpty(_token) ? null : "Bearer " + _token);
        }

        private string BatchStart(string source)
        {
            var labels = _labels.Concat(new[] { new KeyValuePair<string, string>("module", source) })
                .Where(label => !string.IsNullOrEmpty(label.Value))
                .Select(label => Quote(label.Key) + ":" + Quote(label.Value));
            return "{\"streams\":[{\"stream\":{" + string.Join(",", labels) + "},\"values\":[";
        }
    }
}
