/*
 * Checks three Swap helpers on fixed inputs: date parsing, URL encoding and building a status
 * link.
 */
using SeldeBex;
using Xunit;

namespace SeldeBex.Tests
{
    public class SwapTests
    {
        [Fact]
        public void ReadsWeibosCreatedAt()
        {
            var time = Swap.GetTimeFromCreatAt("Fri Apr 26 18:09:12 +0800 2013");
            // The +0800 offset turns 18:09 local into 10:09 UTC, so the check holds in any machine
            // time zone.
            Assert.Equal(new DateTime(2013, 4, 26, 10, 9, 12, DateTimeKind.Utc), time.ToUniversalTime());
        }

        [Fact]
        public void UrlEncodesEveryUtf8Byte()
        {
            // Every UTF-8 byte is escaped in lowercase hex, letters and the space included.
            Assert.Equal("%e4%b8%ad%20%61", Swap.UrlEncode("中 a"));
        }

        [Fact]
        public void BuildsAStatusUrlFromItsIds()
        {
            Assert.Equal("http://api.weibo.com/2/statuses/go?uid=1002&id=3002", Swap.GetUrlFromId("3002", "1002"));
        }
    }
}
