/*
 * Frames byte packets for a serial-style link and recovers them from a byte stream that may arrive
 * split, mixed with junk or corrupted. 发送 builds 0xFC, command, 2-byte little-endian length, data,
 * checksum, 0xFD and passes it to the send delegate. 接收数据 appends incoming bytes to a shared
 * buffer under a lock and moves each complete, verified frame into 接收队列 for the caller to dequeue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace IxdeNia
{
    public class FDILink
    {
        // 帧: 0xFC 指令 长度(2字节,小端) 数据 校验 0xFD
        private const byte 帧头 = 0xFC;
        private const byte 帧尾 = 0xFD;
        public readonly ConcurrentQueue<FENVAZALinkPack> 接收队列 = new ConcurrentQueue<FENVAZALinkPack>();
        private readonly Action<byte[]> 发送函数;
        private readonly List<byte> 缓存 = new List<byte>();
        public FDILink(Action<byte[]> 发送函数)
        {
            this.发送函数 = 发送函数;
        }
        /// <summary>
        /// Sums bytes 1 through 数据长度+3 (command, both length bytes and data) and keeps the low
        /// byte; e.g. command 0x01 with data {9} gives 1+1+0+9 = 0x0B. The frame must start at
        /// index 0, which holds for both the built array and the trimmed buffer.
        /// </summary>
        private static byte 校验(IList<byte> 帧, int 数据长度)
        {
            //指令,长度,数据之和
            int 和 = 0;
            for (int 下标 = 1; 下标 < 数据长度 + 4; 下标++)
            {
                和 += 帧[下标];
            }
            return (byte)(和 & 0xFF);
        }
        public void 发送(FENVAZALinkPack 包)
        {
            int 数据长度 = 包.数据.Length;
            byte[] 帧 = new byte[数据长度 + 6];
            帧[0] = 帧头;
            帧[1] = 包.指令;
            帧[2] = (byte)(数据长度 & 0xFF);
            帧[3] = (byte)((数据长度 >> 8) & 0xFF);
            Array.Copy(包.数据, 0, 帧, 4, 数据长度);
            帧[数据长度 + 4] = 校验(帧, 数据长度);
            帧[数据长度 + 5] = 帧尾;
            发送函数(帧);
        }
        public void 接收数据(byte[] 数据, int 长度)
        {
            if (长度 < 0)
            {
                长度 = 数据.Length;
            }
            lock (缓存)
            {
                for (int 下标 = 0; 下标 < 长度; 下标++)
                {
                    缓存.Add(数据[下标]);
                }
                while (true)
                {
                    //丢弃帧头之前的字节
                    int 头 = 缓存.IndexOf(帧头);
                    if (头 < 0)
                    {
                        缓存.Clear();
                        return;
                    }
                    缓存.RemoveRange(0, 头);
                    // Six bytes is a frame with empty data, the least needed before the length
                    // field can be read.
                    if (缓存.Count < 6)
                    {
                        return;
                    }
                    // Data bytes are not escaped, so a 0xFC or 0xFD inside the data is skipped
                    // over only because of this length.
                    int 数据长度 = 缓存[2] + 缓存[3] * 256;
                    if (缓存.Count < 数据长度 + 6)
                    {
                        return;
                    }
                    if (缓存[数据长度 + 4] != 校验(缓存, 数据长度) || 缓存[数据长度 + 5] != 帧尾)
                    {
                        //坏帧: 从下一个0xFC继续
                        缓存.RemoveAt(0);
                        continue;
                    }
                    接收队列.Enqueue(new FENVAZALinkPack
                    {
                        指令 = 缓存[1],
                        数据 = 缓存.GetRange(4, 数据长度).ToArray()
                    });
                    缓存.RemoveRange(0, 数据长度 + 6);
                }
            }
        }
    }
}
