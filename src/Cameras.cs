/*
 * Declares one CamBase subclass per model name, and every class has the same shape. A constructor
 * hands the CameraInfo and ParametersData unchanged to CamBase. A static InitLocParams returns a
 * new ParametersData built with its default constructor. No class overrides anything, so every
 * behaviour of these cameras comes from CamBase. The only thing telling the models apart is the
 * type itself.
 */
using Mars.quariVia.Ps.Camera.Sys;

namespace Mars.quariVia.Ps.Camera
{
    public class A495 : CamBase
    {
        /// <summary>
        /// Holds no state of its own: both arguments go straight to the CamBase constructor, so all
        /// per-camera state lives there.
        /// </summary>
        public A495(CameraInfo info, ParametersData pd) : base(info, pd) { }

        /// <summary>
        /// Being static, this hides rather than overrides any CamBase member of the same name, and
        /// it is reached only by naming the A495 type (or through reflection). Each call builds a
        /// new object, so two cameras never share one parameter set through this method.
        /// </summary>
        public static ParametersData InitLocParams()
        {
            // With the default constructor, every int setting starts at 0 and BatteryLevel_Camera
            // at Unknown. A model that needs other starting values would have to set them on this
            // object before returning it.
            return new ParametersData();
        }
    }

    public class SX130 : CamBase
    {
        public SX130(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class A800 : CamBase
    {
        public A800(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX150 : CamBase
    {
        public SX150(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class A2200 : CamBase
    {
        public A2200(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX40 : CamBase
    {
        public SX40(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class A810 : CamBase
    {
        public A810(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class A4000 : CamBase
    {
        public A4000(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX160 : CamBase
    {
        public SX160(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX500 : CamBase
    {
        public SX500(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class A1400 : CamBase
    {
        public A1400(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX170 : CamBase
    {
        public SX170(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX510 : CamBase
    {
        public SX510(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class G15 : CamBase
    {
        public G15(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS145 : CamBase
    {
        public IXUS145(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX400 : CamBase
    {
        public SX400(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX520 : CamBase
    {
        public SX520(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS160 : CamBase
    {
        public IXUS160(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX410 : CamBase
    {
        public SX410(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS170 : CamBase
    {
        public IXUS170(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX420 : CamBase
    {
        public SX420(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS175 : CamBase
    {
        public IXUS175(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS180 : CamBase
    {
        public IXUS180(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS185 : CamBase
    {
        public IXUS185(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class IXUS190 : CamBase
    {
        public IXUS190(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }

    public class SX430 : CamBase
    {
        public SX430(CameraInfo info, ParametersData pd) : base(info, pd) { }

        public static ParametersData InitLocParams()
        {
            return new ParametersData();
        }
    }
}
