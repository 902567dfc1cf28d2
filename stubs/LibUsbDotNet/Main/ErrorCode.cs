// Stand-in for LibUsbDotNet's ErrorCode (the package is not served by NuGet here): the results
// that the stand-in endpoints give.
namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut = -1,
        DeviceNotFound = -2
    }
}
