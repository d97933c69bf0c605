/*
 * Records about 600 ms from a microphone source at 20 fps into a throwaway temp file. It then
 * reads the file back as space-separated lines, where the first field is V or A, and checks the
 * third field as a timestamp. Video stamps must start at zero, sit on the frame grid and rise
 * strictly. Audio stamps must follow on from the samples written before them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Fennedor.Reactiv.DirectX;
using Xunit;

namespace Fennedor.Tests.ReactivDirectX
{
    public class RecorderTests
    {
        [Fact]
        public void FramesAreStampedOnTheFpsGridAndAudioFollowsOnWithoutGaps()
        {
            var path = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                var recorder = new Recorder(new RecorderConfig { filePathAndName = path, audioInputDevice = "Microphone", fps = 20 });
                recorder.Start();
                Thread.Sleep(600);
                recorder.Stop();

                var lines = File.ReadAllLines(path).Select(l => l.Split(' ')).ToList();
                var video = lines.Where(l => l[0] == "V").Select(l => long.Parse(l[2])).ToList();
                Assert.True(video.Count >= 3);
                Assert.Equal(0, video[0]);
                // At 20 fps one frame lasts 10000000 / 20 = 500000 ticks, so every video stamp
                // must be a multiple of that.
                Assert.All(video, t => Assert.Equal(0, t % 500000));
                Assert.True(video.Zip(video.Skip(1), (a, b) => b > a).All(x => x));

                long frames = 0;
                foreach (var audio in lines.Where(l => l[0] == "A"))
                {
                    // Each audio stamp must equal the samples counted so far at 48000 per second.
                    // For example, after 960 samples the next stamp is 960 * 10000000 / 48000 =
                    // 200000, so chunks neither gap nor overlap.
                    Assert.Equal(frames * 10000000L / 48000, long.Parse(audio[2]));
                    frames += long.Parse(audio[1]);
                }
                Assert.True(frames > 0);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
