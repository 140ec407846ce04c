/*
 * Adapts a virtual camera library to the Camera base class through P/Invoke. InitVirtualCamera
 * checks that the DLL sits in the application folder and passes a count and the camera-change
 * callback straight to the native Init. No extra runtime library is loaded first, unlike the other
 * Camera subclasses. Instance overrides forward the inherited handle to the matching exports,
 * while exposure, gain and delay are accepted without any native call.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace YvCameras
{
    public class VirtualCamera:Camera
    {
        /// <summary>
        /// Used both as the import name and as the file checked in AppContext.BaseDirectory.
        /// </summary>
        private const string m_dll = "VirtualCamera.dll";
        /// <summary>
        /// Written by InitVirtualCamera and read by FreeVirtualCamera so that Free is skipped when
        /// the file was absent.
        /// </summary>
        static bool m_exist_dll;
        /// <summary>
        /// Public like Free below, so calling either one directly skips the file check done by the
        /// wrappers.
        /// </summary>
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Init(int count, ON_CAMERAS_CHANGED detected);
        /// <summary>
        /// The exit flag is forwarded unchanged from FreeVirtualCamera; its effect is decided
        /// natively.
        /// </summary>
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Free(bool exit);
        //相机API
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetSerial(int idx_cam);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern uint CameraInit(uint serial, int view,int exposure, int gain,int delay, ON_IMAGE on_image, ON_EVENT on_event);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CameraFree(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetWidth(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetHeight(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool Start(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Stop(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ContinuousShot(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool OneShot(uint handle);
        [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetCallback(uint handle, ON_IMAGE on_image);
        
        //构造
        public VirtualCamera()
            : base()
        {
        }
        // 静态函数
        public static int InitVirtualCamera(int count, ON_CAMERAS_CHANGED detected)
        {
            //检测是否存在虚拟相机运行的dll
            m_exist_dll = File.Exists(Path.Combine(AppContext.BaseDirectory, m_dll));
            // Returns 0 with no native call when the DLL is missing, the same value the native
            // Init could return.
            if (!m_exist_dll)
                return 0;

            // Unlike the sibling classes, this calls native code whenever the file exists, with no
            // library pre-load.
            return Init(count,detected);
        }
        public static void FreeVirtualCamera(bool exit)
        {
            // Does nothing unless InitVirtualCamera found the file earlier.
            if (m_exist_dll)
                Free(exit);
        }
        //继承的虚拟函数
        public override uint IInit(uint serial, int view, int exposure,int gain,int delay, ON_IMAGE on_image, ON_EVENT on_event)
        {
            // Forwards all settings to the native CameraInit and returns the handle the other
            // overrides use.
            return CameraInit(serial, view,exposure,gain,delay, on_image, on_event);
        }

        public override void IFree()
        {
            CameraFree(handle);
        }

        public override int IGetWidth()
        {
            return GetWidth(handle);
        }

        public override int IGetHeight()
        {
            return GetHeight(handle);
        }

        public override bool IStart()
        {
            return Start(handle);
        }

        public override void IStop()
        {
            Stop(handle);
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
            // Always reports success without calling native code; there is no native setter, so
            // the value is dropped. Gain and delay below behave the same way.
            return true;
        }

        public override bool ISetGain(int gain)
        {
            return true;
        }

        public override bool ISetDelay(int delay)
        {
            return true;
        }

        public override void ISetCallback(ON_IMAGE on_image)
        {
            // Replaces the native image callback for this handle, so the delegate must stay
            // referenced while frames can arrive.
            SetCallback(handle, on_image);
        }
    }
}
