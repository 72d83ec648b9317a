namespace Obrotro.Xaxd.CdfCapture.Service.Interfaces
{
    public enum SiteIds
    {
        None,
        DDC,
        Connector,
    }

    /// <summary>
    /// The command the service is running, or has last completed.
    /// </summary>
    public enum ServiceCommands
    {
        None,
        Flush,
        Rotate,
        RotateCompleted,
        ApplyConfig,
        Stop,
    }

    public interface ICdfCaptureService
    {
        SiteIds SiteId { get; }
        ServiceCommands ServiceCommand { get; }
        ICaptureSession CaptureSession { get; }

        void StopCommand();
    }
}
