/*
 * Runs FDI_FWWriter against a fake device: each frame it sends is decoded into 已发送, and 应答 builds
 * a reply frame and feeds it to 接收数据.
 */
using IxdeNia;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class FDI_FWWriterTests
    {
        [Fact]
        public void 只有地址相同的应答才推进烧写()
        {
            var 已发送 = new List<FENVAZALinkPack>();
            var 设备端 = new FDILink((buf) => { });
            var 写入器 = new FDI_FWWriter(new FDILink((buf) =>
            {
                设备端.接收数据(buf, -1);
                设备端.接收队列.TryDequeue(out var 包);
                已发送.Add(包);
            }), false);
            byte[] 应答帧 = null;
            var 应答链路 = new FDILink((buf) => 应答帧 = buf);
            void 应答(byte 指令, params byte[] 数据)
            {
                应答链路.发送(new FENVAZALinkPack { 指令 = 指令, 数据 = 数据 });
                写入器.接收数据(应答帧, -1);
            }

            // One 0x02 packet, two 0x03 packets at 0x08004000 and 0x08004070, then 0x04: four
            // packets, so each acknowledgement adds 25 to 进度.
            写入器.烧写程序(new byte[112], new byte[120], 0x08004000);
            // Wrong address, then wrong command; neither advances the download.
            应答(0x02, 1, 0, 0, 0);
            应答(0x03, 0, 0, 0, 0);
            Assert.Single(已发送);
            Assert.Equal(0, 写入器.进度);
            应答(0x02, 0, 0, 0, 0);
            应答(0x03, 0x00, 0x40, 0x00, 0x08);
            Assert.Equal(50, 写入器.进度);
            应答(0x03, 0x70, 0x40, 0x00, 0x08);
            应答(0x04);
            Assert.True(写入器.等待完成());
            Assert.Equal(100, 写入器.进度);
            Assert.Equal(new byte[] { 0x03, 0x03, 0x04 }, new[] { 已发送[1].指令, 已发送[2].指令, 已发送[3].指令 });
            Assert.Equal(new byte[] { 0x70, 0x40, 0x00, 0x08 }, 已发送[2].数据[..4]);
            // 4 address bytes plus the 8 program bytes left after 112.
            Assert.Equal(12, 已发送[2].数据.Length);
        }
    }
}
