/*
 * Defines the base every camera type derives from. The public wrappers hold the state and guard
 * each device call, and each vendor fills in the abstract I-methods with native calls. A nonzero
 * handle, set by Init from IInit and cleared by Free, decides whether settings are only stored or
 * also sent to the device. Exposure, Gain and Delay can be set before Init, and their values are
 * then passed to IInit. XML serialization leaves out handle but keeps the settings and the size
 * fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
namespace YvCameras
{
    [Serializable]
    public abstract class Camera
    {
        /// <summary>
        /// Declared here so derived types such as Avt can load a helper module before their own
        /// library is used.
        /// </summary>
        [DllImport("Kernel32.dll")]
        public extern static IntPtr LoadLibrary(string lpFileName);  
        [DllImport("kernel32.dll",SetLastError=true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        public int View { get; set; }
        public uint Serial { get; set; }
        /// <summary>
        /// A placeholder size until Init replaces it with the device's width and height, or with 0
        /// when no handle was obtained.
        /// </summary>
        public int Width =640;
        public int Height = 480;
        private int m_exposure = 400;
        private int m_gain = 600;
        private int m_delay = 0;
        [XmlIgnore]
        public uint handle=0;

        public abstract uint IInit(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event);
        public abstract void IFree();
        public abstract int IGetWidth();
        public abstract int IGetHeight();
        public abstract bool IStart();
        public abstract void IStop();
        public abstract bool IContinuousShot();
        public abstract bool IOneShot();
        public abstract bool ISetExposure(int exposure);
        public abstract bool ISetGain(int gain);
        public abstract bool ISetDelay(int delay);
        public abstract void ISetCallback(ON_IMAGE on_image);

        public Camera()
        { }
        public bool Init(int view,uint serial,int exposure,int gain,int delay, ON_IMAGE on_image,ON_EVENT on_event)
        {
            // Settings are stored before the camera opens so that IInit receives them. If a handle
            // already exists, each setter also pushes the new value to the device.
            Exposure = exposure;
            Gain = gain;
            Delay = delay;
            return Init(view,serial,on_image,on_event);
        }

        public bool Init(int view, uint serial, ON_IMAGE on_image, ON_EVENT on_event)
        {
            // An already open camera is not reopened. Only the image callback is replaced, and
            // on_event and serial are ignored.
            if (handle != 0)
            {
                SetCallback(on_image);
                return true;
            }
            handle = IInit(serial, view, Exposure, Gain, Delay,on_image,on_event);
            Serial = serial;
            // handle must be set first, because GetWidth and GetHeight return 0 without one; a
            // failed IInit leaves Width and Height at 0.
            Width = GetWidth();
            Height = GetHeight();
            return handle != 0;
        }
        public void Free()
        {
            if (handle != 0)
            {
                IFree();
                handle = 0;
            }
        }

        public int GetWidth()
        {
            if (handle != 0)
            {
                return IGetWidth();
            }
            return 0;
        }
        public int GetHeight()
        {
            if (handle != 0)
            {
                return IGetHeight();
            }
            return 0;
        }
        public bool Start()
        {
            if (handle == 0)
            {
                return false;
            }
            return IStart();
        }
        public void Stop()
        {
            if (handle != 0)
            {
                IStop();
            }
        }
        public bool ContinuousShot()
        {
            if (handle == 0)
            {
                return false;
            }
            return IContinuousShot();
        }
        public bool OneShot()
        {
            if (handle == 0)
            {
                return false;
            }
            return IOneShot();
        }
        public void SetExposure(int exposure)
        {
            Exposure = exposure;
            if (handle != 0)
            {
                // The device's bool result is discarded, and without a handle the value waits for
                // the next IInit.
                ISetExposure(Exposure);
            }
        }
        public void SetGain(int gain)
        {
            Gain = gain;
            if (handle != 0)
            {
                ISetGain(Gain);
            }
        }
        public void SetDelay(int delay)
        {
            Delay = delay;
            if (handle != 0)
            {
                ISetDelay(Delay);
            }
        }
        public void SetCallback(ON_IMAGE on_image)
        {
            // Without a handle the callback is dropped, not kept for later.
            if (handle != 0)
            {
                ISetCallback( on_image);
            }
        }

        public int Exposure
        {
            get { return m_exposure; }
            set
            {
                if (value == m_exposure)
                {
                    return;
                }
                m_exposure = value;
                // SetExposure assigns Exposure again, which stops at the equality check because
                // m_exposure already holds the value, then sends it to the device if the camera is
                // open. For example, setting 500 over 400 stores 500 and calls ISetExposure(500)
                // once.
                SetExposure(Exposure);
            }
        }
        public int Gain
        {
            get { return m_gain; }
            set
            {
                if (value == m_gain)
                {
                    return;
                }
                m_gain = value;
                SetGain(Gain);
            }
        }
        public int Delay
        {
            get { return m_delay; }
            set
            {
                if (value == m_delay)
                {
                    return;
                }
                m_delay = value;
                SetDelay(Delay);
            }
        }
    }
}
