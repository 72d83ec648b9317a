using System.Linq;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// TraceProviders.json texts and the events of other processes, as the tests write them.
    /// </summary>
    internal static class Providers
    {
        /// <summary>
        /// A config capturing the service's own module and the given ones; each entry's extra
        /// JSON members (filters) follow its name.
        /// </summary>
        public static string Json(string topLevel, params string[] providers) =>
            "{ \"Version\": \"1.0\", \"NeedRegGuids\": false" + (topLevel.Length > 0 ? ", " + topLevel : string.Empty) + ", \"Providers\": [ " +
            string.Join(", ", new[] { Provider("CdfCaptureService") }.Concat(providers)) + " ] }";

        public static string Provider(string name, string extra = null, string guid = null, string captureFilter = "{ \"Class\": -1, \"Level\": 255 }") =>
            "{ \"Name\": \"" + name + "\", \"Guid\": \"" + (guid ?? Rfc4122.GenerateGuidFromName(name).ToString()) + "\", \"Capture\": true, " +
            "\"CaptureFilter\": " + captureFilter + (extra != null ? ", " + extra : string.Empty) + " }";

        public static bool IsCaptured(string name) => EtwBus.IsEnabled(Rfc4122.GenerateGuidFromName(name), TraceEventLevel.Always, 0);
    }
}
