/*
 * Polls a remote data store for capture-service settings and copies them onto this machine, once
 * when the object is created and then every 60 seconds on a timer. Each poll takes a shared
 * client, which is created lazily and dropped after any error. When reading is enabled and no
 * proxy process is doing the same job, the poll fetches the Splunk, DDC, Azure and ACT entries.
 * The DDC JSON goes to a file and the capture session is told to reload it, while the Splunk,
 * Azure and ACT values are DPAPI-protected and written as binary registry values with their
 * revisions. Per-entry revision fields keep unchanged entries from being written again.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Obrotro.XenDesktop.Cloud.DataStore.Client;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    internal sealed class DataStoreReader : IDisposable
    {
        /// <summary>
        /// The DDC entry's JSON is written to this fixed path, and then the capture session's
        /// ApplyConfig(false) is called.
        /// </summary>
        public const string TraceProvidersNewJsonFileName = @"C:\Program Files\Obrotro\CdfCaptureService\TraceProviders.new.json";

        private readonly ICaptureSession _captureSession;
        private Timer _dataStoreTimer;
        /// <summary>
        /// Shared client; PollDataStore's catch sets it to null so that the following poll builds a
        /// fresh one through GetDataStoreClient.
        /// </summary>
        private DataStoreClient _dataStoreClient;
        private readonly object _dataStoreClientLock = new object();
        private string _customerId;
        private string _controlPlaneId;
        private string _tenantId;
        /// <summary>
        /// Last applied revision of each entry. All start at 0, so the first successful read
        /// applies any entry whose revision is above 0, and after that an entry is rewritten only
        /// when the store reports a higher revision.
        /// </summary>
        private long _splunkConfigRevision;
        private long _ddcCdfConfigRevision;
        private long _azureConfigRevision;
        private long _actConfigRevision;
        private readonly TraceModule _traceModule;
        private bool _grafanaLokiForwarding;
        public Action<bool> GrafanaLokiForwardingChanged { get; set; }

        /// <summary>
        /// Construction runs the first poll synchronously and starts the timer, so the returned
        /// object is already polling.
        /// </summary>
        public static DataStoreReader Start(ICaptureSession captureSession, TraceModule traceModule) => new DataStoreReader(captureSession, traceModule);

        private DataStoreReader(ICaptureSession captureSession, TraceModule traceModule)
        {
            _captureSession = captureSession ?? throw new ArgumentNullException(nameof(captureSession));
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
            PollDataStore(null);
            // The first timer callback comes 60 seconds after the synchronous poll above, then
            // every 60 seconds; callbacks can overlap, which PollDataStore guards against.
            _dataStoreTimer = new Timer(PollDataStore, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
            // A missing or unparseable CsvSession.ReadDataStore setting counts as false, and then
            // a poll goes no further than refreshing the Grafana flag.
            if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.ReadDataStore"], out _readDataStore))
            {
                _readDataStore = false;
            }
            _traceModule.TraceInformation("DataStoreReader.Ctor - ReadDataStore = {0}", _readDataStore);
        }

        /// <summary>
        /// Static, so every DataStoreReader in the process shares one in-flight count.
        /// </summary>
        private static long _pollDataStoreSentinel;
        private readonly bool _readDataStore;

        public bool GrafanaLokiForwarding => _grafanaLokiForwarding;
        public void Dispose()
        {
            // The swap leaves null behind, so a second Dispose finds nothing to dispose.
            Interlocked.Exchange(ref _dataStoreTimer, null)?.Dispose();
        }

        private void PollDataStore(object state)
        {
            
            try
            {
                // Only the poll that raises the count to 1 proceeds. Example: poll A raises it to
                // 1 and runs; an overlapping poll B raises it to 2 and returns, and its finally
                // brings it back to 1; A's finally then brings it back to 0.
                if (Interlocked.Increment(ref _pollDataStoreSentinel) > 1)
                {
                    return;
                }
                var dataStoreClient = GetDataStoreClient();

                var newValue = false;
                // The handler runs only when the stored flag differs from the value read, so
                // subscribers see changes rather than every poll.
                if (newValue != _grafanaLokiForwarding)
                {
                    _grafanaLokiForwarding = newValue;
                    GrafanaLokiForwardingChanged?.Invoke(newValue);
                }
                if (!_readDataStore)
                {
                    return;
                }
                if (IsXaXdProxyRunning())
                {
                    return;
                }
                ReadCdfConfigFromDataStore(dataStoreClient, _customerId);
            }
            catch (Exception e)
            {
                _traceModule.TraceWarning("DataStoreReader.PollDataStore - Error: {0}", e);
                // The exception is only logged, so the timer keeps running, and the next poll
                // builds a new client and fetches the customer id again.
                Interlocked.Exchange(ref _dataStoreClient, null);
            }
            finally
            {
                Interlocked.Decrement(ref _pollDataStoreSentinel);
            }
        }

        /// <summary>
        /// Each of the DDC, Azure and ACT steps has its own try/catch and records its new revision
        /// only after all of its writes succeed, so a failed write is retried on the next poll. An
        /// error while fetching a key skips the remaining steps for this poll and is logged by the
        /// outer catch.
        /// </summary>
        private void ReadCdfConfigFromDataStore(DataStoreClient dataStoreClient, string customerId)
        {
            try
            {
                var xdcdfcaptureserviceConfigs = dataStoreClient.GetKeyValue("services/xdcdfcaptureservice", 1, 100);
                // With no child entries nothing is applied, and the per-customer Azure and ACT
                // keys are not read on this poll either.
                if (xdcdfcaptureserviceConfigs == null || xdcdfcaptureserviceConfigs.Children.Count <= 0) return;
                
                string splunkConfigValue = null;
                // The Splunk value is only held here; it is written to the registry inside the DDC
                // step, so it lands only when that step runs.
                DataStoreClient.hkmv splunkConfig = xdcdfcaptureserviceConfigs.Children.FirstOrDefault(item => item.Self.Equals("splunk", StringComparison.OrdinalIgnoreCase));
                if (splunkConfig != null)
                {
                    splunkConfigValue = splunkConfig.Values.ToString();
                    // A newer Splunk revision resets the other three revisions to 0, so every
                    // other entry present is reapplied on this poll. Example: stored splunk 3 and
                    // ddc 7, and the store reports splunk 5; ddc is reset to 0, and since 7 > 0
                    // the DDC step rewrites the file along with the new Splunk value.
                    if (_splunkConfigRevision < splunkConfig.Revision)
                    {
                        _ddcCdfConfigRevision = 0;
                        _azureConfigRevision = 0;
                        _actConfigRevision = 0;
                        _splunkConfigRevision = splunkConfig.Revision;
                    }
                }
                

                DataStoreClient.hkmv ddcCdfConfig = xdcdfcaptureserviceConfigs.Children.FirstOrDefault(item => item.Self.Equals("ddc", StringComparison.OrdinalIgnoreCase));
                if (ddcCdfConfig != null && _ddcCdfConfigRevision < ddcCdfConfig.Revision)
                {
                    _traceModule.TraceInformation("DataStoreReader.ReadCdfConfigFromDataStore - Set new CDF config for DDC");
                    try
                    {
                        string cdfConfigValueJson = ddcCdfConfig.Values.ToString();
                        CacheControlPlaneIdAndTenantId();
                        if (splunkConfigValue != null)
                        {
                            // The application name and purpose strings feed the protector's
                            // entropy, so the bytes can only be unprotected with the same three
                            // strings.
                            var cdfDpapi = new DpapiDataProtector("CdfCaptureService", _controlPlaneId, _tenantId);
                            var protectedData = cdfDpapi.Protect(Encoding.UTF8.GetBytes(splunkConfigValue));
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfig", protectedData, RegistryValueKind.Binary);
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfigRevision", ddcCdfConfig.Revision, RegistryValueKind.QWord);
                        }
                        File.WriteAllText(TraceProvidersNewJsonFileName, cdfConfigValueJson);
                        // ApplyConfig runs after the file write, so the session can read the new
                        // JSON; the revision is stored last, so a failure in either step is
                        // retried on the next poll.
                        _captureSession.ApplyConfig(false);
                        _ddcCdfConfigRevision = ddcCdfConfig.Revision;
                    }
                    catch (Exception e)
                    {
                        _traceModule.TraceError("DataStoreReader.ReadCdfConfigFromDataStore - Error: {0}", e);
                    }
                }

                //Check if customer had opted in to ACT
                var features = dataStoreClient.GetFeature(feature: "actlogupload");
                // A missing "Enabled" value, one that is not a bool, or false all leave ACT
                // disabled.
                bool enabled = features.TryGetValue("Enabled", out string enabledStr) 
                               && bool.TryParse(enabledStr, out bool val) && val;
                
                var azureConfig = dataStoreClient.GetKeyValue($"customers/{customerId}/services/cdfcapture/azureconfig", 1, 100);
                if (azureConfig != null && _azureConfigRevision < azureConfig.Revision)
                {
                    _traceModule.TraceInformation("DataStoreReader.ReadCdfConfigFromDataStore - Set new Azure config for DDC");
                    try
                    {
                        string azureConfigValueJson = azureConfig.Values.ToString();
                        CacheControlPlaneIdAndTenantId();
                        var cdfDpapi = new DpapiDataProtector("CdfCaptureService", _controlPlaneId, _tenantId);
                        var protectedData = cdfDpapi.Protect(Encoding.UTF8.GetBytes(azureConfigValueJson));
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "AzureConfig", protectedData, RegistryValueKind.Binary);
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "AzureConfigRevision", azureConfig.Revision, RegistryValueKind.QWord);
                        _azureConfigRevision = azureConfig.Revision;
                    }
                    catch (Exception e)
                    {
                        _traceModule.TraceError("DataStoreReader.ReadCdfConfigFromDataStore - Error: {0}", e);
                    }
                }
                
                var actConfig = dataStoreClient.GetKeyValue($"customers/{customerId}/services/autoconfigtool/azureconfig", 1, 100);
                // While ACT is disabled its revision stays unchanged, so enabling it later writes
                // whatever config is current at that time.
                if (actConfig != null && _actConfigRevision < actConfig.Revision && enabled)
                {
                    _traceModule.TraceInformation("DataStoreReader.ReadAutoConfigFromDataStore - Set new Azure config for DDC");
                    try
                    {
                        string actConfigValueJson = actConfig.Values.ToString();
                        CacheControlPlaneIdAndTenantId();
                        // Uses a different application name from the Splunk and Azure blobs, so
                        // this blob unprotects only with "AutoBackupRestore".
                        var cdfDpapi = new DpapiDataProtector("AutoBackupRestore", _controlPlaneId, _tenantId);
                        var protectedData = cdfDpapi.Protect(Encoding.UTF8.GetBytes(actConfigValueJson));
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "ActConfig", protectedData, RegistryValueKind.Binary);
                        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "ActConfigRevision", actConfig.Revision, RegistryValueKind.QWord);
                        _actConfigRevision = actConfig.Revision;
                    }
                    catch (Exception e)
                    {
                        _traceModule.TraceError("DataStoreReader.ReadAutoConfigFromDataStore - Error: {0}", e);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the base exception's message is logged, without a stack trace.
                _traceModule.TraceWarning("DataStoreReader.ReadCdfConfigFromDataStore - Error getting XdCdfCaptureService config from DataStore: {0}", e.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Each id is read from the registry only while its cached value is null. A value that is
        /// absent or not a string comes back null, so the read is repeated on the next call.
        /// </summary>
        private void CacheControlPlaneIdAndTenantId()
        {
            if (_controlPlaneId == null)
            {
                _controlPlaneId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "ControlPlaneId", null) as string;
            }
            if (_tenantId == null)
            {
                _tenantId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "TenantId", null) as string;
            }
        }

        /// <summary>
        /// Returns the shared client; only when the field is empty does it create one and fetch the
        /// customer id under the lock, so a reused client keeps the id fetched earlier.
        /// </summary>
        private DataStoreClient GetDataStoreClient()
        {
            var dataStoreClient = _dataStoreClient;
            if (dataStoreClient == null)
            {
                lock (_dataStoreClientLock)
                {
                    if (dataStoreClient == null)
                    {
                        dataStoreClient = new DataStoreClient();
                        Interlocked.Exchange(ref _dataStoreClient, dataStoreClient);
                    }
                    _customerId = dataStoreClient.GetCustomerId();
                }
            }
            return dataStoreClient;
        }

        private bool IsXaXdProxyRunning()
        {
            // The proxy counts as running when a process of that name exists and
            // PollDataStoreEnabled is anything other than "False" in any letter case. A missing
            // value reads as null and also counts. Example: a proxy process with
            // PollDataStoreEnabled = "false" gives false, and this service reads the data store
            // itself.
            if (Process.GetProcessesByName("XaXdCloudProxy").Length > 0 && !string.Equals(bool.FalseString, Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "PollDataStoreEnabled", null) as string, StringComparison.OrdinalIgnoreCase))
            {
                _traceModule.TraceVerbose("DataStoreReader.IsXaXdProxyRunning - XaXdProxy is running on this machine.");
                return true;
            }
            else
            {
                _traceModule.TraceVerbose("DataStoreReader.IsXaXdProxyRunning - CdfCaptureService reading from DataStore.");
            }

            return false;
        }
    }
}
