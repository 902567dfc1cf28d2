// Stand-in for LibUsbDotNet's UsbRegistry (the package is not served by NuGet here): a device on
// the stand-in USB bus that UsbDevice.AllDevices lists. A device gets each transfer the host
// writes in Receive and queues its answers with Send; the host reads them one transfer at a time.
using System;
using System.Collections.Generic;

namespace LibUsbDotNet.Main
{
    public abstract class UsbRegistry
    {
        static int deviceCount;

        readonly Queue<byte[]> toHost = new Queue<byte[]>();
        int headSent;

        public int Vid { get; private set; }
        public int Pid { get; private set; }
        public string SymbolicName { get; private set; }

        public bool IsAlive
        {
            get { return UsbDevice.plugged.Contains(this); }
        }

        protected UsbRegistry(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
            // The name is built from vid, pid and a running count, where LibUsbDotNet reports the
            // name the operating system assigns.
            SymbolicName = string.Format(@"\\?\usb#vid_{0:x4}&pid_{1:x4}#{2}", vid, pid, ++deviceCount);
        }

        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = IsAlive ? new UsbDevice(this) : null;
            return usbDevice != null;
        }

        public void Plug()
        {
            UsbDevice.plugged.Add(this);
        }

        public void Unplug()
        {
            UsbDevice.plugged.Remove(this);
            toHost.Clear();
            headSent = 0;
        }

        protected abstract void Receive(byte[] transfer);

        protected void Send(byte[] transfer)
        {
            toHost.Enqueue(transfer);
        }

        internal ErrorCode HostWrite(byte[] buffer, out int transferLength)
        {
            transferLength = 0;
            if (!IsAlive)
            {
                return ErrorCode.DeviceNotFound;
            }
            Receive((byte[])buffer.Clone());
            transferLength = buffer.Length;
            return ErrorCode.None;
        }

        internal ErrorCode HostRead(byte[] buffer, out int transferLength)
        {
            transferLength = 0;
            if (!IsAlive)
            {
                return ErrorCode.DeviceNotFound;
            }
            // An empty queue answers IoTimedOut at once, whereas a LibUsbDotNet read first waits
            // up to its timeout.
            if (toHost.Count == 0)
            {
                return ErrorCode.IoTimedOut;
            }
            byte[] head = toHost.Peek();
            transferLength = Math.Min(buffer.Length, head.Length - headSent);
            Array.Copy(head, headSent, buffer, 0, transferLength);
            headSent += transferLength;
            if (headSent == head.Length)
            {
                toHost.Dequeue();
                headSent = 0;
            }
            return ErrorCode.None;
        }
    }
}
