/*
 * Keeps a static registry of detected cameras keyed by serial and hands out opened cameras by view
 * index. The configuration, loaded on first use, picks one vendor. InitPylon dispatches to a
 * per-vendor routine that gets the vendor's count, reads each serial by index and adds a new
 * instance. CetCamera maps a view to a serial through the configured Serials array and opens that
 * camera on demand. CheckConfig compares configured serials with detected ones, Refresh rebuilds
 * the registry, and Free releases the vendor library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace YvCameras
{
    public class CamerasManager
    {
        private static Dictionary<uint, Camera> m_cameras = new Dictionary<uint, Camera>();
        /// <summary>
        /// A delegate passed to native code must stay reachable while that code may call it, and
        /// this static field keeps it alive. Detected itself does nothing.
        /// </summary>
        private static ON_CAMERAS_CHANGED camera_detected = Detected;
        private static CamerasConfig m_config = CamerasConfig.Load();

        public static int Count
        {
            get
            {
                // Counts configured serials, not detected cameras, and a missing Serials list
                // counts as 0.
                if(m_config.Serials==null)
                {
                    return 0;
                }
                return m_config.Serials.Length;
            }
        }

        public static void InitStations(ref int[]stations)
        {
            // Configured stations are 1-based and become 0-based here, so {1, 3} becomes {0, 2}.
            // With none configured, the caller's array is left as it was.
            if (m_config.Stations != null && m_config.Stations.Length > 0)
            {
                stations = new int[m_config.Stations.Length];
                for(int i=0;i<m_config.Stations.Length;i++)
                {
                    stations[i] = m_config.Stations[i] - 1;
                }
            }
        }

        public static int InitPylon()
        {
            // Type names are matched exactly, case included. Any other value, including the
            // default "Basler", selects Basler.
            if (m_config.CameType == "VirtualCamera")
                return InitVirtualCamera();
            else if(m_config.CameType == "Avt")
                return InitAvt();
            else if (m_config.CameType == "PointGrey")
                return InitPointGrey();
            else if (m_config.CameType == "Hik")
                return InitHik();
            else if (m_config.CameType == "Dahua")
                return InitDahua();
            else if (m_config.CameType == "Sony")
                return InitSony();
            else 
                return InitBasler();
        }
        public static bool CheckConfig()
        {
            if (m_config.Serials == null)
            {
                // With no serials configured, the check passes only if nothing was detected.
                return m_cameras.Count == 0;
            }
            // The counts must be equal and each configured serial must be detected, in any order,
            // so configured {5, 7} against detected {7, 5} passes.
            if (m_config.Serials.Length != m_cameras.Count)
            {
                return false;
            }
            for (int i = 0; i < m_config.Serials.Length; i++)
            {
                if (!m_cameras.Keys.Contains(m_config.Serials[i]))
                {
                    return false;
                }
            }
            return true;
        }
        public static int Refresh()
        {
            // The registry is emptied and rebuilt from a new vendor scan, and the returned count
            // is the number of cameras that scan reported.
            m_cameras.Clear();
            return InitPylon();
        }
        private static int InitVirtualCamera()
        {
            int count = VirtualCamera.InitVirtualCamera(m_config.VirturlCameraCount, camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = VirtualCamera.GetSerial(i);
                // Dictionary.Add throws ArgumentException if two indices report the same serial,
                // so serials must be unique within a scan.
                m_cameras.Add(serial, new VirtualCamera());
            }
            return count;
        }
        private static int InitBasler()
        {
            int count = Basler.Init(camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = Basler.GetSerial(i);
                m_cameras.Add(serial, new Basler());
            }
            return count;
        }
        private static int InitSony()
        {
            int count = Sony.Init(camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = Sony.GetSerial(i);
                m_cameras.Add(serial, new Sony());
            }
            return count;
        }
        private static int InitAvt()
        {
            int count = Avt.Init(camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = Avt.GetSerial(i);
                m_cameras.Add(serial, new Avt());
            }
            return count;
        }
        private static int InitPointGrey()
        {
            int count = PointGrey.Init(camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = PointGrey.GetSerial(i);
                m_cameras.Add(serial, new PointGrey());
            }
            return count;
        }
        private static int InitHik()
        {
            int count = Hik.Init(camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = Hik.GetSerial(i);
                m_cameras.Add(serial, new Hik());
            }
            return count;
        }
        private static int InitDahua()
        {
            int count = Dahua.Init(camera_detected);
            for (int i = 0; i < count; i++)
            {
                uint serial = Dahua.GetSerial(i);
                m_cameras.Add(serial, new Dahua());
            }
            return count;
        }
        private static void Detected()
        { }
        public static void Free()
        {
            if (m_config.CameType == "VirtualCamera")
                VirtualCamera.FreeVirtualCamera(true);
            else if (m_config.CameType == "Avt")
                Avt.Free();
            else if (m_config.CameType == "PointGrey")
                PointGrey.Free();
            else if (m_config.CameType == "Hik")
                Hik.Free();
            else if (m_config.CameType == "Dahua")
                Dahua.Free();
            else if (m_config.CameType == "Sony")
                Sony.Free();

            // Runs after the chosen branch on every call. It reaches FreePylon only if Basler.Init
            // found its library, which also covers the default Basler type.
            Basler.Free();
        }

        public static Camera CetCamera(int view,  ON_IMAGE on_image, ON_EVENT on_event)
        {
            // view indexes Serials, so it must be below its length; a negative view passes this
            // check and throws IndexOutOfRangeException on the next line.
            if (m_config.Serials == null || m_config.Serials.Length<=view)
            {
                return null;
            }
            uint serial=m_config.Serials[view];
            if (!m_cameras.Keys.Contains(serial))
            {
                return null;
            }
            // Camera.Init opens the camera on the first request and only replaces the image
            // callback on later ones. Null is returned when the open fails.
            if (m_cameras[serial].Init(view, serial, on_image, on_event))
            {
                return m_cameras[serial];
            }
            return null;
        }

        public static Camera CetCamera(int view,int exposure,int gain,int delay,ON_IMAGE on_image,ON_EVENT on_event)
        {
            if (m_config.Serials == null || m_config.Serials.Length<=view)
            {
                return null;
            }
            uint serial = m_config.Serials[view];
            if (!m_cameras.Keys.Contains(serial))
            {
                return null;
            }
            // Exposure, gain and delay apply only when the camera is opened here. For an open
            // camera they are ignored and only the image callback changes.
            if(m_cameras[serial].handle == 0)
            {
                if (m_cameras[serial].Init(view, serial, exposure, gain, delay, on_image, on_event))
                {
                    return m_cameras[serial];
                }
            }
            else
            {
                m_cameras[serial].SetCallback(on_image);
                return m_cameras[serial];
            }
            return null;
        }

        public static uint[] GetSerials()
        {
            // These are the serials of detected cameras in dictionary enumeration order, not in
            // the configured per-view order.
            return m_cameras.Keys.ToArray();
        }
    }
}
