/*
 * Wraps the native YvAvt.dll camera library as a Camera subclass. The static Init checks that the
 * library sits beside the application and that avtapi.dll loads, then calls InitPylon.
 * CamerasManager takes that result as the number of cameras and reads each one's serial with
 * GetSerial. Each instance forwards the base class's abstract I-methods to the matching native
 * export with its handle, and Camera calls them only once IInit has returned a nonzero handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace YvCameras
{
    public class Avt : Camera
    {
        /// <summary>
        /// Looked for beside the application, where DllImport finds it.
        /// </summary>
        private const string m_dll = "YvAvt.dll";
        /// <summary>
        /// Set only by Init, and false if Init never ran or the file was missing, which makes Free
        /// skip FreePylon. It records just the file check, so a present file with a failed
        /// avtapi.dll load still leaves it true.
        /// </summary>
        private static bool m_exist_dll = false;

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitPylon(ON_CAMERAS_CHANGED detected);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreePylon();

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetSerial(int idx_cam);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint InitCamera(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCamera(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCameraWidth(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCameraHeight(uint handle);

        /// <summary>
        /// Under default marshaling a bool return is read as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CameraStart(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CameraStop(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ContinuousShot(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OneShot(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetExposure(uint handle, int exposure);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetGain(uint handle, int gain);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool SetDelay(uint handle, int delay);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetCallback(uint handle, ON_IMAGE on_image);
        public Avt()
            : base()
        {
            // The base defaults are 400 and 600, so both setters see new values and store them.
            // Because handle is still 0, SetExposure and SetGain only record them for the later
            // InitCamera call.
            Exposure = 800;
            Gain = 300;
        }
        public static int Init(ON_CAMERAS_CHANGED detected)
        {
            m_exist_dll = File.Exists(Path.Combine(AppContext.BaseDirectory, m_dll));
            // The || short-circuits, so avtapi.dll is never loaded when YvAvt.dll is missing.
            // Returning 0 makes CamerasManager add no Avt cameras.
            if (!m_exist_dll || LoadLibrary("avtapi.dll") == IntPtr.Zero)
            {
                return 0;
            }
            // The native count is returned unchanged, and callers treat it as the number of valid
            // GetSerial indices.
            return InitPylon(detected);
        }
        public static void Free()
        {
            if (m_exist_dll == true)
            {
                FreePylon();
            }
        }

        public override uint IInit(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event)
        {
            // Called by Camera.Init, which stores the result as handle; 0 means the camera did not
            // open.
            return InitCamera(serial, view, exposure, gain, delay, on_image, on_event);
        }

        public override void IFree()
        {
            FreeCamera(handle);
        }

        public override int IGetWidth()
        {
            return GetCameraWidth(handle);
        }

        public override int IGetHeight()
        {
            return GetCameraHeight(handle);
        }

        public override bool IStart()
        {
            return CameraStart(handle);
        }

        public override void IStop()
        {
            CameraStop(handle);
        }

        public override bool IContinuousShot()
        {
            return ContinuousShot(handle);
        }

        public override bool IOneShot()
        {
            return OneShot(handle);
        }

        public override bool ISetExposure(int exposure)
        {
            return SetExposure(handle, exposure);
        }

        public override bool ISetGain(int gain)
        {
            return SetGain(handle, gain);
        }
        public override bool ISetDelay(int delay)
        {
            return SetDelay(handle, delay);
        }

        public override void ISetCallback(ON_IMAGE on_image)
        {
            SetCallback(handle, on_image);
        }
    }
}
