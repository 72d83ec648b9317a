// Stand-in for the client of the logger service (Obrotro.Xaxd.CdfCapture.LoggerService.Client), a
// sign-in and upload host that can't be had. Its sign-in state is kept in the registry key
// HKLM\SOFTWARE\Obrotro\CdfCaptureService\LoggerService: the string value "Token" (signed in when
// present and not empty) and the string value "Providers" (the provider JSON the service hands
// out, optional). It never uploads anything: NotifyNewFileForUpload only traces the waiting zips.
using System;
using System.IO;
using Microsoft.Win32;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.LoggerService.Client
{
    public sealed class LoggerServiceClient
    {
        public const string RegistryKeyPath = @"SOFTWARE\Obrotro\CdfCaptureService\LoggerService";
        public const string LocalOnly = "LOCAL";

        private readonly string _folderPath;
        private readonly string _searchPattern;
        private readonly TraceModule _traceModule;

        public LoggerServiceClient(string folderPath, string searchPattern, TraceModule traceModule)
        {
            _folderPath = folderPath ?? throw new ArgumentNullException(nameof(folderPath));
            _searchPattern = searchPattern ?? throw new ArgumentNullException(nameof(searchPattern));
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
        }

        /// <summary>
        /// The sign-in token, or null when there is none.
        /// </summary>
        public static string ReadToken() => ReadValue("Token");

        /// <summary>
        /// Null without a token; else the service's provider JSON when it holds one; else "LOCAL".
        /// </summary>
        public string IsAuthorized()
        {
            if (string.IsNullOrEmpty(ReadToken()))
            {
                return null;
            }
            var providers = ReadValue("Providers");
            return string.IsNullOrWhiteSpace(providers) ? LocalOnly : providers;
        }

        /// <summary>
        /// Traces the zips waiting for upload and answers whether the service is still authorized.
        /// </summary>
        public bool NotifyNewFileForUpload()
        {
            if (Directory.Exists(_folderPath))
            {
                var files = Directory.GetFiles(_folderPath, _searchPattern);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (var file in files)
                {
                    _traceModule.TraceInformation("LoggerServiceClient.NotifyNewFileForUpload - File ready for upload: '{0}'", file);
                }
            }
            return IsAuthorized() != null;
        }

        private static string ReadValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
            {
                return key?.GetValue(name) as string;
            }
        }
    }
}
