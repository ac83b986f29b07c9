/*
 * Parses a header that is zero except its first byte and expects Firmware_Name to read back as an
 * empty string.
 */
using IxdeNia;
using Xunit;

namespace Tests
{
    public class FENVAZA_FWInfoTests
    {
        [Fact]
        public void 索引为零的字符串为空()
        {
            //编码把空字符串的索引写为0
            byte[] 固件头 = new byte[0xC400];
            固件头[0] = 5;
            var 参数 = new FENVAZA_FWInfo().解析(固件头);
            Assert.Equal("", 参数["Firmware_Name"].获得字符串(固件头));
        }
    }
}
