using System;
using Fennedor.Core.Helpers;
using Xunit;

namespace Fennedor.Tests.FennedorCore
{
    // 008's RetryHelper (linked source): up to five tries, then gives up without throwing.
    public class RetryHelperTests
    {
        [Fact]
        public void Retry_ReturnsFirstSuccessAfterFailedTries()
        {
            int calls = 0;
            int result = RetryHelper.Retry(() => ++calls < 3 ? throw new InvalidOperationException() : 42);
            Assert.Equal(42, result);
            Assert.Equal(3, calls);

            int actions = 0;
            Assert.True(RetryHelper.Retry(() => { if (++actions < 2) throw new InvalidOperationException(); }));
            Assert.Equal(2, actions);
        }

        [Fact]
        public void Retry_GivesUpAfterFiveFailures()
        {
            int calls = 0;
            string result = RetryHelper.Retry<string>(() => { calls++; throw new InvalidOperationException(); });
            Assert.Null(result);
            Assert.Equal(5, calls);

            int actions = 0;
            Assert.False(RetryHelper.Retry(() => { actions++; throw new InvalidOperationException(); }));
            Assert.Equal(5, actions);
        }
    }
}
