using CallbackFS;
using Xunit;

namespace CoreData.Tests.CallbackFS
{
    public class ECBFSErrorTests
    {
        [Fact]
        public void ZeroCodeReadsAsFailure()
        {
            Assert.Equal(-1, new ECBFSError("none", 0).ErrorCode);
            Assert.Equal(5, new ECBFSError("denied", 5).ErrorCode);
            Assert.Equal(1359, new ECBFSError("fallback").ErrorCode);
        }
    }
}
