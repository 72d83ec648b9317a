/*
 * Routes every ETW trace event handed to OnHandleTraceEvent. Events from the CDF and Docker
 * providers are handled as CDF trace records; events from any other provider are rebuilt as
 * CDF-like records. Both kinds go to the CSV record handler and, when the filters match, to the
 * Splunk and Grafana Loki senders. The constructor resolves sender settings once: first from
 * encrypted registry data, then from a plain registry key, then from app settings. It also tunes
 * the senders and sets the process-wide web proxy. Trace numbers come from a running counter
 * unless a sorting handler wraps the CSV provider. Dispose flushes and releases the senders,
 * flushes the sorting handler and stops provisioning-state polling.
 */
namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Threading;

    using Obrotro.Diagnostics.Tracing;
    using Obrotro.Networking.WebSocket.Core;
    using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents;
    using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils;
    using Obrotro.Xaxd.CdfCapture.Service.Interfaces;

    using Microsoft.Diagnostics.Tracing;
    using Microsoft.Win32;

    /// <summary>
    /// The sender and registry-key fields are swapped out with Interlocked.Exchange, but
    /// _traceNumber is advanced with a plain ++.
    /// </summary>
    internal sealed class EtwTraceEventhandler : IEtwTraceEventHandler, IDisposable
        {
            /// <summary>
            /// The constructor throws only when traceModule is null. cdfCaptureService is
            /// dereferenced before the try block, so it must not be null. After that point, any
            /// failure is logged and leaves the senders as far as they were built, which may be
            /// null.
            /// </summary>
            [SuppressMessage("Microsoft.Naming", "CA1705:LongAcronymsShouldBePascalCased", MessageId = "Csv", Justification = "Devs choice")]
            public EtwTraceEventhandler(ICdfCaptureService cdfCaptureService, TraceModule traceModule, CsvProvider csvProvider, CdfCaptureConfig cdfCaptureConfig, Dictionary<string, CdfFilter> splunkFiltersByName, Dictionary<string, CdfFilter> splunkEventFiltersByName, bool grafanaLokiForwarding)
            {
                // Checked first because every later log call, including the one in the catch
                // block, goes through _traceModule.
                _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));

                TimeSpan provisioningStatePollInterval;
                // A missing setting is null, and TryParse fails on it, so the one-minute default
                // applies. For example, "00:05:00" gives five minutes.
                if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["CsvSession.ProvisioningStatePollInterval"], out provisioningStatePollInterval))
                {
                    provisioningStatePollInterval = TimeSpan.FromMinutes(1);
                }

                // A missing or unparsable value keeps the full formatted message in forwarded ETW
                // events.
                if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.SuppressEtwAotMessage"], out _suppressEtwAotMessage))
                {
                    _suppressEtwAotMessage = false;
                }

                // Provisioning-state polling exists only on DDC sites. Elsewhere
                // _provisioningState stays null, so forwarding never adds a ProvisioningState
                // field.
                if (cdfCaptureService.SiteId == SiteIds.DDC)
                {
                    _unmutedProvisioningStates = ConfigurationManager.AppSettings["CsvSession.UnmutedProvisioningStates"]
                        ?? "contentswitchingcomplete;startingpointofnoreturn;completedupgrademain;completednew;completedupgrade;secondarycomplete";

                    // The list is lowercased and wrapped in semicolons so ObtainProvisioningState
                    // can match whole entries only. For example, "a;b" becomes ";a;b;". A state
                    // "b" is then searched as ";b;" and matches, while a state "ab" is searched as
                    // ";ab;" and does not.
                    _unmutedProvisioningStates = _unmutedProvisioningStates.ToLowerInvariant();
                    if (!_unmutedProvisioningStates.StartsWith(";", StringComparison.Ordinal)) {
                        _unmutedProvisioningStates = ";" + _unmutedProvisioningStates;
                    }
                    if (!_unmutedProvisioningStates.EndsWith(";", StringComparison.Ordinal)) {
                        _unmutedProvisioningStates = _unmutedProvisioningStates + ";";
                    }

                    // ObtainProvisioningState is the value factory. The third argument handles a
                    // failed refresh by dropping the cached registry key and returning null.
                    _provisioningState = new LazyWithRetryAndAsyncRefresh<string>(
                        ObtainProvisioningState,
                        provisioningStatePollInterval,
                        (exception, lastValue, failureCount) => {
                            // ObtainProvisioningState opens the key only when _provisioningKey is
                            // null, so clearing it here makes the next attempt reopen the key.
                            Interlocked.Exchange(ref _provisioningKey, null)?.Dispose();
                            return null;
                        });
                    // Kick off the initial (and possibly long-running) provisioning state refresh in the background.
                    _provisioningState.Refresh();
                }

                _cdfCaptureService = cdfCaptureService;

                // Neither filter dictionary is null-checked. MatchSplunkFilter and
                // MatchSplunkEventFilter dereference them whenever a sender exists, so they must
                // be non-null in that case.
                _splunkFiltersByName = splunkFiltersByName;
                _splunkEventFiltersByName = splunkEventFiltersByName;

                // Only an explicit true enables the sorting wrapper. Every other value keeps the
                // plain provider.
                if (cdfCaptureConfig.DockerEtwEnabled == true)
                {
                    int sortingHeapSize;
                    if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.SortingHeapSize"], out sortingHeapSize))
                    {
                        sortingHeapSize = 1000;
                    }

                    // Only sizes of 2 or more wrap the provider. Sizes of 1, 0 and negative values
                    // all take the unwrapped branch.
                    if (sortingHeapSize > 1)
                    {
                        _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.Ctor - DockerEtwEnabled = true, CsvSession.SortingHeapSize = {0}", sortingHeapSize);

                        // _csvProvider and _sortingHeapEnabled must stay in step.
                        // FlushSortingHandler casts _csvProvider back to
                        // CdfTraceRecordSortingHandler whenever the flag is true, and
                        // OnHandleTraceEvent clones records instead of numbering them.
                        _csvProvider = new CdfTraceRecordSortingHandler(csvProvider, sortingHeapSize);
                        _sortingHeapEnabled = true;
                    }
                    else
                    {
                        _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.Ctor - DockerEtwEnabled = true, SortingHeap DISABLED because CsvSession.SortingHeapSize is less than 1 ({0})", sortingHeapSize);

                        _csvProvider = csvProvider;
                    }
                }
                else
                {
                    _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.Ctor - DockerEtwEnabled = false");
                    _csvProvider = csvProvider;
                }

                // A null config value falls back to the CsvSession default. The value matters only
                // on connector sites, where it selects the log-file sender.
                var useCcAgentLogger = cdfCaptureConfig.UseCcAgentLogger ?? CsvSession.DefaultUseCcAgentLogger;

                // From here on, registry reads, Uri parsing and sender creation are all covered.
                // An exception stops the rest of the setup, including sender tuning and proxy
                // configuration, and is only logged.
                try
                {
                    var isConnector = _cdfCaptureService.SiteId == SiteIds.Connector;
                    var isDdc = _cdfCaptureService.SiteId == SiteIds.DDC;

                    _traceModule.TraceVerbose(new TC(), "EtwTraceEventhandler.ctor - SiteId = {0}", _cdfCaptureService.SiteId);

                    // The identity values come from a different source for each site type.
                    // Connectors read two values from one registry key and CustomerName from
                    // another. DDC sites read two values, and CustomerIdValue stays null. Other
                    // sites use app settings.
                    if (isConnector)
                    {
                        // Registry.GetValue returns null when the key or value is missing, and "as
                        // string" also turns a non-string value into null.
                        ControlPlaneIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "ControlPlaneId", null) as string;
                        TenantIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "TenantId", null) as string;
                        CustomerIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CloudServices\AgentFoundation", "CustomerName", null) as string;
                    }
                    else if (isDdc)
                    {
                        ControlPlaneIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "ControlPlaneId", null) as string;
                        TenantIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "TenantId", null) as string;
                    }
                    else
                    {
                        ControlPlaneIdValue = ConfigurationManager.AppSettings["CsvSession.ControlPlaneId"];
                        TenantIdValue = ConfigurationManager.AppSettings["CsvSession.TenantId"];
                    }

                    _traceModule.TraceVerbose(new TC(), "EtwTraceEventhandler.ctor - [ControlPlaneIdValue='{0}', TenantIdValue='{1}', isDdc={2}, isConnector={3}]",
                        ControlPlaneIdValue, TenantIdValue, isDdc, isConnector);

                    // Only non-empty identity values become static metadata, so a missing id never
                    // adds an empty field.
                    if (!String.IsNullOrEmpty(ControlPlaneIdValue))
                    {
                        _staticMetadata["DDC:ControlPlaneId"] = ControlPlaneIdValue;
                    }

                    if (!String.IsNullOrEmpty(TenantIdValue))
                    {
                        _staticMetadata["DDC:TenantId"] = TenantIdValue;
                    }

                    if (!String.IsNullOrEmpty(CustomerIdValue))
                    {
                        _staticMetadata["CustomerId"] = CustomerIdValue;
                    }

                    // Values under this key are copied after the identity values. Because
                    // _staticMetadata ignores case, a value named "ddc:tenantid" replaces the
                    // registry-derived tenant id. A non-string value is stored as null. OpenSubKey
                    // returns null when the key is absent, and then nothing is copied.
                    using (var metadataKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\CdfCaptureService\SplunkMetadata", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (metadataKey != null)
                        {
                            string[] metadataValueNames = metadataKey.GetValueNames();
                            foreach (var metadataValueName in metadataValueNames)
                            {
                                _staticMetadata[metadataValueName] = metadataKey.GetValue(metadataValueName, String.Empty) as string;
                            }
                        }
                    }

                    // Encrypted sender configuration is read only on connector and DDC sites.
                    // Other sites go straight to the unencrypted fallbacks below.
                    if (isConnector || isDdc)
                    {
                        var splunkConfig = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfig", null) as byte[];
                        if (splunkConfig != null)
                        {
                            EventConfig eventConfig;
                            try
                            {
                                string edgeServerId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CloudServices\AgentFoundation", "EdgeServerId", null) as string;
                                // DPAPI data can be unprotected only with the same purposes and
                                // entropy used when it was protected. The entropy array here
                                // therefore has to match how the blob was written: tenant id
                                // alone, or tenant id plus edge server id.
                                var entropy = edgeServerId == null
                                    ? new[] { TenantIdValue }
                                    : new[] { TenantIdValue, edgeServerId };
                                var dpapiProtector = new DpapiDataProtector("CdfCaptureService", ControlPlaneIdValue, entropy);
                                using (var unprotectedConfigStream = new MemoryStream(dpapiProtector.Unprotect(splunkConfig)))
                                {
                                    // The decrypted bytes are JSON and are read into EventConfig
                                    // with the DataContract serializer.
                                    eventConfig = (EventConfig)new DataContractJsonSerializer(typeof(EventConfig)).ReadObject(unprotectedConfigStream);
                                }
                            }
                            catch (Exception exc)
                            {
                                // Decryption or parse failure yields an empty EventConfig. On a
                                // connector, an empty token still selects the log-file sender
                                // below when the log folder exists.
                                eventConfig = new EventConfig();
                                _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Ctor - Unable to obtain SplunkConfig. Error: {0}", exc);
                            }

                            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrotro\WorkspaceCloud\Logs\Plugins\CdfCaptureService");
                            // The connector Loki sender depends on the token and the flag inside
                            // EventConfig, not on the grafanaLokiForwarding argument. A missing
                            // GrafanaLokiHost makes new Uri throw, which lands in the outer catch.
                            if (isConnector &&
                                !string.IsNullOrWhiteSpace(eventConfig.GrafanaLokiToken) &&
                                eventConfig.GrafanaLokiForwardingConnector)
                            {
                                // Every occurrence of "cp" followed by one digit is removed. For
                                // example, "xcp2y" becomes "xy". An empty or null id gives an
                                // empty string.
                                var bareCP = !string.IsNullOrEmpty(ControlPlaneIdValue) ? System.Text.RegularExpressions.Regex.Replace(ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                                var geo = !string.IsNullOrEmpty(eventConfig.GrafanaLokiGeo) ? eventConfig.GrafanaLokiGeo : string.Empty;
                                var product = "CVAD";
                                var component = "CdfCapture:" + _cdfCaptureService.SiteId.ToString();
                                _traceModule.TraceInformation(new TC(), "CdfCaptureService.EtwTraceEventhandler.Ctor - GrafanaSender is being created");
                                _grafanaLokiSender = GrafanaLokiSender.GetInstance(bareCP, geo, product, component, eventConfig.GrafanaLokiTenantId, eventConfig.GrafanaLokiToken, new Uri(eventConfig.GrafanaLokiHost), _traceModule);
                            }

                            // On a connector, the log-file sender is used when the CC agent logger
                            // is requested or no token exists, and only if the log folder already
                            // exists. Otherwise the HTTP sender below is tried.
                            bool logFileSenderCreated = false;
                            if (isConnector)
                            {
                                if (useCcAgentLogger || String.IsNullOrWhiteSpace(eventConfig.Token))
                                {
                                    if (Directory.Exists(logFolder))
                                    {
                                        _splunkSender = SplunkSender.GetInstance(
                                            eventConfig.Index,
                                            Path.Combine(logFolder, "CdfCaptureService.log"),
                                            true,
                                            _traceModule);

                                        _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ctor - Using encrypted parameters: OutputFolder={0}", _splunkSender.OutputFile);
                                        logFileSenderCreated = true;
                                    }
                                }
                            }

                            // This runs when no log-file sender was made and a token exists. Host
                            // is not checked, so a null Host makes new Uri throw into the outer
                            // catch.
                            if (!logFileSenderCreated && !String.IsNullOrWhiteSpace(eventConfig.Token))
                            {
                                _splunkSender = SplunkSender.GetInstance(
                                    eventConfig.Index,
                                    eventConfig.Token,
                                    new Uri(eventConfig.Host),
                                    _traceModule);

                                _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ctor - Using encrypted parameters: HostUrl={0}, Index={1}", _splunkSender.HttpEventCollectorUri, _splunkSender.SplunkIndex);

                                // Create Grafana Loki Sender
                                if (grafanaLokiForwarding &&
                                    !String.IsNullOrWhiteSpace(eventConfig.GrafanaLokiTenantId) &&
                                    !String.IsNullOrWhiteSpace(eventConfig.GrafanaLokiToken) &&
                                    !String.IsNullOrWhiteSpace(eventConfig.GrafanaLokiHost))
                                {
                                    // This Loki sender needs the constructor flag and all three
                                    // EventConfig values. It uses the registry Region instead of
                                    // the EventConfig geo, and it replaces any connector Loki
                                    // sender assigned above.
                                    var bareCP = !string.IsNullOrEmpty(ControlPlaneIdValue) ? System.Text.RegularExpressions.Regex.Replace(ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                                    // The String.Empty default covers a missing value, but a
                                    // missing key still yields null.
                                    var region = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "Region", String.Empty) as string;
                                    var product = "CVAD";
                                    var component = "CdfCapture:" + _cdfCaptureService.SiteId.ToString();

                                    _grafanaLokiSender = GrafanaLokiSender.GetInstance(bareCP, region, product, component, eventConfig.GrafanaLokiTenantId, eventConfig.GrafanaLokiToken, new Uri(eventConfig.GrafanaLokiHost), _traceModule);
                                }
                            }
                        }
                    } // if (isConnector || isDdc)

                    // These are kept outside the fallbacks so the tuning block can tell "never
                    // read" (null) from "read but empty".
                    string splunkSourceType = null;
                    string splunkVersion = null;

                    // Second source: the unencrypted SplunkConfig registry key, used only when the
                    // encrypted path produced no sender.
                    if (_splunkSender == null) // Not initialize from encrypted registry
                    {
                        using (var splunkConfigKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\CdfCaptureService\SplunkConfig", RegistryKeyPermissionCheck.ReadSubTree))
                        {
                            if (splunkConfigKey != null)
                            {
                                var index = splunkConfigKey.GetValue("Index", string.Empty) as string;
                                var token = splunkConfigKey.GetValue("Token", string.Empty) as string;
                                var hostUrl = splunkConfigKey.GetValue("HostUrl", string.Empty) as string;
                                splunkSourceType = splunkConfigKey.GetValue("SourceType", string.Empty) as string;
                                splunkVersion = splunkConfigKey.GetValue("Version", string.Empty) as string;
                                // Token and host are required. An empty index is still passed
                                // through to GetInstance.
                                if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(hostUrl))
                                {
                                    _splunkSender = SplunkSender.GetInstance(
                                        index,
                                        token,
                                        new Uri(hostUrl),
                                        _traceModule);

                                    if (!string.IsNullOrEmpty(splunkSourceType))
                                    {
                                        _splunkSender.SourceType = splunkSourceType;
                                    }

                                    if (!string.IsNullOrEmpty(splunkVersion))
                                    {
                                        _splunkSender.Version = splunkVersion;
                                    }

                                    _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ctor - Using SplunkConfig registry key: HostUrl={0}, Index={1}", hostUrl, index);
                                }
                                else
                                {
                                    _traceModule.TraceError(new TC(), "EtwTraceEventhandler.ctor - SplunkConfig registry key has incomplete data");
                                }

                                // Create Grafana Loki Sender
                                if (grafanaLokiForwarding && _grafanaLokiSender == null)
                                {
                                    using (var grafanaLokiConfigKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\CdfCaptureService\SplunkConfig", RegistryKeyPermissionCheck.ReadSubTree))
                                    {
                                        if (grafanaLokiConfigKey != null)
                                        {
                                            var tenantId = grafanaLokiConfigKey.GetValue("TenantId", string.Empty) as string;
                                            var lokiToken = grafanaLokiConfigKey.GetValue("Token", string.Empty) as string;
                                            var lokiHostUrl = grafanaLokiConfigKey.GetValue("HostUrl", string.Empty) as string;
                                            if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(lokiToken) && !string.IsNullOrEmpty(lokiHostUrl))
                                            {
                                                var bareCP = !string.IsNullOrEmpty(ControlPlaneIdValue) ? System.Text.RegularExpressions.Regex.Replace(ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                                                var region = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "Region", String.Empty) as string;
                                                var product = "CVAD";
                                                var component = "CdfCapture:" + _cdfCaptureService.SiteId.ToString();
                                                _grafanaLokiSender = GrafanaLokiSender.GetInstance(bareCP, region, product, component, tenantId, lokiToken, new Uri(lokiHostUrl), _traceModule);
                                            }
                                            else
                                            {
                                                _traceModule.TraceError(new TC(), "EtwTraceEventhandler.ctor - GrafanaLokiConfig registry key has incomplete data");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Third source: app settings. This overwrites splunkSourceType and
                    // splunkVersion even if the registry key had supplied them without a usable
                    // token.
                    if (_splunkSender == null) // Not initialize from encrypted registry or registry
                    {
                        var index = ConfigurationManager.AppSettings["SplunkSender.Default.Index"];
                        var token = ConfigurationManager.AppSettings["SplunkSender.Default.Token"];
                        var hostUrl = ConfigurationManager.AppSettings["SplunkSender.Default.HostUrl"];
                        splunkSourceType = ConfigurationManager.AppSettings["SplunkSender.Default.SourceType"];
                        splunkVersion = ConfigurationManager.AppSettings["SplunkSender.Default.Version"];
                        if (!string.IsNullOrEmpty(token) && !string.IsNullOrEmpty(hostUrl))
                        {
                            _splunkSender = SplunkSender.GetInstance(
                                index,
                                token,
                                new Uri(hostUrl),
                                _traceModule);

                            if (!string.IsNullOrEmpty(splunkSourceType))
                            {
                                _splunkSender.SourceType = splunkSourceType;
                            }

                            if (!string.IsNullOrEmpty(splunkVersion))
                            {
                                _splunkSender.Version = splunkVersion;
                            }

                            _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ctor - Using AppConfig SplunkSender.Default configuration : HostUrl={0}, Index={1}", hostUrl, index);
                        }
                        else
                        {
                            _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ctor - No SplunkSender config data was found. Splunk forwarding will be disabled.");
                        }

                        // Create Grafana Loki Sender
                        if (grafanaLokiForwarding && _grafanaLokiSender == null)
                        {
                            var tenantId = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.TenantId"];
                            var lokiToken = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Token"];
                            var lokiHostUrl = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.HostUrl"];
                            var environment = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Environment"];
                            var geo = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Geo"];
                            var product = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Product"];
                            var component = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Component"];
                            if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(lokiToken) && !string.IsNullOrEmpty(lokiHostUrl))
                            {
                                var bareCP = !string.IsNullOrEmpty(ControlPlaneIdValue) ? System.Text.RegularExpressions.Regex.Replace(ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                                var geoValue = !string.IsNullOrEmpty(geo) ? geo : Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "Region", String.Empty) as string;
                                var productValue = !string.IsNullOrEmpty(product) ? product : "CVAD";
                                var componentValue = !string.IsNullOrEmpty(component) ? component : "CdfCapture:" + _cdfCaptureService.SiteId.ToString();
                                _grafanaLokiSender = GrafanaLokiSender.GetInstance(bareCP, geoValue, productValue, componentValue, tenantId, lokiToken, new Uri(lokiHostUrl), _traceModule);
                            }
                            else
                            {
                                _traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ctor - No GrafanaLokiSender config data was found. Grafana Loki forwarding will be disabled.");
                            }

                        }                        
                    }

                    // Tuning runs only when a Splunk sender exists. The Loki tuning and the proxy
                    // setup are nested inside this block.
                    if (_splunkSender != null)
                    {
                        int splunkMessageSize;
                        // Each size, interval and threshold setting is applied only if it parses.
                        // Otherwise the sender keeps its own default.
                        if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.MaxMessageCharLength"], out splunkMessageSize))
                        {
                            _splunkSender.MaxMessageCharLength = splunkMessageSize;
                            _traceModule.TraceInformation(new TC(), "Splunk sender MaxMessageCharLength: {0}", _splunkSender.MaxMessageCharLength);
                        }

                        int splunkEventSize;
                        if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.MaxEventCharLength"], out splunkEventSize))
                        {
                            _splunkSender.MaxEventCharLength = splunkEventSize;
                            _traceModule.TraceInformation(new TC(), "Splunk sender MaxEventCharLength: {0}", _splunkSender.MaxEventCharLength);
                        }

                        int splunkBatchSize;
                        if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.MaxBatchCharLength"], out splunkBatchSize))
                        {
                            _splunkSender.MaxBatchCharLength = splunkBatchSize;
                            _traceModule.TraceInformation(new TC(), "Splunk sender MaxBatchCharLength: {0}", _splunkSender.MaxBatchCharLength);
                        }

                        TimeSpan autoFlushTimeSpan;
                        if (TimeSpan.TryParse(ConfigurationManager.AppSettings["SplunkSender.Default.AutoFlushInterval"], out autoFlushTimeSpan))
                        {
                            _splunkSender.AutoFlushInterval = autoFlushTimeSpan;
                            _traceModule.TraceInformation(new TC(), "Splunk sender AutoFlushInterval: {0}", _splunkSender.AutoFlushInterval);
                        }

                        int throttlingThreshold;
                        if (int.TryParse(ConfigurationManager.AppSettings["SplunkSender.Default.ThrottlingThreshold"], out throttlingThreshold))
                        {
                            _splunkSender.ThrottlingThreshold = throttlingThreshold;
                            _traceModule.TraceInformation(new TC(), "Splunk sender ThrottlingThreshold: {0}", _splunkSender.ThrottlingThreshold);
                        }

                        // The default source type applies only when nothing was read. On the
                        // encrypted path and on a missing app setting the value is null, so the
                        // default is set. On the registry path a missing value gives "", so the
                        // sender's own value is kept.
                        if (splunkSourceType == null)
                        {
                            _splunkSender.SourceType = "XaXd:CdfCapture";
                        }

                        // Version is always reassigned here, possibly to null. This replaces any
                        // version set from the registry or app settings above.
                        if (!String.IsNullOrEmpty(cdfCaptureConfig.SplunkVersion))
                        {
                            _splunkSender.Version = cdfCaptureConfig.SplunkVersion;
                        }
                        else
                        {
                            _splunkSender.Version = ConfigurationManager.AppSettings["SplunkSender.Default.Version"];
                        }

                        if (!string.IsNullOrEmpty(cdfCaptureConfig.SplunkPropertiesWrapper))
                        {
                            _splunkSender.PropertiesWrapper = cdfCaptureConfig.SplunkPropertiesWrapper;
                        }
                        else
                        {
                            _splunkSender.PropertiesWrapper = ConfigurationManager.AppSettings["SplunkSender.Default.PropertiesWrapper"];
                        }

                        if (cdfCaptureConfig.SplunkPropertiesWrapperExclude != null && cdfCaptureConfig.SplunkPropertiesWrapperExclude.Length > 0)
                        {
                            _splunkSender.PropertiesWrapperExclude = cdfCaptureConfig.SplunkPropertiesWrapperExclude;
                        }
                        else
                        {
                            var propsWrapperExclude = ConfigurationManager.AppSettings["SplunkSender.Default.PropertiesWrapperExclude"];
                            if (propsWrapperExclude != null)
                            {
                                // The setting is a space-separated list. For example, "a  b"
                                // becomes ["a","b"], because empty entries are dropped.
                                _splunkSender.PropertiesWrapperExclude = propsWrapperExclude.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            }
                        }

                        // TraceNumber is always excluded so the numbering metadata is never
                        // forwarded. Extra names are appended through Except, which also removes
                        // duplicates. For example, config ["TraceNumber","X","X"] gives
                        // ["TraceNumber","X"]. The comparison is case-sensitive.
                        const string dockerTraceNumberMetadataKey = "TraceNumber";
                        _splunkSender.ExcludedProperties = new[] { dockerTraceNumberMetadataKey };
                        if (cdfCaptureConfig.SplunkExcludedProperties != null && cdfCaptureConfig.SplunkExcludedProperties.Length > 0)
                        {
                            _splunkSender.ExcludedProperties = _splunkSender.ExcludedProperties
                                .Concat(cdfCaptureConfig.SplunkExcludedProperties.Except(_splunkSender.ExcludedProperties));
                        }

                        // SplunkEmbedJsonAlways is nullable, so null leaves the sender's own
                        // setting.
                        if (cdfCaptureConfig.SplunkEmbedJsonAlways != null)
                        {
                            _splunkSender.EmbedJsonAlways = cdfCaptureConfig.SplunkEmbedJsonAlways.Value;
                        }

                        // The Loki sender gets the same size and flush settings under its own
                        // keys. Its properties wrapper and wrapper exclusions come only from
                        // cdfCaptureConfig, with no app-settings fallback.
                        if (_grafanaLokiSender != null)
                        {
                            var lokiMessageSize = 0;
                            if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.GrafanaLoki.MaxMessageCharLength"], out lokiMessageSize))
                            {
                                _grafanaLokiSender.MaxMessageCharLength = lokiMessageSize;
                                _traceModule.TraceInformation(new TC(), "Grafana Loki sender MaxMessageCharLength: {0}", _grafanaLokiSender.MaxMessageCharLength);
                            }

                            var lokiEventSize = 0;
                            if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.GrafanaLoki.MaxEventCharLength"], out lokiEventSize))
                            {
                                _grafanaLokiSender.MaxEventCharLength = lokiEventSize;
                                _traceModule.TraceInformation(new TC(), "Grafana Loki sender MaxEventCharLength: {0}", _grafanaLokiSender.MaxEventCharLength);
                            }

                            var lokiBatchSize = 0;
                            if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.GrafanaLoki.MaxBatchCharLength"], out lokiBatchSize))
                            {
                                _grafanaLokiSender.MaxBatchCharLength = lokiBatchSize;
                                _traceModule.TraceInformation(new TC(), "Grafana Loki sender MaxBatchCharLength: {0}", _grafanaLokiSender.MaxBatchCharLength);
                            }

                            TimeSpan lokiAutoFlushTimeSpan;
                            if (TimeSpan.TryParse(ConfigurationManager.AppSettings["GrafanaLokiSender.Default.AutoFlushInterval"], out lokiAutoFlushTimeSpan))
                            {
                                _grafanaLokiSender.AutoFlushInterval = lokiAutoFlushTimeSpan;
                                _traceModule.TraceInformation(new TC(), "Grafana Loki sender AutoFlushInterval: {0}", _grafanaLokiSender.AutoFlushInterval);
                            }

                            int lokiThrottlingThreshold;
                            if (int.TryParse(ConfigurationManager.AppSettings["GrafanaLokiSender.Default.ThrottlingThreshold"], out lokiThrottlingThreshold))
                            {
                                _grafanaLokiSender.ThrottlingThreshold = lokiThrottlingThreshold;
                                _traceModule.TraceInformation(new TC(), "Grafana Loki sender ThrottlingThreshold: {0}", _grafanaLokiSender.ThrottlingThreshold);
                            }

                            if (!string.IsNullOrEmpty(cdfCaptureConfig.SplunkPropertiesWrapper))
                            {
                                _grafanaLokiSender.PropertiesWrapper = cdfCaptureConfig.SplunkPropertiesWrapper;
                            }

                            if (cdfCaptureConfig.SplunkPropertiesWrapperExclude != null && cdfCaptureConfig.SplunkPropertiesWrapperExclude.Length > 0)
                            {
                                _grafanaLokiSender.PropertiesWrapperExclude = cdfCaptureConfig.SplunkPropertiesWrapperExclude;
                            }

                            // As for Splunk, TraceNumber is always excluded, and configured names
                            // are added without duplicates.
                            _grafanaLokiSender.ExcludedProperties = new[] { dockerTraceNumberMetadataKey };
                            if (cdfCaptureConfig.SplunkExcludedProperties != null && cdfCaptureConfig.SplunkExcludedProperties.Length > 0)
                            {
                                _grafanaLokiSender.ExcludedProperties = _grafanaLokiSender.ExcludedProperties
                                    .Concat(cdfCaptureConfig.SplunkExcludedProperties.Except(_grafanaLokiSender.ExcludedProperties));
                            }

                            if (cdfCaptureConfig.SplunkEmbedJsonAlways != null)
                            {
                                _grafanaLokiSender.EmbedJsonAlways = cdfCaptureConfig.SplunkEmbedJsonAlways.Value;
                            }
                        }

                        // WebRequest.DefaultWebProxy is process-wide, so this affects every
                        // WebRequest user in the process. It runs only when a Splunk sender
                        // exists.
                        ConfigWebProxy(traceModule);
                    }

                }
                catch (Exception exc)
                {
                    // Logging failures are swallowed here so the constructor cannot throw from
                    // inside the try block.
                    try
                    {
                        _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Ctor - Error: {0}", exc);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Installs the system proxy, then replaces it with a direct, address-less WebProxy
            /// when the setting disables it or when HTTPS requests would not be proxied.
            /// </summary>
            private static void ConfigWebProxy(TraceModule traceModule)
            {
                bool useDefaultWebProxy;
                // A missing or unparsable setting means the system proxy is considered.
                if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.UseDefaultWebProxy"], out useDefaultWebProxy))
                {
                    useDefaultWebProxy = true;
                }

                traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ConfigWebProxy - CsvSession.UseDefaultWebProxy={0}", useDefaultWebProxy);

                // Obtain the network proxy settings configured for the system so they can be applied to our TLS client connections
                var systemWebProxy = WinHttp.GetWebProxy();
                WebRequest.DefaultWebProxy = systemWebProxy;

                traceModule.TraceInformation(new TC(), "EtwTraceEventhandler.ConfigWebProxy - {0} WinHttp configured WebProxy: [{1}]",
                    useDefaultWebProxy ? "USING" : "IGNORING", WebRequest.DefaultWebProxy);

                // The first TestWebProxy result is discarded. Only the HTTPS probe decides, and
                // when it reports no proxy, HTTP traffic also goes direct.
                if (useDefaultWebProxy)
                {
                    var httpTestUri = new Uri("http://test.uri.com/");
                    var httpsTestUri = new Uri("https://test.uri.com/");

                    // TestWebProxyBehavior to warm it up. This sometimes stalls for
                    // a significant amount of time but not when initially called.
                    TestWebProxy(httpTestUri, traceModule);

                    // If the HTTPS URI is not being proxied, ignore the WebProxy settings
                    if (TestWebProxy(httpsTestUri, traceModule))
                    {
                        // A WebProxy without an address returns the destination from GetProxy, so
                        // requests connect directly.
                        WebRequest.DefaultWebProxy = new WebProxy();
                    }
                }
                else
                {
                    WebRequest.DefaultWebProxy = new WebProxy();
                }
            }

            private static bool TestWebProxy(Uri testUri, TraceModule traceModule)
            {
                var proxyUri = WebRequest.DefaultWebProxy.GetProxy(testUri);

                traceModule.TraceInformation(new TC(), "EtwTraceEventhandle.TestWebProxy - WebRequest.DefaultWebProxy.GetProxy(\"{0}\") returns: \"{1}\"", testUri.AbsoluteUri, proxyUri.AbsoluteUri);

                // AbsoluteUri normalizes the URI, and the comparison ignores case.
                return proxyUri.AbsoluteUri.Equals(testUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Forwards only when the record's module has a filter, their class bit sets overlap
            /// and the record level does not exceed the filter level. For example, with filter
            /// Class=Error|Warn and Level=4, a Warn record at level 3 passes, an Info record fails
            /// on class, and a Warn record at level 5 fails on level.
            /// </summary>
            private bool MatchSplunkFilter(ICdfTraceRecord cdfTraceRecord)
            {
                CdfFilter cdfFilter;
                // A module without a filter is not forwarded. Dictionary.TryGetValue throws on a
                // null ModuleName, and that exception ends in the caller's catch.
                if (!_splunkFiltersByName.TryGetValue(cdfTraceRecord.ModuleName, out cdfFilter)
                    || (cdfTraceRecord.Class & cdfFilter.Class) == CdfClass.None || cdfTraceRecord.Level > cdfFilter.Level)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The default is the inverse of MatchSplunkFilter: a module with no event filter
            /// passes. A module that has one passes only when class bits overlap and the level is
            /// within the filter level.
            /// </summary>
            private bool MatchSplunkEventFilter(ICdfTraceRecord cdfTraceRecord)
            {
                CdfFilter cdfFilter;
                if (!_splunkEventFiltersByName.TryGetValue(cdfTraceRecord.ModuleName, out cdfFilter)
                    || ((cdfTraceRecord.Class & cdfFilter.Class) != CdfClass.None && cdfTraceRecord.Level <= cdfFilter.Level))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The single entry point per ETW event. CDF and Docker records keep their own
            /// metadata, while other providers' events are rebuilt as CDF-like records. Every path
            /// delivers the record to _csvProvider except CDF events named NoCDF, which are only
            /// forwarded.
            /// </summary>
            public void OnHandleTraceEvent(TraceEvent traceEvent)
            {
                try
                {
                    // The event objects for these two providers are used as ICdfTraceRecord. A
                    // failed cast would be caught and logged below.
                    if (traceEvent.ProviderGuid.Equals(CdfNetTraceEvent.ProviderGuid) || traceEvent.ProviderGuid.Equals(DockerTraceEvent.ProviderGuid))
                    {
                        // Manage CDF Session
                        var cdfTraceRecord = (ICdfTraceRecord)traceEvent;
                        // Error counting happens for every CDF record, before any filtering or
                        // forwarding.
                        _cdfCaptureService.CaptureSession.CountErrors(cdfTraceRecord);

                        // Without any sender, every CDF record goes only to the CSV provider.
                        if (_splunkSender == null && _grafanaLokiSender == null)
                        {
                            // The sorting handler keeps records after this call returns. It
                            // therefore gets a clone, because the TraceEvent library can reuse the
                            // event object it passed in.
                            if (_sortingHeapEnabled)
                            {
                                cdfTraceRecord = cdfTraceRecord.Clone();
                            }
                            else
                            {
                                // Without sorting, the record is numbered in place. Post-increment
                                // gives the first record the number 1, since the counter starts at
                                // 1 and FlushSortingHandler resets it to 1.
                                cdfTraceRecord.TraceNumber = _traceNumber++;
                            }

                            _csvProvider.OnHandleRecord(cdfTraceRecord);
                        }
                        else
                        {
                            // A "*Event" metadata entry marks a CDF native event, and its value is
                            // the event name.
                            bool isEvent = cdfTraceRecord.Metadata.TryGetValue("*Event", out string eventName);
                            // Events pass when either the event filter or the normal filter
                            // accepts them, while other records need the normal filter. For
                            // example, an event from a module with no event filter is always
                            // forwarded.
                            if ((isEvent && MatchSplunkEventFilter(cdfTraceRecord)) || MatchSplunkFilter(cdfTraceRecord))
                            {
                                // NOTE: the passed in cdfTraceRecord (type: CdfNetTraceEvent or DockerTraceEvent) derives, ultimately, from TraceEvent
                                // whose metadata dictionary cannot be written to. A new cdf trace record is therefore constructed so that metadata
                                // (i.e. TraceNumber, etc.) can be added before it is passed on to the post handlers.
                                //
                                // NOTE: '*Event' indicates that this came from a regularly submitted CDF Native event (as opposed to a normal ETW event)
                                //
                                var cdfTraceRecordCopy = new CdfTraceRecord(cdfTraceRecord);
                                // Edits to this dictionary are the way the copy's metadata is
                                // extended and the routing key removed before sending.
                                IDictionary<string, string> metadata = ((IHaveMetadataDictionary)cdfTraceRecordCopy.Metadata).GetDictionary();

                                if (isEvent)
                                {
                                    // Events named NoCDF, in any casing, are kept out of the CSV
                                    // dump but are still forwarded.
                                    if (!"NoCDF".Equals(eventName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Submit to handlers for CDF Dumps                                        
                                        if (!_sortingHeapEnabled)
                                        {
                                            // The copy is already a new object, so, unlike the
                                            // other branches, it is not cloned when sorting is on.
                                            cdfTraceRecordCopy.TraceNumber = _traceNumber++;
                                        }

                                        _csvProvider.OnHandleRecord(cdfTraceRecordCopy);
                                    }

                                    // remove splunk routing instructions, that are for handlers only
                                    metadata.Remove("*Event");
                                }
                                else
                                {
                                    if (!_sortingHeapEnabled)
                                    {
                                        cdfTraceRecordCopy.TraceNumber = _traceNumber++;
                                    }

                                    _csvProvider.OnHandleRecord(cdfTraceRecordCopy);
                                }

                                // Manage Splunk/Loki Forwarding (static metadata only for missing keys)
                                foreach (var metadataEntry in _staticMetadata)
                                {
                                    // Static metadata fills only keys the record lacks, so a
                                    // record's own value is never overwritten.
                                    if (!metadata.ContainsKey(metadataEntry.Key))
                                    {
                                        metadata.Add(metadataEntry.Key, metadataEntry.Value);
                                    }
                                }

                                // The field is read once. The value is null on non-DDC sites,
                                // after polling stopped on an unmuted state, or when no state
                                // could be read, and then no field is added.
                                var provisioningState = _provisioningState?.Value;
                                if (provisioningState != null)
                                {
                                    metadata.Add("ProvisioningState", provisioningState);
                                }

                                if (_splunkSender != null)
                                {
                                    // The same copy, with the same metadata, goes to both senders.
                                    _splunkSender.Send(cdfTraceRecordCopy);
                                }

                                if (_grafanaLokiSender != null)
                                {
                                    _grafanaLokiSender.Send(cdfTraceRecordCopy);
                                }
                            }
                            else
                            {
                                // Nothing to forward, we still need the CDF Dump
                                if (_sortingHeapEnabled)
                                {
                                    // Same cloning and numbering rule as for records handled with
                                    // no sender configured.
                                    cdfTraceRecord = cdfTraceRecord.Clone();
                                }
                                else
                                {
                                    cdfTraceRecord.TraceNumber = _traceNumber++;
                                }

                                _csvProvider.OnHandleRecord(cdfTraceRecord);
                            }
                        }
                    }
                    else
                    {
                        // Build CDF-like record
                        var cdfMetadata = new TC(default(TC.Empty))
                            .Add("EventID", traceEvent.ID.ToString())
                            .Add("EventName", traceEvent.EventName)
                            .Add("Task", traceEvent.Task.ToString())
                            .Add("TaskName", traceEvent.TaskName);

                        // Payload names are collected so that static metadata with the same name,
                        // compared case-sensitively, does not duplicate a payload field.
                        var customProps = new HashSet<string>();
                        for (int i = 0; i < traceEvent.PayloadNames.Length; i++)
                        {
                            string customPropsKey = traceEvent.PayloadNames[i];
                            customProps.Add(customPropsKey);
                            cdfMetadata.Add(customPropsKey, traceEvent.PayloadValue(i).ToString());
                        }

                        // With sorting on, 0 is passed and numbering is not done here. The
                        // metadata is passed as text at this point, so fields added to cdfMetadata
                        // afterwards reach only the EventTrace sent to the senders, not this
                        // record.
                        var cdfTraceRecord = new CdfTraceRecord(
                            !_sortingHeapEnabled ? _traceNumber++ : 0L,
                            traceEvent.TimeStamp,
                            0,  // ctx
                            traceEvent.ProcessID,
                            traceEvent.ThreadID,
                            traceEvent.ProcessorNumber,  // CPU
                            traceEvent.ProviderName,
                            CdfClassFromTraceEventLevel(traceEvent.Level),
                            0,  // Error Code
                            traceEvent.FormattedMessage,
                            null,   // Function Name
                            null,   // File Name
                            0,      // Line Number
                            cdfMetadata.ToString());

                        // Add Static Metadata (only missing keys. existing keys are NOT overwritten)
                        foreach (var metadataEntry in _staticMetadata)
                        {
                            // Static entries are appended only under names no payload uses, so
                            // payload values win.
                            if (!customProps.Contains(metadataEntry.Key))
                            {
                                cdfMetadata.Add(metadataEntry.Key, metadataEntry.Value);
                            }
                        }

                        // Submit Record to handlers
                        _csvProvider.OnHandleRecord(cdfTraceRecord);

                        // Manage forwarding to splunk/loki
                        if (_splunkSender != null || _grafanaLokiSender != null)
                        {
                            // Non-CDF events are checked only against the normal filter. The event
                            // filter applies solely to "*Event" records.
                            if (MatchSplunkFilter(cdfTraceRecord))
                            {
                                var provisioningState = _provisioningState?.Value;
                                if (provisioningState != null)
                                {
                                    cdfMetadata.Add("ProvisioningState", provisioningState);
                                }

                                // These standard ETW header fields are added only for forwarded
                                // events, after the CSV record was built.
                                cdfMetadata.Add("ActivityID", traceEvent.ActivityID.ToString());
                                cdfMetadata.Add("EventIndex", traceEvent.EventIndex.ToString());
                                cdfMetadata.Add("Channel", traceEvent.Channel.ToString());
                                cdfMetadata.Add("Source", traceEvent.Source.ToString());
                                cdfMetadata.Add("Level", traceEvent.Level.ToString());
                                cdfMetadata.Add("Opcode", traceEvent.Opcode.ToString());
                                cdfMetadata.Add("OpcodeName", traceEvent.OpcodeName);
                                cdfMetadata.Add("Keywords", traceEvent.Keywords.ToString());
                                // Invariant culture keeps numeric ids the same regardless of the
                                // machine's culture.
                                cdfMetadata.Add("ProcessID", traceEvent.ProcessID.ToString(CultureInfo.InvariantCulture));
                                cdfMetadata.Add("ThreadID", traceEvent.ThreadID.ToString(CultureInfo.InvariantCulture));
                                cdfMetadata.Add("ProcessorNumber", traceEvent.ProcessorNumber.ToString(CultureInfo.InvariantCulture));
                                // When suppression is on, the formatted message is dropped but all
                                // metadata fields are still sent.
                                var message = _suppressEtwAotMessage ? null : traceEvent.FormattedMessage;

                                // This source type sets ETW events apart from the CDF records
                                // forwarded above.
                                var eventTrace = new EventTrace(traceEvent.TimeStamp, traceEvent.ProviderName, cdfMetadata, message) { SourceType = "XaXd:CdfCapture.ETW" };

                                if (_splunkSender != null)
                                {
                                    _splunkSender.Send(eventTrace);
                                }

                                if (_grafanaLokiSender != null)
                                {
                                    _grafanaLokiSender.Send(eventTrace);
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // A NullReferenceException while the capture session is already null is
                    // dropped without logging.
                    if (_cdfCaptureService.CaptureSession == null && exc is NullReferenceException) { /* ignore on shutdown */ return; }

                    // Logging failures are swallowed so the handler never throws back to the event
                    // source.
                    try
                    {
                        _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.OnHandleTraceEvent - Error: {0}", exc);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Value factory for _provisioningState. It opens the provisioning key once and caches
            /// it across refreshes, then returns the raw State value. When the state is in the
            /// unmuted list, it stops polling for good and returns null. For example, with list
            /// ";foo;bar;" a state "Foo" is searched as ";foo;", which matches, so both the poller
            /// and the key are disposed.
            /// </summary>
            private string ObtainProvisioningState()
            {
                if (_provisioningKey == null)
                {
                    // A missing key leaves the field null, so the method returns null and the next
                    // refresh tries to open the key again.
                    _provisioningKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\Provisioning");
                }

                if (_provisioningKey != null)
                {
                    var state = _provisioningKey.GetValue("State") as string;
                    if (!string.IsNullOrEmpty(state))
                    {
                        // Dispose polling if matches some list...
                        var value = ";" + state.ToLowerInvariant() + ";";
                        // Ordinal search works because both sides are lowercase and wrapped in
                        // semicolons.
                        if (_unmutedProvisioningStates.IndexOf(value, StringComparison.Ordinal) != -1)
                        {
                            // Both fields are cleared atomically, so Dispose or the failure
                            // callback cannot dispose the same object twice.
                            Interlocked.Exchange(ref _provisioningState, null)?.Dispose();
                            Interlocked.Exchange(ref _provisioningKey, null)?.Dispose();
                            return null;
                        }

                        // The original casing is returned. Only the comparison uses the lowercased
                        // form.
                        return state;
                    }
                }

                return null;
            }

            /// <summary>
            /// Maps an ETW level to a CDF class. Always is grouped with Critical and Error, and any
            /// unlisted level falls to Info through the default label.
            /// </summary>
            static CdfClass CdfClassFromTraceEventLevel(TraceEventLevel level)
            {
                switch (level)
                {
                    case TraceEventLevel.Always:        // Always = 0x00
                    case TraceEventLevel.Critical:      // Critical = 0x01
                    case TraceEventLevel.Error:         // Error = 0x02
                        return CdfClass.Error;          // 0x01 = ERROR

                    case TraceEventLevel.Warning:       // Warning = 0x03
                        return CdfClass.Warn;           // 0x40 = Warning

                    case TraceEventLevel.Verbose:       // Verbose = 0x05
                        return CdfClass.AlwaysWithData; // 0x400 = On Always with Details

                    default:
                    case TraceEventLevel.Informational: // Informational = 0x04
                        return CdfClass.Info;           // 0x02 = INFORMATION
                }
            }

            /// <summary>
            /// Each sender is swapped to null and then flushed before it is disposed, so buffered
            /// events go out first. Every step has its own try block, so one failure does not skip
            /// the rest. A second call finds null fields and only flushes the sorting handler
            /// again.
            /// </summary>
            public void Dispose()
            {
                if (_splunkSender != null)
                {
                    // Exchange hands the instance to exactly one caller, even if Dispose runs
                    // concurrently.
                    var toDispose = Interlocked.Exchange(ref _splunkSender, null);
                    if (toDispose != null)
                    {
                        try
                        {
                            toDispose.Flush();
                        }
                        catch (Exception exc)
                        {
                            // Exceptions in Dispose could mask actual causes, wrap in catch
                            try
                            {
                                _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {0}", exc);
                            }
                            catch { }
                        }

                        try
                        {
                            toDispose.Dispose();
                        }
                        catch (Exception exc)
                        {
                            // Exceptions in Dispose could mask actual causes, wrap in catch
                            try
                            {
                                _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {0}", exc);
                            }
                            catch { }
                        }
                    }
                }

                if (_grafanaLokiSender != null)
                {
                    var toDispose = Interlocked.Exchange(ref _grafanaLokiSender, null);
                    if (toDispose != null)
                    {
                        try
                        {
                            toDispose.Flush();
                        }
                        catch (Exception exc)
                        {
                            // Exceptions in Dispose could mask actual causes, wrap in catch
                            try
                            {
                                _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {0}", exc);
                            }
                            catch { }
                        }

                        try
                        {
                            toDispose.Dispose();
                        }
                        catch (Exception exc)
                        {
                            // Exceptions in Dispose could mask actual causes, wrap in catch
                            try
                            {
                                _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {0}", exc);
                            }
                            catch { }
                        }
                    }
                }

                try
                {
                    // Runs even when sender cleanup failed. Without sorting, it also resets the
                    // trace counter to 1.
                    FlushSortingHandler();
                }
                catch (Exception exc)
                {
                    // Exceptions in Dispose could mask actual causes, wrap in catch
                    try
                    {
                        _traceModule.TraceError(new TC(), "CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {0}", exc);
                    }
                    catch { }
                }

                // Provisioning state polling ends with the handler, even before an unmuted state.
                Interlocked.Exchange(ref _provisioningState, null)?.Dispose();
                Interlocked.Exchange(ref _provisioningKey, null)?.Dispose();
            }

            /// <summary>
            /// False when no configuration source produced a sender, when the constructor failed
            /// first, and after Dispose.
            /// </summary>
            public bool IsSplunkInitialized => _splunkSender != null;

            /// <summary>
            /// Flushes only the Splunk sender, and does nothing when it is null.
            /// </summary>
            public void FlushSplunk() => _splunkSender?.Flush();

            /// <summary>
            /// With sorting, returns the sorting handler's Flush result. Without sorting, returns
            /// the next number to be assigned and restarts at 1. For example, after records
            /// numbered 1 to 5 it returns 6.
            /// </summary>
            public long FlushSortingHandler()
            {
                long lastTraceNumber;
                if (_sortingHeapEnabled)
                {
                    lastTraceNumber = ((CdfTraceRecordSortingHandler)_csvProvider).Flush();
                }
                else
                {
                    lastTraceNumber = _traceNumber;
                    _traceNumber = 1;
                }

                return lastTraceNumber;
            }

            /// <summary>
            /// Set in the constructor and possibly null. It feeds static metadata and the DPAPI
            /// entropy.
            /// </summary>
            public string TenantIdValue { get; private set; }

            public string ControlPlaneIdValue { get; private set; }

            public string CustomerIdValue { get; }

            public string SasTokenValue { get; }

            /// <summary>
            /// The counter is shared by all three numbering sites in OnHandleTraceEvent and is
            /// reset by FlushSortingHandler.
            /// </summary>
            long _traceNumber = 1;
            /// <summary>
            /// Keys are compared ignoring case, so registry metadata with a differently cased name
            /// replaces an identity value.
            /// </summary>
            readonly Dictionary<string, string> _staticMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            readonly ICdfCaptureService _cdfCaptureService;
            /// <summary>
            /// Holds either the provider passed in or the CdfTraceRecordSortingHandler wrapping it.
            /// </summary>
            readonly ICdfCaptureTraceRecordHandler _csvProvider;
            readonly Dictionary<string, CdfFilter> _splunkFiltersByName;
            readonly Dictionary<string, CdfFilter> _splunkEventFiltersByName;
            /// <summary>
            /// Not readonly because Dispose swaps the sender out with Interlocked.Exchange.
            /// </summary>
            SplunkSender _splunkSender;
            GrafanaLokiSender _grafanaLokiSender;
            readonly bool _sortingHeapEnabled = false;
            readonly bool _suppressEtwAotMessage = false;
            readonly TraceModule _traceModule;
            /// <summary>
            /// Shared by OnHandleTraceEvent, ObtainProvisioningState, the failure callback and
            /// Dispose. Each clears it with Interlocked.Exchange.
            /// </summary>
            LazyWithRetryAndAsyncRefresh<string> _provisioningState;
            RegistryKey _provisioningKey;
            /// <summary>
            /// Semicolon-wrapped lowercase list. Null on non-DDC sites, where
            /// ObtainProvisioningState never runs.
            /// </summary>
            readonly string _unmutedProvisioningStates;
        }
}
