/*
 * Checks that CamerasConfig.Load writes Configs/Cameras.ini with defaults when the file is missing
 * or unreadable, and that it reads back values edited into that XML by hand. The assembly
 * attribute makes these tests run one after another, because they share the file.
 */
using System.IO;
using Xunit;

// CamerasManager is static and reads Configs/Cameras.ini once per process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YvCameras.Tests
{
    public class CamerasConfigTests
    {
        private const string ConfigFile = "Configs/Cameras.ini";

        [Fact]
        public void LoadWritesDefaultsThenReadsTheEditedFile()
        {
            // Deleting first makes Load take the no-file path and write the defaults.
            File.Delete(ConfigFile);
            CamerasConfig config = CamerasConfig.Load();
            Assert.Equal("Basler", config.CameType);
            Assert.Equal(8, config.VirturlCameraCount);
            Assert.Null(config.Serials);
            Assert.Null(config.Stations);
            Assert.True(File.Exists(ConfigFile));

            // Array items are written as unsignedInt and int elements, the names XmlSerializer
            // uses for uint[] and int[] items.
            File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile)
                .Replace("Basler", "Hik")
                .Replace("<VirturlCameraCount>8</VirturlCameraCount>",
                    "<VirturlCameraCount>3</VirturlCameraCount><Serials><unsignedInt>21</unsignedInt><unsignedInt>22</unsignedInt></Serials><Stations><int>2</int></Stations>"));
            config = CamerasConfig.Load();
            Assert.Equal("Hik", config.CameType);
            Assert.Equal(3, config.VirturlCameraCount);
            Assert.Equal(new uint[] { 21, 22 }, config.Serials);
            Assert.Equal(new[] { 2 }, config.Stations);
        }

        [Fact]
        public void UnreadableFileFallsBackToDefaults()
        {
            // Creating the folder lets this test run before the other one has written it.
            Directory.CreateDirectory("Configs");
            File.WriteAllText(ConfigFile, "not xml");
            Assert.Equal(8, CamerasConfig.Load().VirturlCameraCount);
            // The unreadable file has been overwritten with the default XML.
            Assert.Contains("<CameType>Basler</CameType>", File.ReadAllText(ConfigFile));
        }
    }
}
