using EducateMeCommon;
using Xunit;

namespace EducateMe.Tests
{
    public class CommonTests
    {
        [Fact]
        public void Md5OfText()
        {
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Zip.EncodeMD5("abc"));
        }
    }
}
