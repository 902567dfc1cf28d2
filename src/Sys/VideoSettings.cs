using System;
using System.Runtime.InteropServices;

namespace Mars.quariVia.Ps.Camera.Sys
{
    /// <summary>
    /// The camera's live-view settings, read with Marshal.PtrToStructure in this field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class VideoSettings
    {
        public UInt32 live_image_width;
        public UInt32 live_image_height;
        public UInt32 live_image_buffer_width;
        public UInt32 bitmap_height;
    }
}
