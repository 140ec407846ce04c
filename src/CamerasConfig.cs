/*
 * Holds the camera type, the serial for each view, the station numbers and the virtual camera
 * count, saved as XML under Configs\Cameras.ini.
 */
namespace YvCameras
{
    public class CamerasConfig
    {
        private static string m_name = "Configs\\Cameras.ini";
        public string CameType = "Basler";
        public uint[] Serials { get; set; }
        public int VirturlCameraCount { get; set; }
        public int[] Stations { get; set; }
        public CamerasConfig()
        {
            VirturlCameraCount = 8;
        }
        public bool Save()
        {
            return YvSerializable.Xml<CamerasConfig>.Save(m_name, this);
            
        }

        public static CamerasConfig Load()
        {
            // A null result brings back the defaults and writes them out, so the file exists after
            // first use.
            CamerasConfig config = YvSerializable.Xml<CamerasConfig>.Load(m_name);
            if (config == null)
            {
                config = new CamerasConfig();
                config.Save();
            }
            return config;
        }
    }
}
