using System;
using System.Runtime.InteropServices;

namespace Mars.quariVia.Ps.Camera.Sys.LibUsbPtp
{
    /// <summary>
    /// PTP transactions over USB bulk. A container is u32 length, u16 type, u16 code, u32
    /// transaction id, then the u32 parameters or the data.
    /// </summary>
    public class PTP
    {
        const UInt16 PTP_OC_OpenSession = 0x1002;
        const UInt16 PTP_OC_CloseSession = 0x1003;
        const UInt16 PTP_RC_OK = 0x2001;
        const UInt16 PTP_USB_CONTAINER_COMMAND = 1;
        const UInt16 PTP_USB_CONTAINER_DATA = 2;
        const int headerLen = 12;
        const int maxResponseParams = 5;
        const int readBufSize = 64 * 1024;

        UsbDeviceAdapter device;
        UInt32 transactionId;

        public PTP(UsbDeviceAdapter device)
        {
            this.device = device;
        }

        public int opensession(UInt32 sessionId)
        {
            transactionId = 0;
            return simpleAction(PTP_OC_OpenSession, new UInt32[] { sessionId });
        }

        public int closesession()
        {
            return simpleAction(PTP_OC_CloseSession, new UInt32[0]);
        }

        int simpleAction(UInt16 opCode, UInt32[] parms)
        {
            UInt16 responseCode;
            return PtpAction(2, opCode, parms, (UInt32)parms.Length, null, 0, out responseCode, IntPtr.Zero,
                IntPtr.Zero, 0);
        }

        /// <summary>
        /// Sends the command, then with actType 1 reads a data container into responseData (at most
        /// responseDataLen bytes) before the response; with actType 2 only the response. Returns 1
        /// when the response is OK, else 0; a USB failure returns 0 with responseCode 0.
        /// </summary>
        public int PtpAction(int actType, UInt16 opCode, UInt32[] parms, UInt32 numParms, Byte[] writeData,
            UInt32 writeDataLength, out UInt16 responseCode, IntPtr responseParams, IntPtr responseData,
            UInt32 responseDataLen)
        {
            responseCode = 0;
            byte[] command = new byte[headerLen + numParms * sizeof(UInt32)];
            putHeader(command, PTP_USB_CONTAINER_COMMAND, opCode);
            for (int i = 0; i < numParms; i++)
            {
                BitConverter.GetBytes(parms[i]).CopyTo(command, headerLen + i * sizeof(UInt32));
            }
            transactionId++;
            if (!device.Write(command))
            {
                return 0;
            }

            byte[] container = readContainer();
            if (container != null && actType == 1 && BitConverter.ToUInt16(container, 4) == PTP_USB_CONTAINER_DATA)
            {
                int len = Math.Min(container.Length - headerLen, (int)responseDataLen);
                Marshal.Copy(container, headerLen, responseData, len);
                container = readContainer();
            }
            if (container == null)
            {
                return 0;
            }

            responseCode = BitConverter.ToUInt16(container, 6);
            int paramCount = Math.Min((container.Length - headerLen) / sizeof(UInt32), maxResponseParams);
            if (responseParams != IntPtr.Zero)
            {
                Marshal.Copy(container, headerLen, responseParams, paramCount * sizeof(UInt32));
            }
            return responseCode == PTP_RC_OK ? 1 : 0;
        }

        void putHeader(byte[] container, UInt16 type, UInt16 code)
        {
            BitConverter.GetBytes((UInt32)container.Length).CopyTo(container, 0);
            BitConverter.GetBytes(type).CopyTo(container, 4);
            BitConverter.GetBytes(code).CopyTo(container, 6);
            BitConverter.GetBytes(transactionId).CopyTo(container, 8);
        }

        /// <summary>
        /// A container may take several reads: reads until its length has arrived. Returns null
        /// when a read fails.
        /// </summary>
        byte[] readContainer()
        {
            byte[] buf = new byte[readBufSize];
            int n = device.Read(buf);
            if (n < headerLen)
            {
                return null;
            }

            byte[] container = new byte[Math.Max(BitConverter.ToInt32(buf, 0), headerLen)];
            int got = 0;
            while (true)
            {
                Array.Copy(buf, 0, container, got, Math.Min(n, container.Length - got));
                got += n;
                if (got >= container.Length)
                {
                    return container;
                }
                n = device.Read(buf);
                if (n <= 0)
                {
                    return null;
                }
            }
        }
    }
}
