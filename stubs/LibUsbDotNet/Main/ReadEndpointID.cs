// Stand-in for LibUsbDotNet's ReadEndpointID (the package is not served by NuGet here).
namespace LibUsbDotNet.Main
{
    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }
}
