// Stand-in for a Canon camera with PSm firmware on USB: a plain device on the stand-in bus that
// answers the PTP operations and PSm commands the driver library sends, computing each answer from
// its own state. Tests set that state (files, properties, voltages, a pressed button, the scene)
// through the public members.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.StandIn
{
    public class PSmCamera : UsbRegistry
    {
        public class StoredFile
        {
            public string Name;
            public byte[] Data;
            public DateTime Captured;
        }

        // The first parameter of operation 0x9999.
        const uint LivePreview = 1, VideoSettings = 11, GetProperty = 129, SetProperty = 130, SetZoom = 132,
            GetEvents = 149, GetPSmVersion = 200, GetCamVersion = 201, GetMode = 202, GetZoom = 203,
            GetVBat = 204, Shoot = 205, GetCamLog = 206, UpdateAEAF = 207, EnableKbd = 208, EnableLCD = 209;

        const ushort OK = 0x2001, SessionNotOpen = 0x2003, OperationNotSupported = 0x2005,
            InvalidObjectHandle = 0x2009, DevicePropNotSupported = 0x200A, SessionAlreadyOpen = 0x201E;

        const ushort PTP_DPC_BatteryLevel = 0x5001;
        const int StorageId = 0x00010001;
        const int LiveWidth = 720, LiveHeight = 240;

        public readonly SortedDictionary<uint, StoredFile> Files = new SortedDictionary<uint, StoredFile>();
        public readonly Dictionary<uint, int> Properties = new Dictionary<uint, int>();
        public readonly List<string> Log = new List<string>();
        public int BatteryPercent = 100;
        public int Zoom;
        public int VoltageNow = 3900, VoltageFull = 4100, VoltageEmpty = 3300;
        public bool RefuseVBat;
        public int PressedButtons;
        public Bitmap Scene = new Bitmap(640, 480);
        public int LiveBufferWidth = LiveWidth;
        public string PSmVersion = "PSm 1.0", FirmwareVersion = "1.00A";

        uint nextHandle = 1;
        bool sessionOpen;
        int modePolls;
        int eventFlags;

        public PSmCamera() : base(0x04A9, 0x3224)
        {
        }

        public uint AddFile(string name, byte[] data)
        {
            Files[nextHandle] = new StoredFile { Name = name, Data = data, Captured = DateTime.Now };
            return nextHandle++;
        }

        protected override void Receive(byte[] transfer)
        {
            // Containers other than commands are dropped without an answer, so an operation with a
            // host-to-device data phase, as PTP's SendObjectInfo or SetDevicePropValue have, gets
            // no handling here, unlike a PTP camera.
            if (transfer.Length < 12 || BitConverter.ToUInt16(transfer, 4) != 1)
            {
                return;
            }
            ushort code = BitConverter.ToUInt16(transfer, 6);
            int count = Math.Min((transfer.Length - 12) / 4, 5);
            var p = new uint[5];
            for (int i = 0; i < count; i++)
            {
                p[i] = BitConverter.ToUInt32(transfer, 12 + i * 4);
            }
            Log.Add(string.Format("{0:HH:mm:ss} 0x{1:X4} {2}", DateTime.Now, code, string.Join(" ", p.Take(count))));

            byte[] data;
            ushort rc = Answer(code, p, out data);
            if (rc == OK && data != null)
            {
                Send(Container(2, code, transfer, data));
            }
            Send(Container(3, rc, transfer, new byte[0]));
        }

        static byte[] Container(ushort type, ushort code, byte[] command, byte[] payload)
        {
            var c = new byte[12 + payload.Length];
            BitConverter.GetBytes(c.Length).CopyTo(c, 0);
            BitConverter.GetBytes(type).CopyTo(c, 4);
            BitConverter.GetBytes(code).CopyTo(c, 6);
            Array.Copy(command, 8, c, 8, 4);
            payload.CopyTo(c, 12);
            return c;
        }

        ushort Answer(ushort code, uint[] p, out byte[] data)
        {
            data = null;
            if (code == 0x1002)
            {
                if (sessionOpen)
                {
                    return SessionAlreadyOpen;
                }
                sessionOpen = true;
                return OK;
            }
            if (!sessionOpen)
            {
                return SessionNotOpen;
            }
            StoredFile file;
            switch (code)
            {
                case 0x1003:
                    sessionOpen = false;
                    return OK;
                case 0x1004:
                    data = Ints(1, StorageId);
                    return OK;
                // GetObjectHandles ignores the storage, format and parent parameters that PTP
                // defines and always lists every stored handle after a leading count.
                case 0x1007:
                    data = Ints(new[] { Files.Count }.Concat(Files.Keys.Select((h) => (int)h)).ToArray());
                    return OK;
                case 0x1008:
                case 0x1009:
                case 0x100B:
                    if (!Files.TryGetValue(p[0], out file))
                    {
                        return InvalidObjectHandle;
                    }
                    if (code == 0x1008)
                        data = ObjectInfo(file);
                    else if (code == 0x1009)
                        data = file.Data;
                    else
                        Files.Remove(p[0]);
                    return OK;
                // The value goes out as a 4-byte int, where PTP defines BatteryLevel as a single
                // unsigned byte.
                case 0x1015:
                    if (p[0] != PTP_DPC_BatteryLevel)
                    {
                        return DevicePropNotSupported;
                    }
                    data = Ints(BatteryPercent);
                    return OK;
                case 0x9999:
                    return PSm(p, out data);
                default:
                    return OperationNotSupported;
            }
        }

        ushort PSm(uint[] p, out byte[] data)
        {
            data = null;
            int value;
            switch (p[0])
            {
                case LivePreview:
                    data = Frame((int)p[2]);
                    break;
                case VideoSettings:
                    data = Ints(LiveWidth, LiveHeight, LiveBufferWidth, LiveHeight);
                    break;
                case GetProperty:
                    Properties.TryGetValue(p[1], out value);
                    data = Ints(value);
                    break;
                case SetProperty:
                    Properties[p[1]] = (int)p[2];
                    break;
                case SetZoom:
                    Zoom = (int)p[1];
                    eventFlags |= 0x8;
                    break;
                case GetEvents:
                    if (PressedButtons != 0)
                    {
                        eventFlags |= 0x10;
                    }
                    data = Ints(eventFlags, PressedButtons);
                    eventFlags = 0;
                    PressedButtons = 0;
                    break;
                case GetZoom:
                    data = Ints(Zoom);
                    break;
                case GetMode:
                    data = Ints(modePolls++ < 2 ? 0 : 1);
                    break;
                case GetVBat:
                    if (RefuseVBat)
                    {
                        return OperationNotSupported;
                    }
                    data = Ints(VoltageNow, VoltageFull, VoltageEmpty);
                    break;
                case GetPSmVersion:
                    data = Encoding.ASCII.GetBytes(PSmVersion + "\0");
                    break;
                case GetCamVersion:
                    data = Encoding.ASCII.GetBytes(FirmwareVersion + "\0");
                    break;
                case GetCamLog:
                    Store("IMG_0002.JPG", Encoding.ASCII.GetBytes(string.Join("\n", Log)));
                    break;
                case Shoot:
                    Store(NextImageName(), Jpeg());
                    eventFlags |= 0x2;
                    break;
                case UpdateAEAF:
                case EnableKbd:
                case EnableLCD:
                    break;
                default:
                    return OperationNotSupported;
            }
            return OK;
        }

        static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        void Store(string name, byte[] data)
        {
            var old = Files.FirstOrDefault((f) => string.Equals(f.Value.Name, name, StringComparison.OrdinalIgnoreCase));
            if (old.Value != null)
            {
                Files.Remove(old.Key);
            }
            AddFile(name, data);
        }

        string NextImageName()
        {
            int highest = 10;
            foreach (var f in Files.Values)
            {
                var m = Regex.Match(f.Name, @"^IMG_(\d{4})\.JPG$", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    highest = Math.Max(highest, int.Parse(m.Groups[1].Value));
                }
            }
            return string.Format("IMG_{0:D4}.JPG", highest + 1);
        }

        byte[] Jpeg()
        {
            using (var ms = new MemoryStream())
            {
                Scene.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// PTP's ObjectInfo dataset: the compressed size at byte 8, then from byte 52 the file
        /// name, capture date, modification date and keywords as PTP strings.
        /// </summary>
        static byte[] ObjectInfo(StoredFile f)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(StorageId);
            w.Write((ushort)0x3801);
            w.Write((ushort)0);
            w.Write(f.Data.Length);
            // Thumbnail format and size, image width, height and depth, parent, association and
            // sequence number are all left 0 here, unlike a camera, which fills them in.
            w.Write(new byte[40]);
            foreach (var s in new[] { f.Name, f.Captured.ToString("yyyyMMdd'T'HHmmss"), "", "" })
            {
                w.Write((byte)(s.Length == 0 ? 0 : s.Length + 1));
                w.Write(Encoding.Unicode.GetBytes(s.Length == 0 ? "" : s + "\0"));
            }
            return ms.ToArray();
        }

        /// <summary>
        /// A live-view frame of LiveWidth x LiveHeight pixels sampled from the scene, 6 bytes for 4
        /// pixels: U, Y0, V, Y1, Y2, Y3, with U and V signed and shared by the four. Each row holds
        /// LiveBufferWidth pixels; those beyond LiveWidth are padding, left 0.
        /// </summary>
        byte[] Frame(int length)
        {
            var frame = new byte[length];
            for (int g = 0; g + 6 <= length && g / 6 * 4 < LiveBufferWidth * LiveHeight; g += 6)
            {
                int x = g / 6 * 4 % LiveBufferWidth, y = g / 6 * 4 / LiveBufferWidth;
                if (x >= LiveWidth)
                {
                    continue;
                }
                double u = 0, v = 0;
                for (int k = 0; k < 4; k++)
                {
                    Color c = Scene.GetPixel((x + k) * Scene.Width / LiveWidth, y * Scene.Height / LiveHeight);
                    frame[g + (k == 0 ? 1 : k + 2)] = (byte)Math.Round(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                    u += (-0.1687 * c.R - 0.3313 * c.G + 0.5 * c.B) / 4;
                    v += (0.5 * c.R - 0.4187 * c.G - 0.0813 * c.B) / 4;
                }
                frame[g] = (byte)(sbyte)Math.Max(-128, Math.Min(127, Math.Round(u)));
                frame[g + 2] = (byte)(sbyte)Math.Max(-128, Math.Min(127, Math.Round(v)));
            }
            return frame;
        }
    }
}
