/*
 * Exposes a second native camera library to the Camera base class through P/Invoke, with the same
 * shape as its sibling class but a different wrapper DLL, runtime library and defaults. Init
 * checks for the wrapper file, loads the runtime library, and calls InitPylon only if that load
 * returns a non-zero module. Every override then forwards the inherited handle to the matching
 * cdecl export. Free calls FreePylon only if Init saw the file.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace YvCameras
{
  public class Sony:Camera
  {
    /// <summary>
    /// Names the library for each import below and is the file Init checks for before any native
    /// call.
    /// </summary>
    const string m_dll = "YvSony.dll";
    /// <summary>
    /// False until Init finds the file. Free relies on it, so calling Free without Init does
    /// nothing.
    /// </summary>
    static bool m_exist_dll;
    [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern int InitPylon(ON_CAMERAS_CHANGED detected);
    [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern void FreePylon();
    //相机API
    [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint GetSerial(int idx_cam);
    /// <summary>
    /// The uint result is the per-camera handle used by every later override. The callbacks are
    /// marshalled to native code, so the caller must keep the delegates alive until the camera is
    /// freed.
    /// </summary>
    [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint InitCamera(uint serial, int view,int exposure,int gain,int delay, ON_IMAGE on_image, ON_EVENT on_event);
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
    //构造
    public Sony()
      : base()
    {
      // Defaults here are 400 exposure and 600 gain, written through members inherited from
      // Camera.
      Exposure = 400;
      Gain = 600;
    }
    // 静态函数
    public static int Init(ON_CAMERAS_CHANGED detected)
    {
      //检测是否存在Pylon运行库
      m_exist_dll = File.Exists(Path.Combine(AppContext.BaseDirectory, m_dll));
      // A missing DLL returns 0 before any P/Invoke call, which avoids a DllNotFoundException on
      // the first import.
      if (!m_exist_dll)
        return 0;

      // InitPylon runs only when this load succeeds; otherwise Init returns 0 and the module value
      // is dropped.
      IntPtr module = LoadLibrary("PylonBase_MD_VC100.DLL");

      if (module != IntPtr.Zero)
        return InitPylon(detected);
      return 0;
    }
    public static void Free()
    {
      // Guarded by the file check only, not by whether InitPylon succeeded.
      if (m_exist_dll)
        FreePylon();
    }
    //继承的虚拟函数
    public override uint IInit(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event)
    {
      // Takes the serial and settings at once and returns the handle; it does not read the
      // inherited Exposure or Gain itself.
      return InitCamera(serial, view, exposure, gain, delay, on_image, on_event);
    }

    public override void IFree()
    {
      FreeCamera(handle);
    }

    public override int IGetWidth()
    {
      // The size comes from the native side per handle and is not cached here.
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

    public override
    bool ISetExposure(int exposure)
    {
      // Returns whether the native library accepted the value, with no range check on the managed
      // side.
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
      // Swaps the image delegate for this handle; the previous one is simply replaced.
      SetCallback(handle, on_image);
    }
  }
}
