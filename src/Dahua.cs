/*
 * Adapts the native YvDahua.dll to the Camera base class. Init reports how many cameras the
 * library found, or 0 when the file is not beside the application. CamerasManager turns each index
 * into a serial and a Dahua instance. Each override passes the instance's handle to the native
 * export of the same role, and Camera reaches them only with a nonzero handle.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace YvCameras
{
    public class Dahua : Camera
    {
        private const string m_dll = "YvDahua.dll";
        /// <summary>
        /// False until Init finds the library file. Free checks it, so FreePylon is never called
        /// when the library was not found.
        /// </summary>
        private static bool m_exist_dll = false;


        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitPylon(ON_CAMERAS_CHANGED detected);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreePylon();

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetSerial(int idx_cam);

        /// <summary>
        /// view, exposure, gain and delay come from Camera.Init, and the returned handle is 0 when
        /// the camera could not be opened.
        /// </summary>
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint InitCamera(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreeCamera(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCameraWidth(uint handle);

        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCameraHeight(uint handle);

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
        public Dahua()
            : base()
        {
            // These match the base defaults of 400 and 600, so the setters return early and leave
            // the fields unchanged.
            Exposure = 400;
            Gain = 600;
        }
        public static int Init(ON_CAMERAS_CHANGED detected)
        {
            m_exist_dll = File.Exists(Path.Combine(AppContext.BaseDirectory, m_dll));
            // Returning 0 here leaves the registry without Dahua cameras and keeps the native
            // library from being loaded.
            if (!m_exist_dll)
            {
                return 0;
            }
            return InitPylon(detected);
        }
        public static void Free()
        {
            if (m_exist_dll == true)
            {
                // This is only the library-wide teardown. Each camera is torn down through
                // Camera.Free and FreeCamera.
                FreePylon();
            }
        }

        public override uint IInit(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event)
        {
            return InitCamera(serial, view, exposure, gain, delay, on_image, on_event);
        }

        public override void IFree()
        {
            // handle is still set here, and Camera.Free clears it only after this returns.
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
            // The native bool is returned, but Camera.SetExposure discards it.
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
            // Replaces the image callback on the open camera. Camera.Init takes this path when
            // asked to open a camera that already has a handle.
            SetCallback(handle,on_image);
        }
    }
}
