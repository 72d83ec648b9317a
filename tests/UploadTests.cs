/*
 * Checks that the service uploads a rotated log zip to blob storage and renames it .U.zip. One
 * Azurite process with a single container is started for the test class as an xUnit class fixture
 * and shared by its tests. Each test starts the service with upload settings, traces one record,
 * then rotates and flushes. The token comes from the protected registry config when the site is
 * None and from the app setting otherwise; with neither, nothing is uploaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Azurite, the Azure Storage emulator, on 127.0.0.1 at a free port, with one container.
    /// </summary>
    public sealed class Azurite : IDisposable
    {
        private const string Account = "devstoreaccount1";
        /// <summary>
        /// The emulator's account name and key; the same credential creates the container and signs
        /// the SAS.
        /// </summary>
        private const string AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        private readonly Process _process;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"));

        public Azurite()
        {
            // The port is found free and released, then handed to Azurite, which must bind it
            // before the connect attempts succeed.
            var port = HttpCapture.FreePort();
            _process = Process.Start(new ProcessStartInfo("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {port} --location \"{_folder}\" --silent --skipApiVersionCheck")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            ServiceHost.WaitUntil(() => Listening(port), "Azurite to listen");
            ContainerUri = $"http://127.0.0.1:{port}/{Account}/uploads";
            Container = new BlobContainerClient(new Uri(ContainerUri), new StorageSharedKeyCredential(Account, AccountKey));
            Container.Create();
            // A container-level SAS ("c") with every permission, valid for two hours, is the token
            // the service is given.
            var sas = new BlobSasBuilder { BlobContainerName = "uploads", Resource = "c", ExpiresOn = DateTimeOffset.UtcNow.AddHours(2) };
            sas.SetPermissions(BlobContainerSasPermissions.All);
            SasToken = sas.ToSasQueryParameters(new StorageSharedKeyCredential(Account, AccountKey)).ToString();
        }

        public string ContainerUri { get; }
        public string SasToken { get; }
        public BlobContainerClient Container { get; }

        private static bool Listening(int port)
        {
            try
            {
                // A successful TCP connect is taken as Azurite being ready.
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }

    /// <summary>
    /// Finished zips go to Azure Blob Storage and are marked .U.zip.
    /// </summary>
    public class UploadTests : IClassFixture<Azurite>
    {
        /// <summary>
        /// Named like the provider entry RotateThenFlush writes into TraceProviders.json, so its
        /// events are captured.
        /// </summary>
        private static readonly TraceModule Module = new TraceModule("UploadModule");
        private readonly Azurite _azurite;

        public UploadTests(Azurite azurite) => _azurite = azurite;

        private Dictionary<string, string> Settings(string siteId, string token) => new Dictionary<string, string>
        {
            ["CdfCaptureService.SiteId"] = siteId,
            ["CsvSession.UploadToStorageAccount"] = "true",
            ["CsvSession.StorageContainerUri"] = _azurite.ContainerUri,
            ["CsvSession.StorageAccountToken"] = token,
        };

        [Fact]
        public void SiteNoneUploadsWithTheProtectedAzureConfigToken()
        {
            using var registry = new RegistryScope();
            // The protector is built from these same control plane and tenant ids, and the
            // app-setting token is left empty, so the only way to upload is through the protected
            // AzureConfig value.
            registry.Set("Config", "ControlPlaneId", "cp1");
            registry.Set("Config", "TenantId", "tenant1");
            var azureConfig = Encoding.UTF8.GetBytes("{\"sasToken\":\"" + _azurite.SasToken + "\"}");
            registry.Set("XaXdCloudProxy", "AzureConfig", new DpapiDataProtector("CdfCaptureService", "cp1", "tenant1").Protect(azureConfig), Microsoft.Win32.RegistryValueKind.Binary);
            AssertRotatedZipIsUploaded(Settings("None", string.Empty));
        }

        [Fact]
        public void TokenSiteUploadsWithTheAppSettingToken()
        {
            using var registry = new RegistryScope();
            // The scope clears any Obrotro keys first, so no registry token can be the one used.
            AssertRotatedZipIsUploaded(Settings("DDC", _azurite.SasToken));
        }

        [Fact]
        public void WithoutATokenNothingIsUploadedOrRenamed()
        {
            using var registry = new RegistryScope();
            using var host = RotateThenFlush(Settings("DDC", string.Empty));
            // An absence can't be awaited, so the test sleeps and then checks that the rotated zip
            // kept its name.
            Thread.Sleep(4000);
            Assert.Single(host.LogFiles("*.!---ROTATE---!.zip"));
            Assert.Empty(host.LogFiles("*.U.zip"));
            host.Exit();
        }

        private void AssertRotatedZipIsUploaded(Dictionary<string, string> settings)
        {
            using var host = RotateThenFlush(settings);
            ServiceHost.WaitUntil(() => host.LogFiles("*.!---ROTATE---!.U.zip").Length == 1, "the rotated zip to be uploaded");
            // Blob names are matched by ending, with the .U marker taken back out of the local
            // name.
            var name = Path.GetFileName(host.LogFiles("*.!---ROTATE---!.U.zip").Single()).Replace(".U.zip", ".zip");
            Assert.Contains(_azurite.Container.GetBlobs(), b => b.Name.EndsWith(name, StringComparison.Ordinal));
            // The flush zip is still there under its unmarked name once the rotated one has been
            // renamed.
            Assert.Single(host.LogFiles("*.!---FLUSH---!.zip"));
            host.Exit();
        }

        private static ServiceHost RotateThenFlush(Dictionary<string, string> settings)
        {
            var host = new ServiceHost(settings, Providers.Json(string.Empty, Providers.Provider("UploadModule"))).Start();
            Assert.True(Module.WaitForCaptureToStart());
            Module.TraceInformation("uploaded record");
            // Gives the record time to reach the capture before rotate closes the file.
            Thread.Sleep(500);
            host.Command("rotate");
            host.Command("flush");
            return host;
        }
    }
}
