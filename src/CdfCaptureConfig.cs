/*
 * Data contracts for the capture configuration, its provider filter settings, and the
 * event-forwarding and Azure settings. Each class only holds properties, and only members marked
 * DataMember take part in serialization. CdfCaptureConfig holds an array of TraceProviderSetting,
 * each with three CdfFilter values; the other two classes stand alone.
 */
using System.Runtime.Serialization;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// The contents of TraceProviders.json and TraceProviders.new.json.
    /// </summary>
    [DataContract]
    public sealed class CdfCaptureConfig
    {
        /// <summary>
        /// Sets every member except UseCcAgentLogger, which stays null unless set through its
        /// property; arrays are stored as passed, null included.
        /// </summary>
        public CdfCaptureConfig(string version, bool? splunkEnabled, TraceProviderSetting[] providers, string splunkVersion, string splunkPropertiesWrapper, string[] splunkPropertiesWrapperExclude, bool? dockerEtwEnabled, bool? needRegGuids, bool? splunkEmbedJsonAlways, string[] splunkExcludedProperties)
        {
            Version = version;
            SplunkEnabled = splunkEnabled;
            Providers = providers;
            SplunkVersion = splunkVersion;
            SplunkPropertiesWrapper = splunkPropertiesWrapper;
            SplunkPropertiesWrapperExclude = splunkPropertiesWrapperExclude;
            DockerEtwEnabled = dockerEtwEnabled;
            NeedRegGuids = needRegGuids;
            SplunkEmbedJsonAlways = splunkEmbedJsonAlways;
            SplunkExcludedProperties = splunkExcludedProperties;
        }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// The flags of this class are nullable, so an unset value (null) stays distinct from an
        /// explicit false.
        /// </summary>
        [DataMember]
        public bool? SplunkEnabled { get; set; }

        [DataMember]
        public bool? UseCcAgentLogger { get; set; }

        [DataMember]
        public bool? DockerEtwEnabled { get; set; }

        [DataMember]
        public bool? NeedRegGuids { get; set; }

        [DataMember]
        public bool? SplunkEmbedJsonAlways { get; set; }

        /// <summary>
        /// Each entry carries its own capture, forwarding and event filters; nothing here checks
        /// for duplicate names or GUIDs.
        /// </summary>
        [DataMember]
        public TraceProviderSetting[] Providers { get; set; }

        [DataMember]
        public string SplunkVersion { get; set; }

        [DataMember]
        public string SplunkPropertiesWrapper { get; set; }

        [DataMember]
        public string[] SplunkPropertiesWrapperExclude { get; set; }

        [DataMember]
        public string[] SplunkExcludedProperties { get; set; }
    }

    /// <summary>
    /// One provider of the capture config: captured with CaptureFilter, forwarded with
    /// SplunkFilter, and its "*Event" records routed with SplunkEventFilter.
    /// </summary>
    [DataContract]
    public sealed class TraceProviderSetting
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Guid { get; set; }

        /// <summary>
        /// Not nullable, unlike the flags of CdfCaptureConfig, so an unset value reads as false.
        /// </summary>
        [DataMember]
        public bool Capture { get; set; }

        [DataMember]
        public CdfFilter CaptureFilter { get; set; }

        [DataMember]
        public CdfFilter SplunkFilter { get; set; }

        [DataMember]
        public CdfFilter SplunkEventFilter { get; set; }
    }

    /// <summary>
    /// The decrypted SplunkConfig registry value.
    /// </summary>
    [DataContract]
    public sealed class EventConfig
    {
        [DataMember]
        public string Index { get; set; }

        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string Host { get; set; }

        [DataMember]
        public string GrafanaLokiTenantId { get; set; }

        [DataMember]
        public string GrafanaLokiToken { get; set; }

        [DataMember]
        public string GrafanaLokiHost { get; set; }

        [DataMember]
        public string GrafanaLokiGeo { get; set; }

        /// <summary>
        /// Also not nullable, so an unset value reads as false.
        /// </summary>
        [DataMember]
        public bool GrafanaLokiForwardingConnector { get; set; }
    }

    /// <summary>
    /// The decrypted AzureConfig registry value.
    /// </summary>
    [DataContract]
    public sealed class AzureConfig
    {
        /// <summary>
        /// A DataMember without a Name uses the property name, so the serialized member is exactly
        /// "sasToken", lower-case s included.
        /// </summary>
        [DataMember]
        public string sasToken { get; set; }
    }
}
