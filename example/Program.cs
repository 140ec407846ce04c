/*
 * Detects the attached cameras, prints their serials, the config check and the stations, then
 * opens each view in turn, grabs one frame and about 100 ms of continuous frames, and frees the
 * camera. The two callbacks and Main share the static fields: Main sets the view, frame size and
 * counter before Start, and the callbacks read them while that camera runs. CamerasManager.Free
 * comes last, after every view has been freed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using YvCameras;

namespace YvCameras.Example
{
    /// <summary>
    /// The host's part: detect the cameras, open each configured view, grab a frame and a short
    /// continuous run, then free everything.
    /// </summary>
    public static class Program
    {
        // Held in static fields so the drivers can call them while a camera is open.
        private static readonly ON_IMAGE s_on_image = OnImage;
        private static readonly ON_EVENT s_on_event = OnEvent;
        /// <summary>
        /// Also the loop variable in Main, so the callbacks label their output with the view that
        /// is running.
        /// </summary>
        private static int s_view;
        /// <summary>
        /// Set from the open camera before Start, so OnImage copies width*height bytes, one byte
        /// per pixel; a 320x240 view gives 76800 bytes.
        /// </summary>
        private static int s_width;
        private static int s_height;
        /// <summary>
        /// Reset to 0 for each view and raised with Interlocked, so a count from the driver's
        /// callback thread is not lost.
        /// </summary>
        private static int s_frames;

        /// <summary>
        /// info.data is valid only during the callback, so the pixels are copied out here.
        /// </summary>
        private static unsafe void OnImage(GrabInfo info)
        {
            // Flow is the driver's frame number, while COMImageFlow is this process's running
            // count for the view.
            FrameInfo frame = new FrameInfo
            {
                Flow = info.flow,
                COMImageFlow = Interlocked.Increment(ref s_frames),
                EventTime = info.trigger_time,
                ImageTime = info.start_time,
                Data = new byte[s_width * s_height],
            };
            Marshal.Copy((IntPtr)info.data, frame.Data, 0, frame.Data.Length);
            // The OneShot frame arrives before ContinuousShot is called, so only that first frame
            // of each view is printed.
            if (frame.COMImageFlow == 1)
            {
                Console.WriteLine($"view {s_view}: frame {frame.Flow}, {s_width}x{s_height}, pixel {frame.Data[0]}, "
                    + $"trigger {frame.EventTime} us, exposure {frame.ImageTime}-{info.stop_time} us");
            }
        }

        private static void OnEvent(EventInfo info)
        {
            // Events are printed only until the first frame is counted, which keeps the continuous
            // run quiet.
            if (s_frames == 0)
            {
                Console.WriteLine($"view {s_view}: event {info.flow} at {info.trigger_time} us");
            }
        }

        public static void Main()
        {
            Console.WriteLine($"{CamerasManager.InitPylon()} camera(s): {string.Join(", ", CamerasManager.GetSerials())}");
            Console.WriteLine($"config matches: {CamerasManager.CheckConfig()}");
            int[] stations = new int[0];
            // The tests expect configured stations 1 and 3 to come back as 0 and 2.
            CamerasManager.InitStations(ref stations);
            Console.WriteLine($"stations: {string.Join(", ", stations)}");

            for (s_view = 0; s_view < CamerasManager.Count; s_view++)
            {
                // The tests show 400 as the exposure in microseconds and 0 as the trigger delay; a
                // view that is not configured, or whose camera is not attached, yields null.
                Camera camera = CamerasManager.CetCamera(s_view, 400, 600, 0, s_on_image, s_on_event);
                if (camera == null)
                {
                    Console.WriteLine($"view {s_view}: not opened");
                    continue;
                }
                s_width = camera.Width;
                s_height = camera.Height;
                s_frames = 0;
                camera.Start();
                camera.OneShot();
                camera.ContinuousShot();
                Thread.Sleep(100);
                camera.Stop();
                // Minus one leaves out the OneShot frame.
                Console.WriteLine($"view {s_view}: continuous shot brought {s_frames - 1} frames");
                camera.Free();
            }
            CamerasManager.Free();
        }
    }
}
