// Stands in for the company's backend (not available here): a micro broadcast is recorded as a motion-JPEG file
// (JPEG frames one after another), which the client's IE-based WebBrowser cannot play, so its address answers with a
// small HTML page that shows the frames, each cut from the file, one after another.
using System.Text;

namespace Talvomex.Server
{
    public static class MicroPlayer
    {
        // CaptureWindow grabs a recording's frames every CurrentFrameInterval ms, 100 for micro broadcasts.
        public const int FrameInterval = 100;

        /// <summary>
        /// The frames of a motion-JPEG file: for each, its offset and length.
        /// </summary>
        public static List<(int Start, int Length)> Frames(byte[] file)
        {
            var frames = new List<(int, int)>();
            var p = 0;
            while (p + 1 < file.Length && file[p] == 0xFF && file[p + 1] == 0xD8)
            {
                var start = p;
                p += 2;
                while (p + 3 < file.Length && file[p] == 0xFF && file[p + 1] != 0xD9)
                {
                    var marker = file[p + 1];
                    p += 2 + (file[p + 2] << 8 | file[p + 3]);
                    if (marker == 0xDA)
                    {
                        // Entropy-coded data runs to the next marker other than a stuffed 0 or a restart.
                        while (p + 1 < file.Length && !(file[p] == 0xFF && file[p + 1] != 0 && (file[p + 1] < 0xD0 || file[p + 1] > 0xD7)))
                        {
                            p++;
                        }
                    }
                }
                if (p + 1 >= file.Length || file[p + 1] != 0xD9)
                {
                    break;
                }
                p += 2;
                frames.Add((start, p - start));
            }
            return frames;
        }

        /// <summary>
        /// The page that plays the recording stored under key: frame i is at /video/key?frame=i.
        /// </summary>
        public static byte[] Page(string key, int count)
        {
            var frame = "/video/" + Uri.EscapeDataString(key) + "?frame=";
            var html = "<!DOCTYPE html>\n<html><head><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><meta charset=\"utf-8\"><title>微播</title></head>\n"
                + "<body style=\"margin:0;background:#000;text-align:center\"><img id=\"frame\" style=\"max-width:100%\" src=\"" + frame + "0\">\n"
                + "<script type=\"text/javascript\">\nvar count = " + count + ", i = 0;\n"
                + "var timer = setInterval(function () {\n  i++;\n  if (i >= count) { clearInterval(timer); return; }\n"
                + "  document.getElementById('frame').src = '" + frame + "' + i;\n}, " + FrameInterval + ");\n</script></body></html>\n";
            return Encoding.UTF8.GetBytes(html);
        }
    }
}
