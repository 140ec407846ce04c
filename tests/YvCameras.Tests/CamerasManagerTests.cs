/*
 * Runs CamerasManager and the vendor wrappers against cameras whose attached serials come from
 * SIM_CAMERAS, with Basler and serials 11, 12 and 13 configured. The static constructor saves that
 * config before the manager first reads it. Each test constructor frees the manager, attaches all
 * three serials again and clears what earlier tests recorded. The callbacks store every GrabInfo
 * with a copy of its pixels, and every event, in static lists guarded by one lock on s_frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace YvCameras.Tests
{
    /// <summary>
    /// Runs the library on the camera stand-in (stubs/cameras.c): Basler selected, serials 11, 12
    /// and 13 configured, the attached ones set through SIM_CAMERAS.
    /// </summary>
    public class CamerasManagerTests
    {
        /// <summary>
        /// The libc call changes the native environment, where the driver library reads
        /// SIM_CAMERAS.
        /// </summary>
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        // Static, so the delegates live while the stand-in holds them.
        private static readonly List<(GrabInfo Info, byte[] Pixels)> s_frames = new List<(GrabInfo, byte[])>();
        /// <summary>
        /// Guarded by the lock on s_frames, the same one the frame list uses.
        /// </summary>
        private static readonly List<EventInfo> s_events = new List<EventInfo>();
        /// <summary>
        /// Set by Open to width*height, so OnImage copies exactly one frame.
        /// </summary>
        private static int s_size;
        private static int s_other_frames;
        private static readonly ON_IMAGE s_on_image = OnImage;
        /// <summary>
        /// Counts frames that reach the replacement callback, to show which callback the camera is
        /// using.
        /// </summary>
        private static readonly ON_IMAGE s_on_other_image = info => Interlocked.Increment(ref s_other_frames);
        private static readonly ON_EVENT s_on_event = info => { lock (s_frames) s_events.Add(info); };

        private static unsafe void OnImage(GrabInfo info)
        {
            // info.data is read only inside the callback, so the bytes are copied into a new
            // array.
            lock (s_frames) s_frames.Add((info, new ReadOnlySpan<byte>(info.data, s_size).ToArray()));
        }

        static CamerasManagerTests()
        {
            new CamerasConfig { CameType = "Basler", Serials = new uint[] { 11, 12, 13 }, Stations = new[] { 1, 3 } }.Save();
            // Reading Count here makes the manager load the config just saved.
            _ = CamerasManager.Count; // the config is read now, once
        }

        public CamerasManagerTests()
        {
            CamerasManager.Free();
            Attach("11,12,13");
            s_frames.Clear();
            s_events.Clear();
            s_other_frames = 0;
        }

        private static int Attach(string serials)
        {
            setenv("SIM_CAMERAS", serials, 1);
            // Returns the number of attached cameras: 2 for "11,12", 3 for "11,12,14".
            return CamerasManager.Refresh();
        }

        private static Camera Open(int view)
        {
            Camera camera = CamerasManager.CetCamera(view, 400, 600, 0, s_on_image, s_on_event);
            s_size = camera.Width * camera.Height;
            return camera;
        }

        private static int FrameCount()
        {
            lock (s_frames) return s_frames.Count;
        }

        [Fact]
        public void DetectsTheAttachedCamerasAndChecksThemAgainstTheConfig()
        {
            // The detection order is not relied on, so the serials are sorted first.
            Assert.Equal(new uint[] { 11, 12, 13 }, CamerasManager.GetSerials().OrderBy(s => s));
            Assert.True(CamerasManager.CheckConfig());
            Assert.Equal(2, Attach("11,12"));
            // CheckConfig fails both when a configured camera is missing and when an unconfigured
            // serial (14) is attached.
            Assert.False(CamerasManager.CheckConfig());
            Assert.Equal(3, Attach("11,12,14"));
            Assert.False(CamerasManager.CheckConfig());

            int[] stations = null;
            CamerasManager.InitStations(ref stations);
            Assert.Equal(new[] { 0, 2 }, stations);
        }

        [Fact]
        public void EveryVendorDetectsTheAttachedCameras()
        {
            // With the library renamed, Avt.Init must report 0 cameras; finally puts the file back
            // for the loop below.
            File.Move("avtapi.dll", "avtapi.dll.off");
            try
            {
                Assert.Equal(0, Avt.Init(null));
            }
            finally
            {
                File.Move("avtapi.dll.off", "avtapi.dll");
            }
            var vendors = new (Func<int> Init, Func<int, uint> GetSerial)[]
            {
                (() => Basler.Init(null), Basler.GetSerial), (() => Avt.Init(null), Avt.GetSerial),
                (() => Dahua.Init(null), Dahua.GetSerial), (() => Hik.Init(null), Hik.GetSerial),
                (() => PointGrey.Init(null), PointGrey.GetSerial), (() => Sony.Init(null), Sony.GetSerial),
            };
            foreach (var vendor in vendors)
            {
                // Index 2 follows the attach order 11, 12, 13, so each vendor must report 13.
                Assert.Equal(3, vendor.Init());
                Assert.Equal(13u, vendor.GetSerial(2));
            }
            Assert.Equal(2, VirtualCamera.InitVirtualCamera(2, null));
            Assert.Equal(2u, VirtualCamera.GetSerial(1));
            VirtualCamera.FreeVirtualCamera(true);
        }

        [Fact]
        public void OpensAConfiguredAttachedViewOnce()
        {
            // Serial 13 stays unattached, so view 2 fails, and view 3 has no configured serial,
            // with either overload.
            Attach("11,12");
            Camera camera = Open(0);
            Assert.Equal(11u, camera.Serial);
            Assert.Equal((320, 240), (camera.Width, camera.Height));
            Assert.Null(CamerasManager.CetCamera(2, s_on_image, s_on_event));
            Assert.Null(CamerasManager.CetCamera(2, 400, 600, 0, s_on_image, s_on_event));
            Assert.Null(CamerasManager.CetCamera(3, s_on_image, s_on_event));
            Assert.Null(CamerasManager.CetCamera(3, 400, 600, 0, s_on_image, s_on_event));
            setenv("SIM_CAMERAS", "11", 1);
            // Opening view 1 then fails, so the open checks the driver and not only the manager's
            // list.
            Basler.Init(null); // the driver loses 12, the manager still lists it
            Assert.Null(CamerasManager.CetCamera(1, s_on_image, s_on_event));

            // An open view returns the same object with the new callback, but the 900, 900, 9
            // settings are not applied, as the 400 exposure and 0 delay checked below show.
            Assert.Same(camera, CamerasManager.CetCamera(0, 900, 900, 9, s_on_other_image, s_on_event));
            camera.Start();
            camera.OneShot();
            Assert.Equal(1, s_other_frames);
            Assert.Same(camera, CamerasManager.CetCamera(0, s_on_image, s_on_event));
            camera.OneShot();
            Assert.Equal(1, s_other_frames);
            GrabInfo frame = s_frames.Single().Info;
            Assert.Equal(400, frame.stop_time - frame.start_time);
            Assert.Equal(0, frame.start_time - frame.trigger_time);
        }

        [Fact]
        public void GrabsOneShotAndContinuousFrames()
        {
            Camera camera = Open(0);
            // OneShot fails until Start succeeds.
            Assert.False(camera.OneShot());
            Assert.True(camera.Start());
            Assert.True(camera.OneShot());
            // The single event and the single frame carry the same flow number.
            Assert.Equal(s_events.Single().flow, (int)s_frames.Single().Info.flow);
            Assert.True(s_frames[0].Pixels.All(p => p == 240));

            Assert.True(camera.ContinuousShot());
            // Waits up to 5 s for at least 5 continuous frames.
            SpinWait.SpinUntil(() => FrameCount() >= 5, 5000);
            camera.Stop();
            int count = FrameCount();
            Assert.True(count >= 5);
            // No frame may arrive in the 50 ms after Stop.
            Thread.Sleep(50);
            Assert.Equal(count, FrameCount());
        }

        [Fact]
        public void SettingsShowInTheNextFrame()
        {
            Camera camera = Open(0);
            camera.Start();
            camera.SetExposure(100);
            camera.SetGain(500);
            camera.SetDelay(30);
            camera.OneShot();
            var frame = s_frames.Single();
            // Delay 30 moves the exposure start 30 us after the trigger, exposure 100 gives a 100
            // us window, and the pixels become 50 instead of 240.
            Assert.Equal(30, frame.Info.start_time - frame.Info.trigger_time);
            Assert.Equal(100, frame.Info.stop_time - frame.Info.start_time);
            Assert.True(frame.Pixels.All(p => p == 50));
        }

        [Fact]
        public void FreedCameraOpensAgain()
        {
            Camera camera = Open(1);
            camera.Free();
            Assert.False(camera.Start());
            // Init with view 1 and serial 12 reopens the freed camera directly.
            Assert.True(camera.Init(1, 12, s_on_image, s_on_event));
            Assert.True(camera.Start());
            Assert.True(camera.OneShot());
            CamerasManager.Free();
            // Freeing the manager also closes this camera, so OneShot fails.
            Assert.False(camera.OneShot());
        }
    }
}
