/*
 * Holds one camera's settings as plain int properties plus a battery level; ParametersId names
 * which setting a call works on.
 */
namespace Mars.quariVia.Ps.Camera
{
    public class ParametersData
    {
        public enum ParametersId
        {
            FlashMode_id,
            FocusingZone_id,
            ImageQuality_id,
            ISOSpeed_id,
            MeteringType_id,
            Resolution_id,
            WhiteBalance_id,
            Zoom_id,
            RedEyeComp_id,
            RedEyeLamp_id,
            FlashPower_id
        }

        /// <summary>
        /// Empty through Full are fixed at 0 to 4. DC and Unknown follow by enum rules as 5 and 6,
        /// so only 0 to 4 form a scale.
        /// </summary>
        public enum BatteryLevel
        {
            Empty = 0,
            Low = 1,
            Middle = 2,
            High = 3,
            Full = 4,
            DC,
            Unknown
        }

        public int FlashMode_Camera { get; set; }
        public int FocusingZone_Camera { get; set; }
        public int ImageQuality_Camera { get; set; }
        public int ISOSpeed_Camera { get; set; }
        public int MeteringType_Camera { get; set; }
        public int Resolution_Camera { get; set; }
        public int WhiteBalance_Camera { get; set; }
        public int RedEyeCorr_Camera { get; set; }
        public int RedEyeLamp_Camera { get; set; }
        public int Zoom_Camera { get; set; }
        public int FlashPower_Camera { get; set; }
        public BatteryLevel BatteryLevel_Camera { get; set; }

        /// <summary>
        /// A new object starts with every int setting at 0. The battery starts at Unknown rather
        /// than at Empty, which is also 0, so an unread level is not mistaken for an empty battery.
        /// </summary>
        public ParametersData()
        {
            BatteryLevel_Camera = BatteryLevel.Unknown;
        }
    }
}
