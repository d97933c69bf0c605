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
        public void StartThenStopRecordsScreenAndAudioAndFinishesTheFile()
        {
            var path = Path.Combine(Path.GetTempPath(), "rec-" + Guid.NewGuid().ToString("N") + ".mp4");
            try
            {
                var recorder = new Recorder(new RecorderConfig { filePathAndName = path, audioInputDevice = "Microphone", fps = 20 });
                recorder.Start();
                Thread.Sleep(600);
                recorder.Stop();

                var lines = File.ReadAllLines(path);
                Assert.Contains("20 fps", lines[0]);
                Assert.Contains("48000 Hz 2 ch", lines[0]);
                Assert.True(lines.Count(l => l.StartsWith("V ")) >= 3);
                Assert.Contains(lines, l => l.StartsWith("A "));
                Assert.StartsWith("end ", lines[lines.Length - 1]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
