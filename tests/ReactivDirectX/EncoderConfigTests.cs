using Fennedor.Reactiv.DirectX;
using Xunit;

namespace Fennedor.Tests.ReactivDirectX
{
    public class EncoderConfigTests
    {
        [Fact]
        public void DeepCopyKeepsValuesAndIsIndependentOfItsSource()
        {
            var source = new EncoderConfig { MinQP = 10 };
            source.SpatialLayers[0].FrameRate = 25f;
            source.SpatialLayers[0].SliceMBNum[3] = 7;

            var copy = source.DeepCopy();
            source.MinQP = 1;
            source.SpatialLayers[0].FrameRate = 12f;
            source.SpatialLayers[0].SliceMBNum[3] = 9;

            Assert.Equal(10, copy.MinQP);
            Assert.NotSame(source.SpatialLayers[0], copy.SpatialLayers[0]);
            Assert.Equal(25f, copy.SpatialLayers[0].FrameRate);
            Assert.Equal(7, copy.SpatialLayers[0].SliceMBNum[3]);
        }
    }
}
