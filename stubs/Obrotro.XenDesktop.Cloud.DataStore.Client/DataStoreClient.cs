// Stand-in for the client of the vendor's cloud settings store (Obrotro.XenDesktop.Cloud.DataStore.
// Client), which can't be had. The store is a local JSON file named by the app setting
// "DataStoreClient.StoreFile" (a relative path is taken from the current folder), read afresh on
// every call, so editing the file is how the cloud config changes. The file:
//
//   {
//     "customerId": "abc",
//     "keys": {
//       "services/xdcdfcaptureservice/ddc":    { "revision": 3, "value": { ...any JSON... } },
//       "services/xdcdfcaptureservice/splunk": { "revision": 2, "value": { ...any JSON... } },
//       "customers/abc/services/cdfcapture/azureconfig": { "revision": 1, "value": { "sasToken": "..." } }
//     },
//     "features": { "actlogupload": { "Enabled": "true" } }
//   }
//
// Key paths are '/'-separated (a leading or trailing '/' is ignored) and, like feature names,
// case-sensitive. GetKeyValue(path) gives the node of the path: Self = its last segment, Revision
// and Values (the compact JSON text of "value") from its key, or 0 and null when only keys below it
// exist, and Children = the nodes one segment below it. A path with neither its own key nor keys
// below it gives null. GetFeature gives a feature's settings, non-string values as JSON text.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Obrotro.XenDesktop.Cloud.DataStore.Client
{
    public sealed class DataStoreClient
    {
        public const string StoreFileSetting = "DataStoreClient.StoreFile";

        public sealed class hkmv
        {
            public string Self { get; set; }
            public long Revision { get; set; }
            /// <summary>
            /// The value's JSON text (a string), or null for a node without a value.
            /// </summary>
            public object Values { get; set; }
            public IList<hkmv> Children { get; set; } = new List<hkmv>();
        }

        public string GetCustomerId() => ReadStore().TryGetValue("customerId", out var id) ? id as string : null;

        /// <summary>
        /// The node of path with its children down to depth levels, at most limit per node
        /// (in path order); null when the store holds nothing at or below path.
        /// </summary>
        public hkmv GetKeyValue(string path, int depth, int limit)
        {
            var keys = ReadStore().TryGetValue("keys", out var value) ? value as IDictionary<string, object> : null;
            if (keys == null)
            {
                return null;
            }
            var normalizedKeys = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                normalizedKeys[key.Key.Trim('/')] = key.Value;
            }
            return GetNode(normalizedKeys, path.Trim('/'), depth, limit);
        }

        /// <summary>
        /// The settings of a feature, name to value (non-string values as JSON text); empty when
        /// the feature isn't in the store.
        /// </summary>
        public IDictionary<string, string> GetFeature(string feature)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var features = ReadStore().TryGetValue("features", out var value) ? value as IDictionary<string, object> : null;
            if (features != null && features.TryGetValue(feature, out var settings) && settings is IDictionary<string, object> settingsByName)
            {
                foreach (var setting in settingsByName)
                {
                    result[setting.Key] = setting.Value as string ?? CreateSerializer().Serialize(setting.Value);
                }
            }
            return result;
        }

        private static hkmv GetNode(Dictionary<string, object> keys, string path, int depth, int limit)
        {
            var prefix = path.Length == 0 ? "" : path + "/";
            keys.TryGetValue(path, out var entry);
            var below = keys.Keys.Where(key => key.Length > prefix.Length && key.StartsWith(prefix, StringComparison.Ordinal)).ToList();
            if (entry == null && below.Count == 0)
            {
                return null;
            }
            var node = new hkmv { Self = path.Substring(path.LastIndexOf('/') + 1) };
            if (entry is IDictionary<string, object> fields)
            {
                if (fields.TryGetValue("revision", out var revision) && revision != null)
                {
                    node.Revision = Convert.ToInt64(revision);
                }
                if (fields.TryGetValue("value", out var value))
                {
                    node.Values = CreateSerializer().Serialize(value);
                }
            }
            if (depth > 0)
            {
                var childPaths = below
                    .Select(key => prefix + key.Substring(prefix.Length).Split('/')[0])
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(key => key, StringComparer.Ordinal);
                foreach (var childPath in limit > 0 ? childPaths.Take(limit) : childPaths)
                {
                    node.Children.Add(GetNode(keys, childPath, depth - 1, limit));
                }
            }
            return node;
        }

        private static IDictionary<string, object> ReadStore()
        {
            var storeFile = ConfigurationManager.AppSettings[StoreFileSetting];
            if (string.IsNullOrWhiteSpace(storeFile))
            {
                throw new InvalidOperationException($"DataStoreClient: the app setting '{StoreFileSetting}' that names the store file is missing.");
            }
            var store = CreateSerializer().DeserializeObject(File.ReadAllText(storeFile)) as IDictionary<string, object>;
            if (store == null)
            {
                throw new InvalidOperationException($"DataStoreClient: the store file '{storeFile}' does not hold a JSON object.");
            }
            return store;
        }

        private static JavaScriptSerializer CreateSerializer() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }
}
