/*
 * Feeds FDILink hand-made byte streams and checks what reaches 接收队列; 帧 builds each valid frame by
 * capturing what 发送 hands to the send delegate.
 */
using IxdeNia;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tests
{
    public class FDILinkTests
    {
        private static byte[] 帧(byte 指令, params byte[] 数据)
        {
            byte[] 输出 = null;
            new FDILink((buf) => 输出 = buf).发送(new FENVAZALinkPack { 指令 = 指令, 数据 = 数据 });
            return 输出;
        }

        [Fact]
        public void 分两段到达的帧读出一次()
        {
            var 链路 = new FDILink((buf) => { });
            byte[] 完整 = 帧(0x03, 1, 2, 0xFD, 0xFC, 5);
            // Five bytes are fewer than the six of the smallest frame, so nothing is queued yet.
            链路.接收数据(完整.Take(5).ToArray(), -1);
            Assert.Empty(链路.接收队列);
            链路.接收数据(完整.Skip(5).ToArray(), -1);
            Assert.True(链路.接收队列.TryDequeue(out var 包));
            Assert.Equal(0x03, 包.指令);
            Assert.Equal(new byte[] { 1, 2, 0xFD, 0xFC, 5 }, 包.数据);
            Assert.Empty(链路.接收队列);
        }

        [Fact]
        public void 丢弃垃圾字节和坏帧()
        {
            var 链路 = new FDILink((buf) => { });
            byte[] 坏校验 = 帧(0x02, 7, 7);
            坏校验[坏校验.Length - 2]++;
            byte[] 坏帧尾 = 帧(0x02, 8);
            坏帧尾[坏帧尾.Length - 1] = 0;
            var 数据 = new List<byte> { 0x00, 0x55, 0xFD };
            数据.AddRange(坏校验);
            数据.AddRange(坏帧尾);
            数据.AddRange(帧(0x01, 9));
            // Count-1 leaves off the good frame's final 0xFD: the junk and both bad frames are
            // dropped, and the good frame waits one byte short.
            链路.接收数据(数据.ToArray(), 数据.Count - 1);
            Assert.Empty(链路.接收队列);
            // 长度 1 appends only 0xFD, which completes the frame; 0xEE is never read.
            链路.接收数据(new byte[] { 0xFD, 0xEE }, 1);
            Assert.True(链路.接收队列.TryDequeue(out var 包));
            Assert.Equal(0x01, 包.指令);
            Assert.Equal(new byte[] { 9 }, 包.数据);
            Assert.Empty(链路.接收队列);
        }
    }
}
