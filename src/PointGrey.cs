/*
 * Adapts a native camera library, loaded through P/Invoke, to the Camera base class. The static
 * Init must run before any instance method. It records whether the wrapper DLL sits in the
 * application folder, loads a second runtime library, and only then calls InitPylon with the
 * camera-change callback. Each instance override forwards to one cdecl export, passing the
 * inherited handle. Free releases the native side only if the DLL file was found.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace YvCameras
{
  public class PointGrey:Camera
  {
    /// <summary>
    /// Shared by every DllImport below, and also the file name Init looks for in
    /// AppContext.BaseDirectory.
    /// </summary>
    private const string m_dll = "YvPointGrey.dll";
    /// <summary>
    /// Set only by Init and read by Free; it stays false if Init is never called, so FreePylon is
    /// then skipped.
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
    /// Returns the handle the instance methods later pass back. Both delegates go to unmanaged
    /// code, so they must stay referenced on the managed side while the camera can still call them.
    /// </summary>
    [DllImport(m_dll, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint InitCamera(uint serial, int view, int exposure,int gain,int delay, ON_IMAGE on_image, ON_EVENT on_event);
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
    public PointGrey()
      : base()
    {
      // Defaults for this class, 800 exposure and 300 gain, set through inherited members.
      Exposure = 800;
      Gain = 300;
    }
    // 静态函数
    public static int Init(ON_CAMERAS_CHANGED detected)
    {
      //检测是否存在相机运行的dll
      m_exist_dll = File.Exists(Path.Combine(AppContext.BaseDirectory, m_dll));
      // Returns 0 without touching native code, so a missing DLL gives the same result as a failed
      // library load or a native 0.
      if (!m_exist_dll)
        return 0;

      // The library has to load before InitPylon is called; the module handle is neither kept nor
      // released here.
      IntPtr module = LoadLibrary("PGRFLYCAPTURE.DLL");
      if (module != IntPtr.Zero)
        return InitPylon(detected);
      return 0;

    }
    public static void Free()
    {
      // The flag records only that the file exists, so this also runs when the library load in
      // Init returned zero and InitPylon was skipped.
      if (m_exist_dll)
        FreePylon();
    }
    //继承的虚拟函数
    public override uint IInit(uint serial, int view, int exposure, int gain, int delay, ON_IMAGE on_image, ON_EVENT on_event)
    {
      // Uses the serial rather than handle; the uint it returns is the new handle for that camera.
      return InitCamera(serial, view, exposure, gain, delay, on_image, on_event);
    }

    public override void IFree()
    {
      // Releases the native camera behind handle; the handle value is not cleared here.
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

    public override
    bool ISetExposure(int exposure)
    {
      // The bool comes straight from the native call; no managed Exposure value is updated.
      return SetExposure(handle, exposure);
    }

    public override bool ISetGain(int gain)
    {
      return SetGain(handle,gain);
    }

    public override bool ISetDelay(int delay)
    {
      return SetDelay(handle,delay);
    }

    public override void ISetCallback(ON_IMAGE on_image)
    {
      // Replaces the image callback on an existing handle, with the same delegate-lifetime rule as
      // InitCamera.
      SetCallback(handle, on_image);
    }
  }
}
