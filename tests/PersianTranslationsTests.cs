using System;
using Xunit;

namespace MeshCentralRouter.Tests
{
    public class PersianTranslationsTests
    {
        [Fact]
        public void NullStaysNull()
        {
            Assert.Null(PersianTranslations.Get(null));
        }
    }
}
