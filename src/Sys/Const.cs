/*
 * Gives the ten PSm command codes, 200 through 209 with no gaps. They are typed uint, the size of
 * a PTP parameter, so each can go straight into a command's parameter list.
 */
namespace Mars.quariVia.Ps.Camera.Sys
{
    public static class Const
    {
        /// <summary>
        /// First parameter of the PSm operation 0x9999.
        /// </summary>
        public enum PSmCmd : uint
        {
            PTP_PSM_GetPSmVersion = 200,
            PTP_PSM_GetCamVersion = 201,
            PTP_PSM_GetMode = 202,
            PTP_PSM_GetZoom = 203,
            PTP_PSM_GetVBat = 204,
            PTP_PSM_Shoot = 205,
            PTP_PSM_GetCamLog = 206,
            PTP_PSM_UpdateAEAF = 207,
            PTP_PSM_EnableKbd = 208,
            PTP_PSM_EnableLCD = 209
        }
    }
}
