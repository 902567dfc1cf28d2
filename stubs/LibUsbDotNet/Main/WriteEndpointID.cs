// Stand-in for LibUsbDotNet's WriteEndpointID (the package is not served by NuGet here).
namespace LibUsbDotNet.Main
{
    public enum WriteEndpointID : byte
    {
        Ep02 = 0x02
    }
}
