/*
 * Drives a camera over USB with PTP. Each wrapper allocates unmanaged buffers and sends either a
 * standard PTP operation or a sub-command of the vendor opcode 0x9999 through PtpAction, then
 * copies the reply into managed arrays, frees the buffers and throws CamException whenever
 * PtpAction returns 0. MakeCamera picks the per-model subclass, whose constructor binds the PTP
 * wrapper to the USB device; OpenSession then opens session 1 for the later calls. Long operations
 * such as shoot and setZoom are iterators that yield wake-up times; runContFunc or a caller drives
 * them while loadEvents polls camera events into shared flags. A shot hands its new file to the
 * download and delete step through latestShootedFile, and live preview caches video settings that
 * convertRawLivePreview later reuses to turn packed YUV frames into bitmaps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Linq;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using Mars.quariVia.Ps.Camera.Sys;
using Mars.Common.Exceptions;
using Mars.Common.Logging;

namespace Mars.quariVia.Ps.Camera
{
    /// <summary>
    /// Base for the per-model camera classes, which may override the virtual members (zoom,
    /// parameters, battery, flash property numbers, preview conversion) and supply their own
    /// InitLocParams. Nothing here locks the shared fields below.
    /// </summary>
    public class CamBase
    {
        /// <summary>
        /// Raised with a fixed message; since it derives from CamException, a handler for
        /// CamException also catches it.
        /// </summary>
        protected class UsbDeviceNotFoundException : CamException
        {
            public UsbDeviceNotFoundException()
                : base("Usb device not found!")
            {
            }
        }

        /// <summary>
        /// Type of every failure this class throws except the low-battery case; it carries only a
        /// message.
        /// </summary>
        public class CamException : MarsException
        {
            public CamException(string msg) : base(msg) { }
        }

        /// <summary>
        /// Derives straight from Exception rather than CamException, so a handler for CamException
        /// does not catch it. LoadBatteryLevel throws it when a raw voltage sample falls below the
        /// zero threshold.
        /// </summary>
        public class LowBatteryLevelException : Exception
        {
            public LowBatteryLevelException()
            {

            }
        }

        /// <summary>
        /// Time of the last video-settings fetch; getRawLivePreview fetches again once this is more
        /// than 3 seconds old.
        /// </summary>
        protected DateTime prevVideoSettingsUpdate;

        /// <summary>
        /// PTP transaction layer over the LibUsb device; every camera operation reaches it through
        /// PtpAction.
        /// </summary>
        Mars.quariVia.Ps.Camera.Sys.LibUsbPtp.PTP ptpDeviceLU;
        /// <summary>
        /// Taken from cameraInfo at construction; closeDevice closes it and isAlive checks its
        /// registry entry.
        /// </summary>
        UsbDevice usbDevice;

        /// <summary>
        /// Used only as the first argument of a PSM-opcode call in getVideoSettings, not as a PTP
        /// opcode of its own.
        /// </summary>
        const UInt32 PTP_OC_GetVideoSettings = 11;
        /// <summary>
        /// Likewise passed as the second argument of the live-preview PSM call in
        /// getRawLivePreview.
        /// </summary>
        const UInt32 PTP_OC_GetLivePreview = 0;
        /// <summary>
        /// Vendor opcode. The first parameter of each call selects the sub-command: 129 reads a
        /// property, 130 writes one, 132 zooms, 149 fetches events, and the Const.PSmCmd values
        /// select the rest.
        /// </summary>
        const UInt16 PTP_OC_PSM = 0x9999;
        /// <summary>
        /// Standard PTP operation codes for storage, object and property access.
        /// </summary>
        const UInt16 PTP_OC_GetStorageIds = 0x1004;
        const UInt16 PTP_OC_GetObjectHandles = 0x1007;
        const UInt16 PTP_OC_GetObjectInfo = 0x1008;
        const UInt16 PTP_OC_DeleteObject = 0x100B;
        const UInt16 PTP_OC_GetDevicePropValue = 0x1015;
        /// <summary>
        /// Sample count of the moving average that smooths battery readings.
        /// </summary>
        const int batteryLevelEMALen = 50;

        #region Фоторамка
        /// <summary>
        /// Fixed at 80 ms and not derived from any camera setting.
        /// </summary>
        public TimeSpan PreviewFrameTimeout { get { return TimeSpan.FromMilliseconds(80); } }
        #endregion        

        /// <summary>
        /// Subset of a PTP ObjectInfo reply. As a struct with default equality, two values are
        /// equal only when all four fields match, and shoot relies on this when it uses Except to
        /// find new files.
        /// </summary>
        protected struct FileInfo
        {
            public UInt32 handle;
            public string fileName;
            public Int32 fileSize;
            public string captureDate;
        }

        public ParametersData Parameters { get; protected set; }

        /// <summary>
        /// Filled only by loadCameraVersionsInfo; null until then.
        /// </summary>
        public string CamPSmVersion { get; protected set; }
        public string CamFirmwareVersion { get; protected set; }

        /// <summary>
        /// Number of 100 ms polling rounds setZoom waits, so about 10 seconds by default;
        /// subclasses may change it.
        /// </summary>
        protected int zoomTimeout = 100;

        /// <summary>
        /// Last settings fetched by getRawLivePreview. convertRawLivePreview reads its dimensions
        /// from here, so a frame must be fetched before one is converted.
        /// </summary>
        protected VideoSettings videoSettings;

        /// <summary>
        /// Orders files by name only, using the default string comparer, which is
        /// culture-sensitive.
        /// </summary>
        protected class FileNameComparer : IComparer<FileInfo>
        {
            public int Compare(FileInfo a, FileInfo b)
            {
                return Comparer<string>.Default.Compare(a.fileName, b.fileName);
            }
        }

        protected CameraInfo cameraInfo;

        /// <summary>
        /// Latched true by loadEvents when the camera reports the matching event. shoot and setZoom
        /// reset them before sending their command, and nothing else clears them.
        /// </summary>
        protected bool isShootFinished;
        protected bool isZoomFinished;

        /// <summary>
        /// Latched by loadEvents on the full-shoot button bit and cleared when IsShootPressed reads
        /// it.
        /// </summary>
        protected bool isShootPressed;

        /// <summary>
        /// Starts true and is switched off for good the first time a battery read fails with
        /// anything other than a low-battery exception.
        /// </summary>
        protected bool supportVBat = true;

        /// <summary>
        /// Created on the first valid reading and seeded with that sample.
        /// </summary>
        protected EMA batteryLevel;
        /// <summary>
        /// Last logged battery level, used only to log on change: -1 means nothing has been logged
        /// yet and -2 means DC power.
        /// </summary>
        protected int prevBatLevel = -1;

        /// <summary>
        /// Set by shoot to the first file that appeared during the shot and read by
        /// DownloadAndRemoveLatestFileEscape; before any shot it holds the default struct.
        /// </summary>
        CamBase.FileInfo latestShootedFile;

        /// <summary>
        /// Only the factory and subclasses construct cameras. The PTP wrapper is ready on return,
        /// but no session is open until OpenSession is called.
        /// </summary>
        protected CamBase(CameraInfo info, ParametersData pd)
        {
            cameraInfo = info;
            Parameters = pd;
            InitLibUsbCam();
        }

        /// <summary>
        /// Wraps the device from cameraInfo in a USB adapter and builds the PTP layer on top of it.
        /// </summary>
        protected void InitLibUsbCam()
        {
            usbDevice = cameraInfo.Device;
            ptpDeviceLU = new Mars.quariVia.Ps.Camera.Sys.LibUsbPtp.PTP(new Mars.quariVia.Ps.Camera.Sys.LibUsbPtp.UsbDeviceAdapter(usbDevice));
        }

        /// <summary>
        /// Maps each CameraType to its subclass, and any type not listed throws CamException. A new
        /// model needs an entry both here and in InitParams.
        /// </summary>
        public static CamBase MakeCamera(CameraInfo info, ParametersData pd)
        {
            switch (info.CameraType)
            {
                case CameraType.A495: return new A495(info, pd);
                case CameraType.SX130: return new SX130(info, pd);
                case CameraType.A800: return new A800(info, pd);
                case CameraType.SX150: return new SX150(info, pd);
                case CameraType.A2200: return new A2200(info, pd);
                case CameraType.SX40: return new SX40(info, pd);
                case CameraType.A810: return new A810(info, pd);
                case CameraType.A4000: return new A4000(info, pd);
                case CameraType.SX160: return new SX160(info, pd);
                case CameraType.SX500: return new SX500(info, pd);
                case CameraType.A1400: return new A1400(info, pd);
                case CameraType.SX170: return new SX170(info, pd);
                case CameraType.SX510: return new SX510(info, pd);
                case CameraType.G15: return new G15(info, pd);
                case CameraType.IXUS145: return new IXUS145(info, pd);
                case CameraType.SX400: return new SX400(info, pd);
                case CameraType.SX520: return new SX520(info, pd);
                case CameraType.IXUS160: return new IXUS160(info, pd);
                case CameraType.SX410: return new SX410(info, pd);
                case CameraType.IXUS170: return new IXUS170(info, pd);
                case CameraType.SX420: return new SX420(info, pd);
                case CameraType.IXUS175: return new IXUS175(info, pd);
                case CameraType.IXUS180: return new IXUS180(info, pd);
                case CameraType.IXUS185: return new IXUS185(info, pd);
                case CameraType.IXUS190: return new IXUS190(info, pd);
                case CameraType.SX430: return new SX430(info, pd);
                default:
                    throw new CamException("Unknown camera type");
            }
        }

        /// <summary>
        /// Returns the per-model default parameters through each subclass's static InitLocParams
        /// without creating a camera; unknown types throw just as in MakeCamera.
        /// </summary>
        public static ParametersData InitParams(CameraType camType)
        {
            switch (camType)
            {
                case CameraType.A495: return A495.InitLocParams();
                case CameraType.SX130: return SX130.InitLocParams();
                case CameraType.A800: return A800.InitLocParams();
                case CameraType.SX150: return SX150.InitLocParams();
                case CameraType.A2200: return A2200.InitLocParams();
                case CameraType.SX40: return SX40.InitLocParams();
                case CameraType.A810: return A810.InitLocParams();
                case CameraType.A4000: return A4000.InitLocParams();
                case CameraType.SX160: return SX160.InitLocParams();
                case CameraType.SX500: return SX500.InitLocParams();
                case CameraType.A1400: return A1400.InitLocParams();
                case CameraType.SX170: return SX170.InitLocParams();
                case CameraType.SX510: return SX510.InitLocParams();
                case CameraType.G15: return G15.InitLocParams();
                case CameraType.IXUS145: return IXUS145.InitLocParams();
                case CameraType.SX400: return SX400.InitLocParams();
                case CameraType.SX520: return SX520.InitLocParams();
                case CameraType.IXUS160: return IXUS160.InitLocParams();
                case CameraType.SX410: return SX410.InitLocParams();
                case CameraType.IXUS170: return IXUS170.InitLocParams();
                case CameraType.SX420: return SX420.InitLocParams();
                case CameraType.IXUS175: return IXUS175.InitLocParams();
                case CameraType.IXUS180: return IXUS180.InitLocParams();
                case CameraType.IXUS185: return IXUS185.InitLocParams();
                case CameraType.IXUS190: return IXUS190.InitLocParams();
                case CameraType.SX430: return SX430.InitLocParams();
                default:
                    throw new CamException("Unknown camera type");
            }
        }

        /// <summary>
        /// GetStorageIDs returns a PTP array: a 32-bit count followed by the IDs. Reading two ints
        /// and returning the second gives the first storage ID; for example, the reply 1,
        /// 0x00010001 yields 0x00010001. The object calls below only ever use this first storage.
        /// </summary>
        protected UInt32 GetStorageIds()
        {
            UInt16 responseCode;
            // Each call reserves room for five 32-bit response parameters, the most a PTP response
            // carries.
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            IntPtr responseData = Marshal.AllocHGlobal(256);
            int res = PtpAction(1, PTP_OC_GetStorageIds, null, 0, null, 0, out responseCode, responseParams, responseData, 256);
            Marshal.FreeHGlobal(responseParams);
            int[] d_buf = new int[2];
            Marshal.Copy(responseData, d_buf, 0, 2);
            Marshal.FreeHGlobal(responseData);

            // Both buffers are already freed here, so the failure path leaks nothing.
            if (res == 0)
            {
                throw new CamException(string.Format("getStorageIds failed: code - {0}", responseCode));
            }

            return (UInt32)d_buf[1];
        }

        /// <summary>
        /// Lists the object handles on the first storage. The reply is a count followed by the
        /// handles, read from a 20 KB buffer as 5120 ints.
        /// </summary>
        protected UInt32[] GetObjectHandles()
        {
            Log.Debug("GetObjectHandles");
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            IntPtr responseData = Marshal.AllocHGlobal(20 * 1024);
            // The parameters are the storage ID, format code 0 and association 0, which in PTP
            // mean no format filter and all objects in the storage.
            UInt32[] arg = { GetStorageIds(), 0, 0 };
            int res = PtpAction(1, PTP_OC_GetObjectHandles, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams, responseData, 20 * 1024);
            Log.Debug("GetObjectHandles: after transaction");
            Marshal.FreeHGlobal(responseParams);
            int[] d_buf = new int[5 * 1024];
            Marshal.Copy(responseData, d_buf, 0, 5 * 1024);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("getObjectHandles failed: code - {0}", responseCode));
            }

            // The buffer holds the count plus 5119 handles, so a count of 5120 or more is rejected
            // instead of being read past the copied array.
            if (d_buf[0] >= 5 * 1024)
            {
                throw new CamException("getObjectHandles failed: to many objects");
            }

            // Handle i sits one slot after the count, hence the i + 1.
            UInt32[] handles = new UInt32[d_buf[0]];
            for (int i = 0; i < d_buf[0]; i++)
            {
                handles[i] = (UInt32)d_buf[i + 1];
            }

            return handles;
        }

        /// <summary>
        /// Reads a PTP string: a length byte giving the number of 16-bit characters including the
        /// terminating null, followed by the characters. Only the low byte of each UTF-16 unit is
        /// kept and decoded as ASCII, so non-ASCII characters do not survive. Example: a length
        /// byte of 13 for a 12-letter name reads 13 low bytes, the last one is 0, and Trim removes
        /// it. len is handed back so the caller can find the next field.
        /// </summary>
        protected string DecodeString(IntPtr data, int offset, out int len)
        {
            len = Marshal.ReadByte(data, offset);
            if (len > 255)
            {
                len = 255;
            }

            // One extra zero byte keeps the buffer null-terminated before trimming.
            var buf = new byte[len + 1];
            buf[len] = 0;
            for (int i = 0; i < len; ++i)
            {
                buf[i] = Marshal.ReadByte(data, offset + 1 + i * 2);
            }

            var res = System.Text.Encoding.ASCII.GetString(buf);
            return res.Trim('\0');
        }

        /// <summary>
        /// Fetches a PTP ObjectInfo dataset into a 512 KB buffer and extracts the size and the two
        /// strings read below.
        /// </summary>
        protected FileInfo GetObjectInfo(UInt32 objHandle)
        {
            Log.Debug("GetObjectInfo");
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            IntPtr responseData = Marshal.AllocHGlobal(512 * 1024);
            UInt32[] arg = { objHandle };
            int res = PtpAction(1, PTP_OC_GetObjectInfo, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams, responseData, 512 * 1024);
            Marshal.FreeHGlobal(responseParams);
            if (res == 0)
            {
                Marshal.FreeHGlobal(responseData);
                throw new CamException(string.Format("getObjectInfo failed: code - {0}", responseCode));
            }

            // Offset 8 of the ObjectInfo dataset is ObjectCompressedSize, read here as a signed
            // 32-bit value.
            int fileSize = Marshal.ReadInt32(responseData, 8);

            int len;

            // The filename string starts at offset 52, after the fixed-size fields of the dataset.
            var fileName = DecodeString(responseData, 52, out len);

            int len2;
            // The capture date follows the filename, which takes its length byte plus len two-byte
            // characters. With a 13-character name the date starts at 52 + 26 + 1 = 79.
            var captureDate = DecodeString(responseData, 52 + len * 2 + 1, out len2);

            Marshal.FreeHGlobal(responseData);

            FileInfo fi;
            fi.handle = objHandle;
            fi.fileName = fileName;
            fi.fileSize = fileSize;
            fi.captureDate = captureDate;
            return fi;
        }

        /// <summary>
        /// Queries the info of every handle, one transaction each, and keeps only names ending in
        /// .jpg, ignoring case. Both shoot and clearFiles see only JPEG objects through this.
        /// </summary>
        protected FileInfo[] GetFilesList()
        {
            Log.Debug("GetFilesList");
            UInt32[] handles = GetObjectHandles();
            List<FileInfo> fileInfos = new List<FileInfo>();
            foreach (UInt32 handle in handles)
            {
                var info = GetObjectInfo(handle);
                if (info.fileName.EndsWith(".jpg", true, Thread.CurrentThread.CurrentCulture))
                {
                    fileInfos.Add(info);
                }
            }

            return fileInfos.ToArray();
        }

        /// <summary>
        /// Downloads the file recorded by the last shoot into outputFileName, then deletes it from
        /// the camera. The buffer is sized to the size from ObjectInfo, and exactly that many bytes
        /// are written.
        /// </summary>
        protected void DownloadAndRemoveLatestFileEscape(String outputFileName)
        {
            Log.Info("Download and remove latest file with escape");
            FileInfo latest = latestShootedFile;
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int buf_size = latest.fileSize;
            IntPtr responseData = Marshal.AllocHGlobal(buf_size);
            UInt32[] arg = { latest.handle };

            Log.Debug("downloadAndRemoveLatestFile: Download action");
            int res = PtpAction(1, PTP_OC_GetObject, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode,
                responseParams, responseData, (uint)buf_size);
            Marshal.FreeHGlobal(responseParams);

            if (res == 0)
            {
                Marshal.FreeHGlobal(responseData);
                throw new CamException(string.Format("downloadAndRemoveLatestFile failed: code - {0}", responseCode));
            }

            byte[] filedata = new byte[latest.fileSize];
            Marshal.Copy(responseData, filedata, 0, latest.fileSize);
            Marshal.FreeHGlobal(responseData);

            // FileMode.Create overwrites an existing file. The delete below runs only after the
            // write succeeds, so a failed write leaves the picture on the camera.
            using (BinaryWriter fout = new BinaryWriter(File.Open(outputFileName, FileMode.Create)))
            {
                fout.Write(filedata);
            }

            removeFile(latest.handle);
        }

        /// <summary>
        /// Opens PTP session 1. PTP requires an open session for object and property operations, so
        /// this comes before the other calls.
        /// </summary>
        public void OpenSession()
        {
            ptpDeviceLU.opensession(1);
        }

        public void clearFiles()
        {
            ClearFilesEscape();
        }

        /// <summary>
        /// Deletes every JPEG except img_0001.jpg through img_0010.jpg, comparing in lower case.
        /// Files that are not .jpg are never listed and so never removed. img_0002.jpg, which
        /// getCamLogLU reads, is among the files kept.
        /// </summary>
        protected void ClearFilesEscape()
        {
            // D4 pads to four digits: 7 becomes img_0007.jpg and 10 becomes img_0010.jpg.
            var specialFiles = new HashSet<string>(Enumerable.Range(1, 10).Select(
                (val) => "img_" + (val).ToString("D4") + ".jpg"));
            var filesList = GetFilesList();
            var toRemove = filesList.Where((fi) => !specialFiles.Contains(fi.fileName.ToLower()));
            foreach (var file in toRemove)
            {
                removeFile(file.handle);
            }
        }

        /// <summary>
        /// Sends DeleteObject with the handle and format code 0. There is no data phase, so it uses
        /// action type 2 and no response buffer.
        /// </summary>
        private void removeFile(UInt32 handle)
        {
            Log.Debug("removeFile");
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            UInt32[] arg_clear_file = { handle, 0 };
            int res = PtpAction(2, PTP_OC_DeleteObject, arg_clear_file, Convert.ToUInt32(arg_clear_file.Length), null, 0, out responseCode, responseParams, IntPtr.Zero, 0);
            Marshal.FreeHGlobal(responseParams);
            if (res == 0)
            {
                throw new CamException(string.Format("removeFile failed: code - {0}", responseCode));
            }
        }

        /// <summary>
        /// Coroutine that takes a picture. It snapshots the JPEG list, sends the shoot command and
        /// polls events every 100 ms until the shoot-finished bit arrives. It then compares the
        /// list up to four times, 500 ms apart, and records the first new file. Nothing runs until
        /// the caller enumerates it, and a caller that stops early leaves the shot unconfirmed.
        /// </summary>
        public IEnumerable<DateTime> shoot()
        {
            // Reset before the command so that a stale event from an earlier shot cannot end the
            // wait.
            isShootFinished = false;
            FileInfo[] oldFileInfos;

            Log.Debug("shoot: GetFilesList");
            oldFileInfos = GetFilesList();
            int[] _;
            psmNoDataCommand(Const.PSmCmd.PTP_PSM_Shoot, out _);
            while (true)
            {
                loadEvents();
                if (isShootFinished)
                {
                    bool res = false;
                    for (int i = 0; i < 4; i++)
                    {
                        FileInfo[] newFileInfos = GetFilesList();
                        // Except compares whole FileInfo values, so a file whose size or date
                        // changed also counts as new.
                        var files = newFileInfos.Except(oldFileInfos);

                        if (files.Count() == 0)
                        {
                            Log.Error(String.Format("New file search retry: {0}", i));
                            yield return DateTime.Now + TimeSpan.FromMilliseconds(500);
                            continue;
                        }

                        // If several files appear, the first one in handle order is taken.
                        latestShootedFile = files.First();
                        res = true;
                        break;
                    }
                    // All four attempts, with about 2 seconds of waiting in total, found no new
                    // file.
                    if (!res)
                    {
                        throw new CamException("shoot failed: new file not found");
                    }

                    break;
                }
                else
                {
                    yield return DateTime.Now + TimeSpan.FromMilliseconds(100);
                }
            }
        }

        /// <summary>
        /// Runs shoot to completion and passes its wait times on to the caller. It then downloads
        /// the new file into imgDirPath under a GUID name with no extension, deletes it from the
        /// camera and reports the path through setFileName.
        /// </summary>
        public virtual IEnumerable<DateTime> shootAllActions(string imgDirPath, Action<string> setFileName)
        {
            Log.Debug("Shoot start...");
            foreach (DateTime dt in shoot())
            {
                yield return dt;
            }
            Log.Debug("Shoot on camera complite. Begin download...");
            var outputFileName = Path.Combine(imgDirPath, Guid.NewGuid().ToString());
            DownloadAndRemoveLatestFileEscape(outputFileName);
            Log.Debug(outputFileName);
            setFileName(outputFileName);
        }

        /// <summary>
        /// Sends zoom sub-command 132 with the target position, then polls events every 100 ms
        /// until the zoom-finished bit is seen. It throws if that bit is not seen within
        /// zoomTimeout rounds.
        /// </summary>
        public virtual IEnumerable<DateTime> setZoom(UInt32 pos)
        {
            // Cleared first so that only an event after this command counts.
            isZoomFinished = false;
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            UInt32[] arg = { 132, pos };
            int res = PtpAction(2, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                IntPtr.Zero, 0);

            Marshal.FreeHGlobal(responseParams);

            if (res == 0)
            {
                throw new CamException(string.Format("setZoom failed: code - {0}", responseCode));
            }

            int i;
            for (i = 0; i < zoomTimeout; i++)
            {
                loadEvents();
                if (isZoomFinished)
                {
                    break;
                }

                yield return DateTime.Now + TimeSpan.FromMilliseconds(100);
            }

            // i reaches zoomTimeout only when the loop ran out without a break. A finish on the
            // last round leaves i one lower, so the call passes.
            if (i == zoomTimeout)
            {
                throw new CamException(string.Format("setZoom timeout"));
            }
        }

        /// <summary>
        /// Zooms to the position stored in Parameters and passes on setZoom's wait times.
        /// </summary>
        public IEnumerable<DateTime> setZoomFromParam()
        {
            uint pos = (uint)Parameters.Zoom_Camera;
            foreach (var dt in setZoom(pos))
            {
                yield return dt;
            }
        }

        /// <summary>
        /// Writes one parameter from Parameters to the camera. Flash power and zoom have their own
        /// paths; the rest are written as a property number and value with sub-command 130. The
        /// property numbers here must match those read in loadParams.
        /// </summary>
        public virtual void setParam(ParametersData.ParametersId id)
        {
            if (id == ParametersData.ParametersId.FlashPower_id)
            {
                SetFlashPower();
                return;
            }
            else
            {
                uint prop_num = 0;
                int value = 0;
                switch (id)
                {
                    case ParametersData.ParametersId.FlashMode_id:
                        prop_num = 143;
                        value = Parameters.FlashMode_Camera;
                        break;

                    case ParametersData.ParametersId.FocusingZone_id:
                        prop_num = 6;
                        value = Parameters.FocusingZone_Camera;
                        break;

                    case ParametersData.ParametersId.ImageQuality_id:
                        prop_num = 57;
                        value = Parameters.ImageQuality_Camera;
                        break;

                    case ParametersData.ParametersId.ISOSpeed_id:
                        prop_num = 149;
                        value = Parameters.ISOSpeed_Camera;
                        break;

                    case ParametersData.ParametersId.MeteringType_id:
                        prop_num = 155;
                        value = Parameters.MeteringType_Camera;
                        break;

                    case ParametersData.ParametersId.Resolution_id:
                        prop_num = 220;
                        value = Parameters.Resolution_Camera;
                        break;

                    case ParametersData.ParametersId.WhiteBalance_id:
                        prop_num = 270;
                        value = Parameters.WhiteBalance_Camera;
                        break;

                    case ParametersData.ParametersId.Zoom_id:
                        // Zoom blocks here until it finishes, driven by runContFunc.
                        runContFunc(setZoomFromParam());
                        return;

                    case ParametersData.ParametersId.RedEyeComp_id:
                        prop_num = 218;
                        value = Parameters.RedEyeCorr_Camera;
                        break;

                    case ParametersData.ParametersId.RedEyeLamp_id:
                        prop_num = 215;
                        value = Parameters.RedEyeLamp_Camera;
                        break;
                }
                UInt16 responseCode;
                IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
                // Argument layout of a property write: sub-command, property number, value.
                UInt32[] arg = { 130, prop_num, (UInt32)value };
                int res = PtpAction(2, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                    IntPtr.Zero, 0);

                Marshal.FreeHGlobal(responseParams);

                if (res == 0)
                {
                    throw new CamException(string.Format("setParam failed: code - {0}", responseCode));
                }
            }
        }

        /// <summary>
        /// Reads each parameter back from the camera into Parameters, using the same property
        /// numbers setParam writes, then reads zoom, battery and flash power. Any failing read
        /// throws and leaves the remaining fields unread.
        /// </summary>
        public virtual void loadParams()
        {
            Parameters.FlashMode_Camera = readPropety(143);
            Parameters.FocusingZone_Camera = readPropety(6);
            Parameters.ImageQuality_Camera = readPropety(57);
            Parameters.ISOSpeed_Camera = readPropety(149);
            Parameters.MeteringType_Camera = readPropety(155);
            Parameters.Resolution_Camera = readPropety(220);
            Parameters.WhiteBalance_Camera = readPropety(270);
            Parameters.RedEyeCorr_Camera = readPropety(218);
            Parameters.RedEyeLamp_Camera = readPropety(215);
            Parameters.Zoom_Camera = getZoom();
            Parameters.BatteryLevel_Camera = LoadBatteryLevel();

            Parameters.FlashPower_Camera = LoadFlashPower();
        }

        /// <summary>
        /// Reads three values from the battery command: the current sample a, an upper reference b
        /// and a zero reference z. If a is above b, the camera is reported as on DC power.
        /// Otherwise the usable span is b - z, and the zero threshold lies BatteryZeroLevel of the
        /// way up from z. A raw sample below that threshold throws LowBatteryLevelException.
        /// Otherwise the smoothed value is counted in quarter-span steps above the threshold.
        /// </summary>
        protected virtual ParametersData.BatteryLevel LoadBatteryLevel()
        {
            if (supportVBat)
            {
                try
                {
                    var bat = psmGetMany(Const.PSmCmd.PTP_PSM_GetVBat, 3);
                    int a = bat[0], b = bat[1], z = bat[2];
                    if (a > b)
                    {
                        if (prevBatLevel != -2)
                        {
                            Log.DebugFormat("Battery level: {0}", ParametersData.BatteryLevel.DC);
                            prevBatLevel = -2;
                        }
                        return ParametersData.BatteryLevel.DC;
                    }
                    var z2n = (double)(b - z);
                    // Example: z = 1000, b = 2000 and the default 0.2 give a span of 1000 and a
                    // threshold of 1200.
                    var thr = BatteryZeroLevel * z2n + z;
                    if (a < thr)
                    {
                        throw new LowBatteryLevelException();
                    }

                    if (batteryLevel == null)
                        batteryLevel = new EMA(batteryLevelEMALen, a);
                    else
                        batteryLevel.add(a);

                    // Continuing the example: the step is 250, so the first boundary is 1450. An
                    // average of 1800 passes 1450 and 1700 but not 1950, giving level 2; an
                    // average of 1300 gives level 0.
                    var step = z2n / 4;
                    int res = 0;
                    var cmp = thr + step;
                    while (cmp < batteryLevel.Val)
                    {
                        ++res;
                        cmp += step;
                    }
                    if (prevBatLevel != res)
                    {
                        Log.DebugFormat("Battery level: {0} {1}", res, (ParametersData.BatteryLevel)res);
                        prevBatLevel = res;
                    }
                    // The count is cast straight to BatteryLevel, so the enum's numeric values
                    // decide what each step means.
                    return (ParametersData.BatteryLevel)res;
                }
                catch (CamBase.LowBatteryLevelException)
                {
                    // Rethrown so that the general handler below neither swallows it nor disables
                    // voltage reading.
                    throw;
                }
                catch
                {
                    // Any other failure, such as an unsupported command, turns off further
                    // attempts; this call and all later ones return Unknown.
                    supportVBat = false;
                }
            }
            return ParametersData.BatteryLevel.Unknown;
        }

        /// <summary>
        /// Property numbers for flash adjust mode and manual output; virtual so that a model can
        /// supply its own.
        /// </summary>
        protected virtual void GetFlashPowerPropNums(out uint flashAdjustMode, out uint flashManualOutput)
        {
            flashAdjustMode = 121;
            flashManualOutput = 141;
        }

        /// <summary>
        /// Maps the camera's flash state onto a 0-3 scale. Adjust mode 0 gives 0; otherwise manual
        /// output 0, 1 or 2 gives 1, 2 or 3. Any other output value throws.
        /// </summary>
        protected virtual int LoadFlashPower()
        {
            uint flashAdjustMode = 0, flashManualOutput = 0;
            GetFlashPowerPropNums(out flashAdjustMode, out flashManualOutput);
            if (readPropety(flashAdjustMode) == 0)
            {
                return 0;
            }
            else
            {
                int value = readPropety(flashManualOutput);
                switch (value)
                {
                    case 0:
                        return 1;

                    case 1:
                        return 2;

                    case 2:
                        return 3;

                    default:
                        throw new CamException(String.Format("Unknown flashManualOutput value: {0}", value));
                }
            }
        }

        /// <summary>
        /// Inverse of LoadFlashPower. Level 0 sets adjust mode 0, and levels 1 to 3 set mode 1 and
        /// then write the manual output as the level minus one. Values outside 0-3 send nothing.
        /// </summary>
        protected void SetFlashPower()
        {
            uint flashAdjustMode = 0, flashManualOutput = 0;
            GetFlashPowerPropNums(out flashAdjustMode, out flashManualOutput);
            Action<UInt32, UInt32> setProp = (param_id, val) =>
            {
                UInt16 responseCode;
                IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
                UInt32[] arg = { 130, param_id, val };
                int res = PtpAction(2, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                    IntPtr.Zero, 0);

                Marshal.FreeHGlobal(responseParams);
                if (res == 0)
                {
                    throw new CamException(string.Format("SetFlashPower {0} failed: code - {1}",
                        param_id, responseCode));
                }
            };
            Action<UInt32> setManualFlashLevel = (v) =>
            {
                // Manual mode is switched on before the output level is written.
                setProp(flashAdjustMode, 1);
                setProp(flashManualOutput, v);
            };
            switch (Parameters.FlashPower_Camera)
            {
                default:
                    break;
                //Auto
                case 0:
                    setProp(flashAdjustMode, 0);
                    break;
                //Low
                case 1:
                    setManualFlashLevel(0);
                    break;
                //Middle
                case 2:
                    setManualFlashLevel(1);
                    break;
                //Full
                case 3:
                    setManualFlashLevel(2);
                    break;
            }
        }

        /// <summary>
        /// Fraction of the b - z span above z below which a reading counts as empty; models can
        /// override it.
        /// </summary>
        protected virtual double BatteryZeroLevel { get { return 0.2; } }

        /// <summary>
        /// Blocks the calling thread, polling the mode every 100 ms until it reads 1. There is no
        /// timeout, and a failing read throws out of the loop.
        /// </summary>
        public virtual void waitForRec()
        {
            while (psmGet(Const.PSmCmd.PTP_PSM_GetMode) != 1)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads both version strings; until this is called, CamPSmVersion and CamFirmwareVersion
        /// stay null.
        /// </summary>
        public void loadCameraVersionsInfo()
        {
            CamPSmVersion = loadStringCmd(Const.PSmCmd.PTP_PSM_GetPSmVersion);
            CamFirmwareVersion = loadStringCmd(Const.PSmCmd.PTP_PSM_GetCamVersion);
        }

        /// <summary>
        /// Runs a PSM sub-command that returns text and reads the reply as a null-terminated ANSI
        /// string from a 1024-byte buffer.
        /// </summary>
        protected string loadStringCmd(Const.PSmCmd cmd)
        {
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int max_len = 1024;
            IntPtr responseData = Marshal.AllocHGlobal(max_len);
            UInt32[] arg = { (UInt32)cmd };
            int res = PtpAction(1, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                responseData, (uint)max_len);
            Marshal.FreeHGlobal(responseParams);
            string s = Marshal.PtrToStringAnsi(responseData);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("loadStringCmd failed: code - {0}", responseCode));
            }
            else
            {
                return s;
            }
        }

        /// <summary>
        /// Current zoom position, read as a single PSM value.
        /// </summary>
        public virtual int getZoom()
        {
            return psmGet(Const.PSmCmd.PTP_PSM_GetZoom);
        }

        /// <summary>
        /// Shorthand for a command that returns one value.
        /// </summary>
        private int psmGet(Const.PSmCmd cmd)
        {
            return psmGetMany(cmd, 1)[0];
        }

        /// <summary>
        /// Runs a PSM sub-command whose reply is a list of 32-bit values and returns the first
        /// count of them. count must stay at or below 64, the number of values the buffer holds.
        /// </summary>
        private int[] psmGetMany(Const.PSmCmd cmd, int count)
        {
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int max_val_count = 64;
            IntPtr responseData = Marshal.AllocHGlobal(max_val_count * sizeof(UInt32));
            UInt32[] arg = { (UInt32)cmd };
            int res = PtpAction(1, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                responseData, (uint)(max_val_count * sizeof(UInt32)));
            Marshal.FreeHGlobal(responseParams);
            int[] d_buf = new int[count];
            Marshal.Copy(responseData, d_buf, 0, count);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("psmGetMany ({1}) failed: code - {0}", responseCode, cmd));
            }
            else
            {
                return d_buf;
            }
        }

        /// <summary>
        /// Fetches pending camera events with sub-command 149. The first value is a bit set of
        /// event kinds. The second is a bit set of buttons, read only when the button-event bit
        /// 0x10 is set. Results are latched into isShootFinished, isZoomFinished and
        /// isShootPressed; other buttons are only logged.
        /// </summary>
        protected void loadEvents()
        {
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int max_val_count = 64;
            IntPtr responseData = Marshal.AllocHGlobal(max_val_count * sizeof(UInt32));
            UInt32[] arg = { 149 };
            int res = PtpAction(1, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                responseData, (uint)(max_val_count * sizeof(UInt32)));
            Marshal.FreeHGlobal(responseParams);
            int[] d_buf = new int[2];
            Marshal.Copy(responseData, d_buf, 0, 2);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("loadEvents failed: code - {0}", responseCode));
            }
            else
            {
                // Each bit is checked on its own, so one poll can finish a shot and a zoom
                // together.
                if ((d_buf[0] & 0x00000002) > 0)
                {
                    isShootFinished = true;
                }

                if ((d_buf[0] & 0x00000008) > 0)
                {
                    isZoomFinished = true;
                }

                if ((d_buf[0] & 0x00000010) > 0)
                {
                    if ((d_buf[1] & 0x00000001) > 0)
                    {
                        Log.Info("Camera button: LEFT");
                    }
                    if ((d_buf[1] & 0x00000002) > 0)
                    {
                        Log.Info("Camera button: RIGHT");
                    }
                    if ((d_buf[1] & 0x00000004) > 0)
                    {
                        Log.Info("Camera button: UP");
                    }
                    if ((d_buf[1] & 0x00000008) > 0)
                    {
                        Log.Info("Camera button: DOWN");
                    }
                    if ((d_buf[1] & 0x00000010) > 0)
                    {
                        Log.Info("Camera button: SHOOT_HALF");
                    }
                    if ((d_buf[1] & 0x00000020) > 0)
                    {
                        Log.Info("Camera button: SHOOT_FULL");
                        isShootPressed = true;
                    }
                    if ((d_buf[1] & 0x00000040) > 0)
                    {
                        Log.Info("Camera button: ZOOM_IN");
                    }
                    if ((d_buf[1] & 0x00000080) > 0)
                    {
                        Log.Info("Camera button: ZOOM_OUT");
                    }
                    if ((d_buf[1] & 0x00000100) > 0)
                    {
                        Log.Info("Camera button: SET");
                    }
                    if ((d_buf[1] & 0x00000200) > 0)
                    {
                        Log.Info("Camera button: VIDEO");
                    }
                    if ((d_buf[1] & 0x00000400) > 0)
                    {
                        Log.Info("Camera button: MENU");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the latched shoot-button press and clears it, so each press is reported once.
        /// Presses are only seen when something calls loadEvents.
        /// </summary>
        public bool IsShootPressed()
        {
            bool result = isShootPressed;
            isShootPressed = false;
            return result;
        }

        /// <summary>
        /// Asks the camera to refresh exposure and focus; no data comes back.
        /// </summary>
        public void updateAeAf()
        {
            int[] _;
            psmNoDataCommand(Const.PSmCmd.PTP_PSM_UpdateAEAF, out _);
        }

        /// <summary>
        /// Periodic refresh. Polling events here also latches button presses between shots, and
        /// then zoom and battery are read again. LowBatteryLevelException can escape from this
        /// call.
        /// </summary>
        public virtual void updateParams()
        {
            loadEvents();
            Parameters.Zoom_Camera = getZoom();
            Parameters.BatteryLevel_Camera = LoadBatteryLevel();
        }

        /// <summary>
        /// Runs a PSM sub-command with no data phase and hands back the five response parameters.
        /// </summary>
        protected void psmNoDataCommand(Const.PSmCmd cmd, out int[] pars)
        {
            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            UInt32[] arg = { (UInt32)cmd };
            int res = PtpAction(2, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode,
                responseParams, IntPtr.Zero, 0);

            pars = new int[5];
            Marshal.Copy(responseParams, pars, 0, 5);
            Marshal.FreeHGlobal(responseParams);

            if (res == 0)
            {
                throw new CamException(string.Format("psmNoDataCommand action failed: cmd - {0}, code - {1}", cmd, responseCode));
            }
        }

        /// <summary>
        /// Reads one camera property with sub-command 129, passing the trailing 1 as it stands, and
        /// returns the first 32-bit value of the reply.
        /// </summary>
        public int readPropety(UInt32 propId)
        {
            ushort responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int dataLen = 256;
            IntPtr responseData = Marshal.AllocHGlobal(dataLen);
            UInt32[] arg = { 129, propId, 1 };
            int res = PtpAction(1, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode,
                responseParams, responseData, (uint)dataLen);
            Marshal.FreeHGlobal(responseParams);
            int[] d_buf = new int[1];
            Marshal.Copy(responseData, d_buf, 0, 1);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("readPropety failed: propId - {0}, code - {1}", propId,
                    responseCode));
            }
            else
            {
                return d_buf[0];
            }
        }
        /// <summary>
        /// Reads a standard PTP device property with GetDevicePropValue and returns the first four
        /// bytes as an int, whatever the property's own data type.
        /// </summary>
        public int readPTPPropety(UInt32 propId)
        {
            ushort responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int dataLen = 256;
            IntPtr responseData = Marshal.AllocHGlobal(dataLen);
            UInt32[] arg = { propId };
            int res = PtpAction(1, PTP_OC_GetDevicePropValue, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode,
                responseParams, responseData, (uint)dataLen);
            Marshal.FreeHGlobal(responseParams);
            int[] d_buf = new int[1];
            Marshal.Copy(responseData, d_buf, 0, 1);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("readPTPPropety failed: propId - {0}, code - {1}", propId,
                    responseCode));
            }
            else
            {
                return d_buf[0];
            }
        }

        /// <summary>
        /// Drives a coroutine: each yielded time marks when the next step may run. This thread
        /// sleeps in 50 ms steps until then, so a step can start up to about 50 ms late. Exceptions
        /// from the coroutine reach the caller.
        /// </summary>
        public static void runContFunc(IEnumerable<DateTime> f)
        {
            foreach (DateTime dt in f)
            {
                while (DateTime.Now < dt)
                {
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Sends the keyboard and LCD enable commands in that order; if either fails, it throws.
        /// </summary>
        public void debugEnableKeyboard()
        {
            int[] _;
            psmNoDataCommand(Const.PSmCmd.PTP_PSM_EnableKbd, out _);
            psmNoDataCommand(Const.PSmCmd.PTP_PSM_EnableLCD, out _);
        }

        const UInt16 PTP_OC_GetObject = 0x1009;

        public string getCamLog()
        {
            return getCamLogLU();
        }

        /// <summary>
        /// Asks the camera to write its log, then finds the object whose name ends in img_0002.jpg,
        /// checking every handle rather than only the JPEGs from GetFilesList. It reads that object
        /// whole and returns it as ASCII text; the object stays on the camera.
        /// </summary>
        protected string getCamLogLU()
        {
            Log.Debug("getCamLogLU: PTP_PSM_GetCamLog");
            int[] _;
            psmNoDataCommand(Const.PSmCmd.PTP_PSM_GetCamLog, out _);

            Log.Debug("getCamLogLU: GetObjectHandles");
            var handles = GetObjectHandles();
            var info = default(FileInfo);
            var ok = false;
            foreach (var handle in handles)
            {
                var inf = GetObjectInfo(handle);
                // The match ignores case, and the first match in handle order wins.
                if (inf.fileName.EndsWith("img_0002.jpg", true, System.Threading.Thread.CurrentThread.CurrentCulture))
                {
                    info = inf;
                    ok = true;
                    break;
                }
            }

            if (!ok)
            {
                Log.Debug("getCamLogLU: file not found");
                throw new CamException("getCamLog failed");
            }

            UInt16 responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            // The buffer is exactly the size reported by ObjectInfo.
            int maxFileSize = info.fileSize;
            IntPtr responseData = Marshal.AllocHGlobal(maxFileSize);
            UInt32[] arg = { info.handle };
            Log.Debug("getCamLogLU: PTP_OC_GetObject");
            int res = PtpAction(1, PTP_OC_GetObject, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode,
                responseParams, responseData, (uint)maxFileSize);
            Marshal.FreeHGlobal(responseParams);

            if (res == 0)
            {
                Marshal.FreeHGlobal(responseData);
                throw new CamException("getCamLogWIA failed");
            }

            byte[] filedata = new byte[info.fileSize];
            Marshal.Copy(responseData, filedata, 0, info.fileSize);
            Marshal.FreeHGlobal(responseData);

            return System.Text.Encoding.ASCII.GetString(filedata);
        }

        /// <summary>
        /// Ends the PTP session that OpenSession opened.
        /// </summary>
        public void closeSession()
        {
            Log.Debug("close session");
            ptpDeviceLU.closesession();
        }
        /// <summary>
        /// Errors on close are ignored, so shutdown carries on.
        /// </summary>
        public void closeDevice()
        {
            Log.Debug("close device");
            try{usbDevice.Close();}catch{}
        }
        /// <summary>
        /// Single path to the device for every transaction. Every call here that passes a reply
        /// buffer uses action type 1, and every call that passes none uses 2. Every caller treats a
        /// return of 0 as failure and reports responseCode in the exception.
        /// </summary>
        protected int PtpAction(int actType, UInt16 opCode, UInt32[] parms, UInt32 numParms, Byte[] writeData,
            UInt32 writeDataLength, out UInt16 responseCode, IntPtr responseParams, IntPtr responseData,
            UInt32 responseDataLen)
        {
            return ptpDeviceLU.PtpAction(actType, opCode, parms, numParms, writeData,
                                         writeDataLength, out responseCode, responseParams, responseData, responseDataLen);
        }

        /// <summary>
        /// Both start at UInt32.MaxValue, so the first fetched size always differs and gets logged.
        /// </summary>
        UInt32 prev_preview_width = UInt32.MaxValue;
        UInt32 prev_preview_height = UInt32.MaxValue;

        /// <summary>
        /// True only if the USB registry entry is alive and the camera list still reports this
        /// camera's ID.
        /// </summary>
        public bool isAlive()
        {
            return usbDevice.UsbRegistryInfo.IsAlive && CameraList.IsCamConnected(this.cameraInfo.ID);
        }

        /// <summary>
        /// Fetches the video settings with sub-command 11 and marshals the reply into
        /// VideoSettings; the 2048-byte buffer must be larger than that structure.
        /// </summary>
        protected VideoSettings getVideoSettings()
        {
            ushort responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            int maxDataLen = 2048;
            IntPtr responseData = Marshal.AllocHGlobal(maxDataLen);
            UInt32[] arg = { PTP_OC_GetVideoSettings };
            int res = PtpAction(1, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                responseData, (uint)maxDataLen);
            Marshal.FreeHGlobal(responseParams);
            VideoSettings videoSettings = (VideoSettings) Marshal.PtrToStructure(responseData,
                typeof (VideoSettings));
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("getVideoSettings failed: code - {0}", responseCode));
            }

            return videoSettings;
        }

        /// <summary>
        /// Returns one packed live frame. Settings are fetched again when none are cached or the
        /// cache is more than 3 seconds old, so a change of preview size is picked up within about
        /// 3 seconds, and the new size is logged.
        /// </summary>
        public byte[] getRawLivePreview()
        {
            if (videoSettings == null ||
                (DateTime.Now - prevVideoSettingsUpdate) > TimeSpan.FromSeconds(3))
            {
                videoSettings = getVideoSettings();
                prevVideoSettingsUpdate = DateTime.Now;

                if ((videoSettings.live_image_width != prev_preview_width) ||
                    (videoSettings.live_image_height != prev_preview_height))
                {
                    prev_preview_width = videoSettings.live_image_width;
                    prev_preview_height = videoSettings.live_image_height;
                    Log.InfoFormat("VideoSettings: {0} {1}", prev_preview_width, prev_preview_height);
                }
            }

            ushort responseCode;
            IntPtr responseParams = Marshal.AllocHGlobal(5 * sizeof(UInt32));
            // A raw frame is 1.5 bytes per pixel (6 bytes per 4 pixels), rows as wide as the buffer
            // width. Example: 720x240 gives 259200 bytes; 256 extra bytes are reserved for any data
            // the camera sends beyond that.
            uint dataLen = videoSettings.live_image_buffer_width * videoSettings.live_image_height * 6 / 4;
            uint maxDataLen = dataLen + 256;
            IntPtr responseData = Marshal.AllocHGlobal((Int32)maxDataLen);
            // Sub-command 1, then the live-preview selector, then the expected byte count.
            UInt32[] arg = { 1, PTP_OC_GetLivePreview, dataLen };
            int res = PtpAction(1, PTP_OC_PSM, arg, Convert.ToUInt32(arg.Length), null, 0, out responseCode, responseParams,
                responseData, maxDataLen);
            Marshal.FreeHGlobal(responseParams);

            // Only dataLen bytes are kept; the 256 spare bytes are dropped.
            byte[] d_buf = new byte[dataLen];
            Marshal.Copy(responseData, d_buf, 0, (Int32)dataLen);
            Marshal.FreeHGlobal(responseData);

            if (res == 0)
            {
                throw new CamException(string.Format("getRawLivePreview failed: code - {0}", responseCode));
            }
            else
            {
                return d_buf;
            }
        }

        /// <summary>
        /// Clamps to 0..255: for example, 300 gives 255 and -5 gives 0.
        /// </summary>
        protected byte clip(int x)
        {
            if (x > 255)
            {
                x = 255;
            }
            if (x < 0)
            {
                x = 0;
            }
            return (byte)x;
        }

        /// <summary>
        /// Converts one pixel with fixed-point arithmetic scaled by 4096. Y is shifted up 12 bits,
        /// the chroma products are added, 2048 is added to round to nearest, and the sum is shifted
        /// back. U and V arrive as bytes and are cast to sbyte, so 200 means -56. Example: y = 128
        /// with u = v = 0 gives 128 on all three channels. Output order is blue, green, red, the
        /// byte order of a 24-bit GDI+ bitmap.
        /// </summary>
        protected unsafe void yuvToRgb(UInt32 y, int u, int v, byte* p)
        {
            int scaledY = (int)y << 12;
            u = (sbyte)u;
            v = (sbyte)v;
            *p++ = clip((scaledY + (u * 7258) + 2048) >> 12); // blue
            *p++ = clip((scaledY - (u * 1411) - (v * 2925) + 2048) >> 12); // green
            *p++ = clip((scaledY + (v * 5743) + 2048) >> 12); // red
        }

        /// <summary>
        /// Unpacks a frame from getRawLivePreview using the cached videoSettings, so both must
        /// refer to the same settings. Each 6-byte group holds U at 0, V at 2 and four luma bytes
        /// at 1, 3, 4 and 5 for four adjacent pixels that share that chroma. The result is then
        /// scaled to a 4:3 bitmap.
        /// </summary>
        public virtual unsafe Bitmap convertRawLivePreview(byte[] screen_buffer, float pic_size_factor)
        {
            VideoSettings vs = videoSettings;
            Bitmap screen_bitmap = new Bitmap((int)vs.live_image_width, (int)vs.live_image_height,
                PixelFormat.Format24bppRgb);
            Rectangle rect = new Rectangle(0, 0, screen_bitmap.Width, screen_bitmap.Height);
            BitmapData bitmapData = screen_bitmap.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            byte* pScan0 = (byte*)bitmapData.Scan0.ToPointer();
            int width = screen_bitmap.Width;
            int height = screen_bitmap.Height;
            // Read position in the buffer; it runs on across rows without resetting.
            int p = 0;
            for (int i = 0; i < height; i++)
            {
                byte* pMap = pScan0 + (i * bitmapData.Stride);
                int x = 0;
                // Each row walks the full buffer width, 4 pixels per group, so p advances by the
                // buffer width times 6/4 per row. Pixels past the visible width are skipped, but
                // their bytes are still consumed.
                for (int j = 0; j < vs.live_image_buffer_width; j += 4)
                {
                    if (x < width)
                        yuvToRgb(screen_buffer[p + 1], screen_buffer[p + 0], screen_buffer[p + 2], pMap + x * 3);
                    x++;
                    if (x < width)
                        yuvToRgb(screen_buffer[p + 3], screen_buffer[p + 0], screen_buffer[p + 2], pMap + x * 3);
                    x++;
                    if (x < width)
                        yuvToRgb(screen_buffer[p + 4], screen_buffer[p + 0], screen_buffer[p + 2], pMap + x * 3);
                    x++;
                    if (x < width)
                        yuvToRgb(screen_buffer[p + 5], screen_buffer[p + 0], screen_buffer[p + 2], pMap + x * 3);
                    x++;
                    p += 6;
                }
            }

            screen_bitmap.UnlockBits(bitmapData);
            // The output size follows bitmap_height, not the live size. For bitmap_height 240 and
            // a factor of 1.5, the width rounds 479.99999 to 480 and the height is 360.
            int dstWidth = (int)Math.Round(vs.bitmap_height * 1.33333333 * pic_size_factor);
            int dstHeight = (int)(vs.bitmap_height * pic_size_factor);
            Bitmap resized_bitmap = new Bitmap(dstWidth, dstHeight, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(resized_bitmap))
            {
                g.DrawImage(screen_bitmap, 0, 0, resized_bitmap.Width, resized_bitmap.Height);
            }
            // The intermediate bitmap is disposed, and the caller owns the returned one.
            screen_bitmap.Dispose();
            return resized_bitmap;
        }
    }
}
