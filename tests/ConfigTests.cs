/*
 * Starts the capture service through ServiceHost and checks how the provider list is resolved,
 * saved back and reapplied. Each test first sets registry values in a RegistryScope and writes
 * JSON into the host's install folder. It then looks at capture state through Providers.IsCaptured
 * or EtwBus, at the files left in InstallFolder, at registry values, or at log rows read from a
 * flush zip. Every test that starts a host ends it with Exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Provider configuration, ApplyConfig and the cloud config polling.
    /// </summary>
    public class ConfigTests
    {
        /// <summary>
        /// Registry Guid for RegModule; the first test expects ETW enablement and the saved JSON
        /// Guid to use exactly this value.
        /// </summary>
        private const string RegistryGuid = "11111111-2222-3333-4444-555555555555";

        [Fact]
        public void ProvidersResolveNewJsonThenJsonThenRegistryThenNameAndTheFileIsSavedBackOnce()
        {
            using var registry = new RegistryScope();
            registry.Set(@"Tracing\Modules", "RegModule", RegistryGuid);
            // The four providers each take a different resolution path. RegModule has no Guid and
            // must take the registry one, and BadGuidModule's unparsable Guid must be replaced.
            // NewModule is listed with Capture false, so only the .new.json entry can turn its
            // capture on.
            var json = "{ \"Version\": \"1.0\", \"Providers\": [ " +
                "{ \"Name\": \"RegModule\", \"Capture\": true, \"CaptureFilter\": { \"Class\": -1, \"Level\": 255 } }, " +
                "{ \"Name\": \"CdfCaptureService\", \"Capture\": true, \"CaptureFilter\": { \"Class\": -1, \"Level\": 255 } }, " +
                "{ \"Name\": \"BadGuidModule\", \"Guid\": \"not-a-guid\", \"Capture\": true, \"CaptureFilter\": { \"Class\": 2, \"Level\": 4 } }, " +
                "{ \"Name\": \"NewModule\", \"Capture\": false, \"CaptureFilter\": { \"Class\": -1, \"Level\": 255 } } ] }";
            using var host = new ServiceHost(null, json);
            // The .new.json file holds only NewModule, yet the saved file still lists all four
            // names, so it overrides that one entry without dropping the others.
            File.WriteAllText(Path.Combine(host.InstallFolder, "TraceProviders.new.json"), "{ \"Providers\": [ " + Providers.Provider("NewModule") + " ] }");
            host.Start();

            Assert.True(Microsoft.Diagnostics.Tracing.EtwBus.IsEnabled(new Guid(RegistryGuid), Microsoft.Diagnostics.Tracing.TraceEventLevel.Always, 0));
            Assert.True(Providers.IsCaptured("BadGuidModule"));
            Assert.True(Providers.IsCaptured("NewModule"));
            // The text of TraceProviders.json as it was before Start is kept verbatim as the .bak
            // copy.
            Assert.Equal(json, File.ReadAllText(Path.Combine(host.InstallFolder, "TraceProviders.bak.json")));
            var saved = File.ReadAllText(Path.Combine(host.InstallFolder, "TraceProviders.json"));
            Assert.Contains("\"NeedRegGuids\": false", saved);
            Assert.Contains("\"Guid\": \"" + RegistryGuid + "\"", saved);
            // The unparsable Guid is replaced by the RFC 4122 name-based Guid of the provider
            // name, which depends only on that name.
            Assert.Contains("\"Guid\": \"" + Obrotro.Diagnostics.Tracing.Rfc4122.GenerateGuidFromName("BadGuidModule") + "\"", saved);
            var names = new[] { "BadGuidModule", "CdfCaptureService", "NewModule", "RegModule" };
            // Ordering the expected names by where each first appears in the saved text must give
            // the same alphabetical list back. So the file is rewritten with BadGuidModule,
            // CdfCaptureService, NewModule and RegModule in that order.
            Assert.Equal(names, names.OrderBy(n => saved.IndexOf("\"Name\": \"" + n + "\"", StringComparison.Ordinal)));
            host.Exit();

            // On a second start the file is already resolved, so neither the .bak copy nor
            // TraceProviders.json may change; this is the "saved back once" of the test name.
            File.WriteAllText(Path.Combine(host.InstallFolder, "TraceProviders.bak.json"), "kept");
            host.Start().Exit();
            Assert.Equal("kept", File.ReadAllText(Path.Combine(host.InstallFolder, "TraceProviders.bak.json")));
            Assert.Equal(saved, File.ReadAllText(Path.Combine(host.InstallFolder, "TraceProviders.json")));
        }

        [Fact]
        public void WithoutProvidersTheRegistryModulesAreListedAndOnlyTheServiceCaptured()
        {
            using var registry = new RegistryScope();
            registry.Set(@"Tracing\Modules", "RegModule", RegistryGuid);
            // A file with only a Version has no Providers list, so the list is built from the
            // registry modules.
            using var host = new ServiceHost(null, "{ \"Version\": \"1.0\" }").Start();

            Assert.True(Providers.IsCaptured("CdfCaptureService"));
            // RegModule is listed, but with Capture false, so its registry Guid is not enabled on
            // the ETW bus.
            Assert.False(Microsoft.Diagnostics.Tracing.EtwBus.IsEnabled(new Guid(RegistryGuid), Microsoft.Diagnostics.Tracing.TraceEventLevel.Always, 0));
            var saved = File.ReadAllText(Path.Combine(host.InstallFolder, "TraceProviders.json"));
            Assert.Contains("\"Name\": \"RegModule\"", saved);
            Assert.Contains("\"Capture\": false", saved);
            host.Exit();
        }

        [Fact]
        public void AnUnreadableFileIsLoggedAndTheDefaultsUsed()
        {
            // Broken JSON does not stop the service from capturing its own provider. The read
            // failure shows up as an Error row in the flush zip, with column 3 holding the level
            // and column 13 the message text.
            using var host = new ServiceHost(null, "{ not json").Start();
            Assert.True(Providers.IsCaptured("CdfCaptureService"));
            host.Command("flush");

            Assert.Contains(ServiceHost.ReadRows(host.LogFiles("*.!---FLUSH---!.zip").Single()), r => r[3] == "Error" && r[13].StartsWith("TraceProvidersInfo.ReadTraceProvidersJson - Failed to read/deserialize", StringComparison.Ordinal));
            host.Exit();
        }

        [Fact]
        public void ApplyConfigRebuildsTheCaptureWithTheProvidersNowConfigured()
        {
            using var host = new ServiceHost(null, Providers.Json(string.Empty)).Start();
            Assert.False(Providers.IsCaptured("ApplyModule"));
            File.WriteAllText(Path.Combine(host.InstallFolder, "TraceProviders.new.json"), "{ \"Providers\": [ " + Providers.Provider("ApplyModule") + " ] }");
            // applyconfig picks up the .new.json dropped after start; the check polls because the
            // new capture may be built after the command returns.
            host.Command("applyconfig");

            ServiceHost.WaitUntil(() => Providers.IsCaptured("ApplyModule"), "the new provider to be captured", 10);
            host.Exit();
        }

        [Fact]
        public void NewerDataStoreRevisionsAreWrittenAndApplied()
        {
            using var registry = new RegistryScope();
            // Unprotect passes these ControlPlaneId and TenantId values to DpapiDataProtector, so
            // decryption succeeds only if the service protected the data with the same pair.
            registry.Set("Config", "ControlPlaneId", "cp1");
            registry.Set("Config", "TenantId", "tenant1");
            var ddc = "{\"Providers\":[{\"Name\":\"StoreModule\",\"Capture\":true,\"CaptureFilter\":{\"Class\":-1,\"Level\":255}}]}";
            var splunk = "{\"Index\":\"idx\",\"Token\":\"tok\",\"Host\":\"http://127.0.0.1:9/\"}";
            // Builds the store with four keyed revisions; the actlogupload flag is its only
            // varying part.
            string Store(string actEnabled) => "{\"customerId\":\"cust1\",\"keys\":{" +
                "\"services/xdcdfcaptureservice/ddc\":{\"revision\":5,\"value\":" + ddc + "}," +
                "\"services/xdcdfcaptureservice/splunk\":{\"revision\":3,\"value\":" + splunk + "}," +
                "\"customers/cust1/services/cdfcapture/azureconfig\":{\"revision\":2,\"value\":{\"sasToken\":\"sas\"}}," +
                "\"customers/cust1/services/autoconfigtool/azureconfig\":{\"revision\":4,\"value\":{\"act\":\"on\"}}}," +
                "\"features\":{\"actlogupload\":{\"Enabled\":\"" + actEnabled + "\"}}}";
            // With CsvSession.ReadDataStore set, DataStore.json in the install folder is read.
            using var host = new ServiceHost(new System.Collections.Generic.Dictionary<string, string> { ["CsvSession.ReadDataStore"] = "true" }, Providers.Json(string.Empty));
            var storeFile = Path.Combine(host.InstallFolder, "DataStore.json");
            File.WriteAllText(storeFile, Store("false"));
            host.Start();

            // The ddc value is copied unchanged into TraceProviders.new.json and applied, so
            // StoreModule becomes captured.
            ServiceHost.WaitUntil(() => Providers.IsCaptured("StoreModule"), "the store's providers to be captured", 90);
            var newJson = Path.Combine(host.InstallFolder, "TraceProviders.new.json");
            Assert.Equal(ddc, File.ReadAllText(newJson));
            ServiceHost.WaitUntil(() => registry.Get("XaXdCloudProxy", "AzureConfigRevision") != null, "the registry to be saved", 10);
            Assert.Equal(5L, registry.Get("XaXdCloudProxy", "SplunkConfigRevision"));
            Assert.Equal(2L, registry.Get("XaXdCloudProxy", "AzureConfigRevision"));
            // The splunk and azureconfig values are stored encrypted under purpose
            // CdfCaptureService, and the azure revision 2 is saved beside them.
            Assert.Equal(splunk, Unprotect("CdfCaptureService", registry.Get("XaXdCloudProxy", "SplunkConfig")));
            Assert.Equal("{\"sasToken\":\"sas\"}", Unprotect("CdfCaptureService", registry.Get("XaXdCloudProxy", "AzureConfig")));
            // No ACT config is written while actlogupload is false.
            Assert.Null(registry.Get("XaXdCloudProxy", "ActConfig"));

            // Only the flag changes after .new.json is deleted. A later read then writes
            // ActConfig, encrypted under purpose AutoBackupRestore, but does not write the ddc
            // value again, since its revision 5 is not newer than the one already applied.
            File.Delete(newJson);
            File.WriteAllText(storeFile, Store("true"));
            ServiceHost.WaitUntil(() => registry.Get("XaXdCloudProxy", "ActConfig") != null, "the ACT config to be written", 90);
            Assert.Equal("{\"act\":\"on\"}", Unprotect("AutoBackupRestore", registry.Get("XaXdCloudProxy", "ActConfig")));
            Assert.False(File.Exists(newJson));
            host.Exit();
        }

        /// <summary>
        /// Decrypts a registry byte array with the given purpose and the cp1/tenant1 pair, then
        /// decodes the result as UTF-8 so it can be compared with the store text.
        /// </summary>
        private static string Unprotect(string purpose, object value) =>
            Encoding.UTF8.GetString(new DpapiDataProtector(purpose, "cp1", "tenant1").Unprotect((byte[])value));
    }
}
