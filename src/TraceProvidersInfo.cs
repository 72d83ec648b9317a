/*
 * Builds the capture configuration when the object is constructed. It loads TraceProviders.json
 * from the entry assembly's folder, or uses a default config. TraceProviders.new.json then
 * overlays its non-null settings and its providers. Each capturing provider is resolved to a GUID,
 * class and level, and Splunk filters are collected for it. A GUID comes from the setting, else
 * from the modules returned by CdfCapture.GetAllTraceModulesFromRegistry, else from one derived
 * from the name. When NeedRegGuids is unset or true, the resolved config is written back to
 * TraceProviders.json after the old file is copied to a backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using System.Diagnostics.CodeAnalysis;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    internal sealed class TraceProvidersInfo
    {
        private readonly TraceModule _traceModule;
        public readonly CdfCaptureConfig CdfCaptureConfig;
        /// <summary>
        /// Filled only for providers that have Capture set while SplunkEnabled is true. Keys come
        /// from captureProvidersByName, so each name appears at most once.
        /// </summary>
        public readonly Dictionary<string, CdfFilter> SplunkFiltersByName;
        public readonly Dictionary<string, CdfFilter> SplunkEventFiltersByName;
        /// <summary>
        /// Holds only providers with Capture set, plus a DockerEtw entry or the module's own
        /// provider when those branches run. Keys are ordinal and case-sensitive.
        /// </summary>
        public readonly Dictionary<string, TraceProviderInfo> TraceProviderInfosByName;

        public TraceProvidersInfo(TraceModule traceModule)
        {
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
            // The out parameters assign the readonly fields, which C# allows only inside the
            // constructor. Failures to read or parse either file are logged, not thrown.
            CdfCaptureConfig = ReadTraceProvidersJson(_traceModule, out SplunkFiltersByName, out SplunkEventFiltersByName, out TraceProviderInfosByName);
        }
        
        private static CdfCaptureConfig ReadTraceProvidersJson(TraceModule traceModule, out Dictionary<string, CdfFilter> outSplunkFiltersByName, out Dictionary<string, CdfFilter> outSplunkEventFiltersByName, out Dictionary<string, TraceProviderInfo> outTraceProviderInfosByName)
        {
            var splunkFiltersByName = new Dictionary<string, CdfFilter>(StringComparer.Ordinal);
            var splunkEventFiltersByName = new Dictionary<string, CdfFilter>(StringComparer.Ordinal);
            var traceProvidersJsonSerializer = new DataContractJsonSerializer(typeof(CdfCaptureConfig));
            // The file is looked up in the entry assembly's directory, not in the working
            // directory.
            var traceProvidersJsonFileInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TraceProviders.json"));
            CdfCaptureConfig cdfCaptureConfig = null;
            if (traceProvidersJsonFileInfo.Exists)
            {
                try
                {
                    using (var fileStream = File.OpenRead(traceProvidersJsonFileInfo.FullName))
                    {
                        // A zero-length file is treated like a missing one and leaves the config
                        // null.
                        if (fileStream.Length > 0)
                        {
                            cdfCaptureConfig = (CdfCaptureConfig)traceProvidersJsonSerializer.ReadObject(fileStream);
                        }
                    }
                }
                catch (Exception e)
                {
                    traceModule.TraceError("TraceProvidersInfo.ReadTraceProvidersJson - Failed to read/deserialize '{0}'. Error: {1}.",
                                            traceProvidersJsonFileInfo.FullName, e);
                }
            }
            if (cdfCaptureConfig == null)
            {
                // This fallback is used when the file is missing, empty, or fails to deserialize.
                cdfCaptureConfig = new CdfCaptureConfig("1.0", false, null, null, null, null, false, true, false, null);
            }
            // The first entry added for a name wins. Entries from TraceProviders.new.json are
            // added before those from TraceProviders.json, so the new file overrides providers of
            // the same name.
            var captureProvidersByName = new Dictionary<string, TraceProviderSetting>(StringComparer.Ordinal);
            var tpNewJsonFileInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TraceProviders.new.json"));
            if (tpNewJsonFileInfo.Exists && (tpNewJsonFileInfo.Length > 0))
            {
                try
                {
                    CdfCaptureConfig tpNewCdfCaptureConfig = null;
                    using (var fileStream = File.OpenRead(tpNewJsonFileInfo.FullName))
                    {
                        tpNewCdfCaptureConfig = (CdfCaptureConfig)traceProvidersJsonSerializer.ReadObject(fileStream);
                    }
                    // Only non-null values replace the base config, so a field left out of the new
                    // file keeps its value from TraceProviders.json.
                    if (tpNewCdfCaptureConfig.Version != null)
                    {
                        cdfCaptureConfig.Version = tpNewCdfCaptureConfig.Version;
                    }
                    if (tpNewCdfCaptureConfig.SplunkEnabled != null)
                    {
                        cdfCaptureConfig.SplunkEnabled = tpNewCdfCaptureConfig.SplunkEnabled;
                    }
                    if (tpNewCdfCaptureConfig.UseCcAgentLogger != null)
                    {
                        cdfCaptureConfig.UseCcAgentLogger = tpNewCdfCaptureConfig.UseCcAgentLogger;
                    }
                    if (tpNewCdfCaptureConfig.DockerEtwEnabled != null)
                    {
                        cdfCaptureConfig.DockerEtwEnabled = tpNewCdfCaptureConfig.DockerEtwEnabled;
                    }
                    if (tpNewCdfCaptureConfig.Providers != null)
                    {
                        foreach (var tpNewSetting in tpNewCdfCaptureConfig.Providers)
                        {
                            // Nameless entries are dropped, and a duplicate name within the new
                            // file keeps its first entry.
                            if ((tpNewSetting.Name != null) && (!captureProvidersByName.ContainsKey(tpNewSetting.Name)))
                            {
                                captureProvidersByName.Add(tpNewSetting.Name, tpNewSetting);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure part way through keeps the scalar fields already copied and the
                    // providers added so far.
                    traceModule.TraceError("TraceProvidersInfo.ReadTraceProvidersJson - Failed to apply '{0}'. Error: {1}.",
                                            tpNewJsonFileInfo.FullName, e);
                }
            }
            // Base providers only fill in names that the new file did not supply.
            if (cdfCaptureConfig.Providers != null)
            {
                foreach (var providerSetting in cdfCaptureConfig.Providers)
                {
                    if ((providerSetting.Name != null) && (!captureProvidersByName.ContainsKey(providerSetting.Name)))
                    {
                        captureProvidersByName.Add(providerSetting.Name, providerSetting);
                    }
                }
            }
            var traceProviderInfosByName = new Dictionary<string, TraceProviderInfo>(StringComparer.Ordinal);
            IDictionary<string, string> traceModulesFromReg = null;
            // A null NeedRegGuids counts as true. The module list is also fetched when no provider
            // is configured, because the fallback branch below needs it.
            if (cdfCaptureConfig.NeedRegGuids.GetValueOrDefault(true) || (captureProvidersByName.Count == 0))
            {
                try
                {
                    // read registry to get providers
                    traceModulesFromReg = Obrotro.Diagnostics.Tracing.CdfCapture.GetAllTraceModulesFromRegistry();
                }
                catch (Exception e)
                {
                    // On failure traceModulesFromReg stays null, and providers without a valid
                    // GUID fall back to name-derived GUIDs.
                    traceModule.TraceError("Failed to read trace modules from registry. Error: {0}", e);
                }
            }
            if (cdfCaptureConfig.DockerEtwEnabled.GetValueOrDefault(false))
            {
                // add the provider GUID for DockerEtw manually; a configured provider of that
                // name replaces it
                traceProviderInfosByName["DockerEtw"] = new TraceProviderInfo(DockerTraceEvent.ProviderGuid, unchecked((CdfClass)~0), 0xff);
            }
            if (captureProvidersByName.Count > 0)
            {
                var splunkEnabled = cdfCaptureConfig.SplunkEnabled;
                foreach (var pSetting in captureProvidersByName.Values)
                {
                    if (pSetting.Guid != null)
                    {
                        if (Guid.TryParse(pSetting.Guid, out Guid guid))
                        {
                            if (pSetting.Capture)
                            {
                                // An explicit, parseable GUID is used as it is, without a module
                                // lookup.
                                traceProviderInfosByName[pSetting.Name] = new TraceProviderInfo(guid, pSetting.CaptureFilter.Class, pSetting.CaptureFilter.Level);
                            }
                        }
                        else
                        {
                            // An unparseable GUID is cleared so the branch below resolves one. For
                            // a setting named Foo with Guid "abc", the code tries the module entry
                            // Foo and, if that is missing or invalid, uses the GUID derived from
                            // Foo.
                            pSetting.Guid = null;
                        }
                    }
                    if (pSetting.Guid == null)
                    {
                        if ((traceModulesFromReg == null) || (!traceModulesFromReg.TryGetValue(pSetting.Name, out string moduleGuidString)) || (!Guid.TryParse(moduleGuidString, out Guid guid)))
                        {
                            guid = Rfc4122.GenerateGuidFromName(pSetting.Name);
                        }
                        if (pSetting.Capture)
                        {
                            traceProviderInfosByName[pSetting.Name] = new TraceProviderInfo(guid, pSetting.CaptureFilter.Class, pSetting.CaptureFilter.Level);
                        }
                    }
                    if ((pSetting.Capture) && splunkEnabled.GetValueOrDefault(false))
                    {
                        if (pSetting.SplunkFilter != null)
                        {
                            // Add cannot hit a duplicate key here, because every name is a key of
                            // captureProvidersByName.
                            splunkFiltersByName.Add(pSetting.Name, pSetting.SplunkFilter);
                        }
                        if (pSetting.SplunkEventFilter != null)
                        {
                            splunkEventFiltersByName.Add(pSetting.Name, pSetting.SplunkEventFilter);
                        }
                    }
                }
            }
            else 
            {
                // Reached only when neither file supplied a named provider.
                if ((traceModulesFromReg != null) && (traceModulesFromReg.Count > 0))
                {
                    if (cdfCaptureConfig.Providers == null)
                    {
                        // A setting is built for every module, but only the entry named
                        // Tracing.Log.CdfModuleName gets Capture set. A module with an empty value
                        // gets a name-derived GUID string.
                        cdfCaptureConfig.Providers = traceModulesFromReg.Select(i => new TraceProviderSetting
                        {
                            Capture = Tracing.Log.CdfModuleName == i.Key,
                            CaptureFilter = new CdfFilter(),
                            Guid = !string.IsNullOrEmpty(i.Value) ? i.Value : Rfc4122.GenerateGuidFromName(i.Key).ToString(),
                            Name = i.Key,
                        }).ToArray();
                    }
                    traceModule.TraceWarning("TraceProviders.json and TraceProviders.new.json have no providers. Will capture all {0} providers from the registry.", traceProviderInfosByName.Count);
                }
                else
                {
                    if (cdfCaptureConfig.Providers == null)
                    {
                        cdfCaptureConfig.Providers = new[]
                        {
                            new TraceProviderSetting
                            {
                                Capture = true,
                                CaptureFilter = new CdfFilter(),
                                Guid = Tracing.Log.CdfModuleGuid,
                                Name = Tracing.Log.CdfModuleName,
                            }
                        };
                    }
                    traceModule.TraceWarning("TraceProviders.json and TraceProviders.new.json have no providers, and there are no providers from the registry.");
                }
                // In this branch the module's own provider is always captured, with all class bits
                // and level 0xff.
                traceProviderInfosByName[Tracing.Log.CdfModuleName] = new TraceProviderInfo(Guid.Parse(Tracing.Log.CdfModuleGuid), unchecked((CdfClass)~0), 0xff);
            }
            // update CdfCaptureConfig with guid and filter info from traceProviderInfosByName
            if ((cdfCaptureConfig.Providers != null) && (traceProviderInfosByName.Count > 0))
            {
                // Only entries of cdfCaptureConfig.Providers are updated. Each gets the resolved
                // GUID when it has none, and a filter rebuilt from the resolved class and level.
                foreach (var provider in cdfCaptureConfig.Providers)
                {
                    if (provider.Capture && (provider.Name != null) && traceProviderInfosByName.TryGetValue(provider.Name, out TraceProviderInfo tpInfo))
                    {
                        if (string.IsNullOrEmpty(provider.Guid))
                        {
                            provider.Guid = tpInfo.Guid.ToString();
                        }
                        provider.CaptureFilter = new CdfFilter(tpInfo.Class, tpInfo.Level);
                    }
                }
            }
            // Null counts as true here too. Clearing the flag before saving means the next start
            // skips the module lookup unless no providers are configured.
            if (cdfCaptureConfig.NeedRegGuids.GetValueOrDefault(true))
            {
                try
                {
                    // Save the capture config with guid and filters from the regisry
                    cdfCaptureConfig.NeedRegGuids = false;
                    // Sorting by name gives the saved file a stable provider order.
                    cdfCaptureConfig.Providers = cdfCaptureConfig.Providers?.OrderBy(prov => prov.Name).ToArray();
                    using (var memoryStream = new MemoryStream())
                    {
                        traceProvidersJsonSerializer.WriteObject(memoryStream, cdfCaptureConfig);
                        memoryStream.Position = 0;
                        string jsonText;
                        // Reads the serializer output back as UTF-8, the serializer's encoding,
                        // before formatting.
                        using (var streamReader = new StreamReader(memoryStream, System.Text.Encoding.UTF8, false))
                        {
                            jsonText = JsonTextFormatter.Format(streamReader.ReadToEnd(), 2);
                        }
                        var traceProvidersBackupJsonPath = Path.ChangeExtension(traceProvidersJsonFileInfo.FullName, ".bak.json");
                        // Keeps the previous contents in TraceProviders.bak.json before
                        // overwriting. Without a previous file there is nothing to keep.
                        if (traceProvidersJsonFileInfo.Exists)
                        {
                            // Exists still holds the value from the first check at the top of the
                            // method.
                            File.Copy(traceProvidersJsonFileInfo.FullName, traceProvidersBackupJsonPath, true);
                        }
                        // Writes UTF-8 without a byte-order mark. The second encoder argument
                        // makes invalid characters throw instead of being replaced, and the catch
                        // below logs that.
                        using (var streamWriter = new StreamWriter(traceProvidersJsonFileInfo.FullName, false, new System.Text.UTF8Encoding(false, true), 4096))
                        {
                            streamWriter.Write(jsonText);
                        }
                    }
                }
                catch (Exception e)
                {
                    // NeedRegGuids was already set to false, so the returned config reports false
                    // even when the write failed.
                    traceModule.TraceError("TraceProvidersInfo.ReadTraceProvidersJson - Failed to overwrite '{0}'. Error: {1}.",
                                            traceProvidersJsonFileInfo.FullName, e);
                }
            }
            outSplunkFiltersByName = splunkFiltersByName;
            outSplunkEventFiltersByName = splunkEventFiltersByName;
            outTraceProviderInfosByName = traceProviderInfosByName;
            return cdfCaptureConfig;
        }
    }

    /// <summary>
    /// Immutable GUID, class mask and level for one provider to enable. The defaults select every
    /// class bit and level 0xff, the values used for DockerEtw and for the module's own provider.
    /// </summary>
    internal sealed class TraceProviderInfo
    {
        public readonly Guid Guid;
        public readonly CdfClass Class;
        public readonly int Level;

        public TraceProviderInfo(Guid guid, CdfClass cdfClass = unchecked((CdfClass)~0), int level = 0xff)
        {
            Guid = guid;
            Class = cdfClass;
            Level = level;
        }
    }
}
