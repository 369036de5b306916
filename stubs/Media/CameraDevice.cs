// Stand-in for the camera (a video capture device): while started it produces a generated test
// image ten times a second.
using System;
using System.Drawing;
using System.Threading;
using Talvomex.Modules.Graph;

namespace Talvomex.Csharp.Native
{
    public class CameraDevice
    {
        private Timer timer;
        private int frameNumber;

        public event NewFrameHandler NewFrame;

        public void Start()
        {
            if (timer == null)
            {
                timer = new Timer(OnTick, null, 0, 100);
            }
        }

        public void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private void OnTick(object state)
        {
            var frame = new Bitmap(320, 240);
            using (var graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(Color.DarkSlateBlue);
                graphics.FillRectangle(Brushes.Orange, frameNumber++ * 8 % 320, 0, 20, 240);
                graphics.DrawString(DateTime.Now.ToString("HH:mm:ss"), SystemFonts.DefaultFont, Brushes.White, 10, 10);
            }
            // Rows come bottom-up as from the device; the receivers flip them.
            frame.RotateFlip(RotateFlipType.Rotate180FlipX);
            var handler = NewFrame;
            if (handler != null)
            {
                handler(this, ref frame);
            }
            frame.Dispose();
        }
    }
}
