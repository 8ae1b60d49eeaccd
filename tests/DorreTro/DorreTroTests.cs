/*
 * Checks that a reference-counted disposable runs its Disposed hook once, and only when its last
 * reference is released, and that disposing a WicScaler twice lowers the live count of native
 * scalers by exactly one.
 */
using DorreTro;
using Xunit;

namespace Tests.DorreTroTests
{
    public class DisposalTests
    {
        private class Counted : RefCountDisposable
        {
            public int Runs;
            protected override void Disposed() { Runs++; }
        }

        [Fact]
        public void DisposedRunsOnceAfterEveryReferenceIsDropped()
        {
            // The object holds one reference of its own and each GetDisposable adds one, so three
            // Dispose calls are needed before Disposed runs.
            var item = new Counted();
            item.GetDisposable();
            item.GetDisposable();

            item.Dispose();
            item.Dispose();
            Assert.Equal(0, item.Runs);
            Assert.False(item.IsDisposed);

            item.Dispose();
            Assert.Equal(1, item.Runs);
            Assert.True(item.IsDisposed);

            item.Dispose();
            Assert.Equal(1, item.Runs);
        }

        [Fact]
        public void WicScalerReleasesItsNativeScalerOnce()
        {
            int before = CJallelixNativeWicScaler.Live;
            var scaler = new WicScaler();
            Assert.Equal(before + 1, CJallelixNativeWicScaler.Live);

            scaler.Dispose();
            scaler.Dispose();
            Assert.Equal(before, CJallelixNativeWicScaler.Live);
        }
    }
}
