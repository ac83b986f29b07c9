/*
 * Runs a stop-and-wait firmware download over an FDILink. 烧写程序 splits the header and the program
 * into addressed packets, ends them with an empty 0x04 and sends only the first. Each later packet
 * is sent from 接收数据 once the previous one is acknowledged, so the caller must keep passing
 * received bytes to it. 获得设备信息 and 等待完成 block on the events that 接收数据 sets.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace IxdeNia
{
    public class FDI_FWWriter
    {
        private const byte 读取固件头 = 0x01;
        private const byte 写入固件头 = 0x02;
        private const byte 写入程序 = 0x03;
        private const byte 烧写结束 = 0x04;
        //FENVAZA_FWPassword 的块
        private const int 块字节数 = 112;
        private const int 超时毫秒 = 2000;
        public double 进度;
        private readonly FDILink 链路;
        private readonly bool 调试;
        private readonly List<FENVAZALinkPack> 烧写包 = new List<FENVAZALinkPack>();
        private int 已应答包数;
        private byte[] 设备固件头;
        private readonly AutoResetEvent 设备信息到达 = new AutoResetEvent(false);
        private readonly AutoResetEvent 烧写应答 = new AutoResetEvent(false);
        public FDI_FWWriter(FDILink 链路, bool 调试)
        {
            this.链路 = 链路;
            this.调试 = 调试;
        }
        private void 发送(FENVAZALinkPack 包)
        {
            if (调试)
            {
                Console.WriteLine("发送 指令:0x{0:X2} 长度:{1}", 包.指令, 包.数据.Length);
            }
            链路.发送(包);
        }
        public void 接收数据(byte[] 数据, int 长度)
        {
            链路.接收数据(数据, 长度);
            while (链路.接收队列.TryDequeue(out FENVAZALinkPack 包))
            {
                if (调试)
                {
                    Console.WriteLine("接收 指令:0x{0:X2} 长度:{1}", 包.指令, 包.数据.Length);
                }
                if (包.指令 == 读取固件头)
                {
                    设备固件头 = 包.数据;
                    设备信息到达.Set();
                }
                else if (已应答包数 < 烧写包.Count && 是应答(烧写包[已应答包数], 包))
                {
                    // Only a reply to the packet now awaited counts; others, such as one carrying
                    // an earlier address, are dropped. E.g. with 4 packets the second
                    // acknowledgement sets 进度 to 2*100.0/4 = 50 and sends 烧写包[2].
                    已应答包数++;
                    进度 = 已应答包数 * 100.0 / 烧写包.Count;
                    if (已应答包数 < 烧写包.Count)
                    {
                        发送(烧写包[已应答包数]);
                    }
                    烧写应答.Set();
                }
            }
        }
        /// <summary>
        /// The commands must match; for 0x04 that is enough, and otherwise the first 4 reply bytes
        /// must equal the sent address, so a reply shorter than 4 bytes never matches.
        /// </summary>
        private static bool 是应答(FENVAZALinkPack 发送包, FENVAZALinkPack 应答包)
        {
            if (发送包.指令 != 应答包.指令)
            {
                return false;
            }
            if (发送包.指令 == 烧写结束)
            {
                return true;
            }
            //地址相同
            return 应答包.数据.Length >= 4 && 应答包.数据.AsSpan(0, 4).SequenceEqual(发送包.数据.AsSpan(0, 4));
        }
        public Dictionary<string, string> 获得设备信息()
        {
            设备信息到达.Reset();
            发送(new FENVAZALinkPack { 指令 = 读取固件头, 数据 = new byte[] { } });
            if (设备信息到达.WaitOne(超时毫秒) == false)
            {
                return null;
            }
            var r = new Dictionary<string, string>();
            foreach (var c in new FENVAZA_FWInfo().解析(设备固件头))
            {
                r.Add(c.Key, c.Value.ToString());
            }
            return r;
        }
        /// <summary>
        /// Body is the 4-byte address from BitConverter followed by up to 112 bytes from 偏移; e.g.
        /// 120 bytes give chunks of 112 and 8.
        /// </summary>
        private static byte[] 分块(uint 地址, byte[] 内容, int 偏移)
        {
            //[地址,4字节小端][块]
            int 长度 = Math.Min(块字节数, 内容.Length - 偏移);
            byte[] 数据 = new byte[4 + 长度];
            BitConverter.GetBytes(地址).CopyTo(数据, 0);
            Array.Copy(内容, 偏移, 数据, 4, 长度);
            return 数据;
        }
        public void 烧写程序(byte[] 固件头, byte[] 固件, uint 地址)
        {
            烧写包.Clear();
            // Header chunks are addressed by their offset in the header, program chunks by 地址 plus
            // offset, e.g. 0x08004000 then 0x08004070.
            for (int 偏移 = 0; 偏移 < 固件头.Length; 偏移 += 块字节数)
            {
                烧写包.Add(new FENVAZALinkPack { 指令 = 写入固件头, 数据 = 分块((uint)偏移, 固件头, 偏移) });
            }
            for (int 偏移 = 0; 偏移 < 固件.Length; 偏移 += 块字节数)
            {
                烧写包.Add(new FENVAZALinkPack { 指令 = 写入程序, 数据 = 分块(地址 + (uint)偏移, 固件, 偏移) });
            }
            烧写包.Add(new FENVAZALinkPack { 指令 = 烧写结束, 数据 = new byte[] { } });
            // Reset happens before the first send so a fast reply to 烧写包[0] is not wiped out.
            已应答包数 = 0;
            进度 = 0;
            烧写应答.Reset();
            发送(烧写包[0]);
        }
        public bool 等待完成()
        {
            while (已应答包数 < 烧写包.Count)
            {
                // Each wait covers one acknowledgement, so the 2000 ms limit applies to every gap
                // between replies, not to the whole download.
                if (烧写应答.WaitOne(超时毫秒) == false)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
