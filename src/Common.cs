/*
 * Declares the data passed to and from native camera libraries, plus the delegate signatures for
 * frame, event and camera-list callbacks.
 */
using System;
using System.Xml.Serialization;
using YvSerializable;

namespace YvCameras
{
  public struct GrabInfo
  {
    public UInt32 flow;
    public Int64 trigger_time;
    public Int64 start_time;
    public Int64 stop_time;
    /// <summary>
    /// Raw pointer into frame memory, so reading it needs an unsafe context.
    /// </summary>
    public unsafe Byte* data;
  }
  public struct FrameInfo
  {
    public bool Using;
    public UInt32 Flow; //相机产生
    public int COMImageFlow; //程序内部产生
    public Int64 EventTime;
    public Int64 ImageTime;
    public Int64 CheckFlow;
    public Byte[] Data;
  }
  public struct EventInfo
  {
    public int flow; // 事件流水
    public Int64 trigger_time; // 事件发生时间，需要配合计数器，这样才有意义
  }
  //Delegate
  public delegate void ON_CAMERAS_CHANGED();
  public delegate void ON_IMAGE(GrabInfo info);
  public delegate void ON_EVENT(EventInfo info);
}
