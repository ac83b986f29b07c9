/*
 * Scrambles byte arrays with a 128-entry substitution table, either random or supplied, and
 * reverses this with the inverse table. Input is cut into 7-byte groups, and each group is spread
 * into eight 7-bit symbols so every symbol can index the table. Each symbol is XORed with the
 * previous output symbol before substitution, then the symbols are packed back into 7-byte groups,
 * so output length equals input length. 加密 chains across the whole input, while 加密112 restarts the
 * chain every 112 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace IxdeNia
{
    internal class FENVAZA_FWPassword
    {
        public readonly byte[] 加密表 = new byte[128];
        public readonly byte[] 解密表 = new byte[128];
        /// <summary>
        /// Builds a random permutation of 0..127 by drawing each entry from the values not yet
        /// used, and records each draw's inverse in 解密表.
        /// </summary>
        public FENVAZA_FWPassword()
        {
            var 可用值 = new LinkedList<byte>();
            var r = RandomNumberGenerator.Create();
            var 随机字节 = new byte[4];
            for (int 下标 = 0; 下标 < 128; 下标++)
            {
                可用值.AddLast((byte)下标);
            }
            for (int 下标 = 0; 下标 < 128; 下标++)
            {
                r.GetBytes(随机字节);
                // The random number modulo the count still left picks one remaining value, so no
                // value is drawn twice.
                int 提取下标 = (int)(BitConverter.ToUInt32(随机字节, 0) % (uint)(128 - 下标));
                byte 当前取值 = 可用值.ElementAt(提取下标);
                加密表[下标] = 当前取值;
                解密表[当前取值] = (byte)下标;
                可用值.Remove(当前取值);
            }
        }
        /// <summary>
        /// Keeps the caller's array itself rather than a copy. Every entry must be below 128 or the
        /// inverse write throws, and 解密表 is complete only when each value appears once.
        /// </summary>
        public FENVAZA_FWPassword(byte[] 加密表)
        {
            if(加密表.Length != 128)
            {
                throw new Exception();
            }
            this.加密表 = 加密表;
            for (byte 下标 = 0; 下标 < 128; 下标++)
            {
                解密表[加密表[下标]] = 下标;
            }
        }
        /// <summary>
        /// Returns bit number bits of byte number bytes as 0 or 1.
        /// </summary>
        private byte GetBit(byte[] list,int bytes,int bits)
        {
            if((list[bytes] & (1 << bits)) > 0)
            {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Splits 56 input bits, least significant first, into eight 7-bit values; output byte 1,
        /// bit 0 is global bit 7, which is input byte 0, bit 7.
        /// </summary>
        private byte[] ToBlock56bits(byte[] value)
        {
            byte[] 输出 = new byte[8];
            //1byte=8bit
            //7byte = 7x8=56bit
            //7x8 = 8x7
            //值<=7 块=8
            if(value.Length != 7)
            {
                throw new Exception();
            }
            for(var bytes=0;bytes<8;bytes++)
            {
                byte d = 0;
                for (var bits = 0; bits < 7; bits++)
                {
                    //整数数组位置
                    int 字节下标 = (bytes * 7 + bits) / 8;
                    int 位下标 = (bytes * 7 + bits) % 8;
                    d += (byte)(GetBit(value, 字节下标, 位下标) << bits);
                }
                输出[bytes] = d;
            }
            return 输出;
        }
        /// <summary>
        /// Reverses ToBlock56bits: output byte i, bit j is global bit i*8+j, read from block byte
        /// (i*8+j)/7 at bit (i*8+j)%7, so only the low 7 bits of each block byte count.
        /// </summary>
        private byte[] ToValue56bits(byte[] block)
        {
            byte[] 输出 = new byte[7];
            //1byte=8bit
            //7byte = 7x8=56bit
            //7x8 = 8x7
            //值<=7 块=8
            if (block.Length != 8)
            {
                throw new Exception();
            }
            for (var bytes = 0; bytes < 7; bytes++)
            {
                byte d = 0;
                for (var bits = 0; bits < 8; bits++)
                {
                    //整数数组位置
                    int 字节下标 = (bytes * 8 + bits) / 7;
                    int 位下标 = (bytes * 8 + bits) % 7;
                    d += (byte)(GetBit(block, 字节下标, 位下标) << bits);
                }
                输出[bytes] = d;
            }
            return 输出;
        }
        /// <summary>
        /// Applies ToBlock56bits to each 7-byte group, so 14 bytes become 16 symbols.
        /// </summary>
        private byte[] ToBlocks(byte[] value)
        {
            if(value.Length % 7 != 0)
            {
                throw new Exception();
            }
            int CNT = value.Length / 7;
            byte[] 输出 = new byte[CNT * 8];
            for (int 集合下标 = 0;集合下标 < CNT; 集合下标++)
            {
                byte[] d = new byte[7];
                Array.Copy(value, 集合下标 * 7, d, 0, 7);
                Array.Copy(ToBlock56bits(d), 0, 输出, 集合下标 * 8, 8);
            }
            return 输出;
        }
        private byte[] ToValue(byte[] blocks)
        {
            if (blocks.Length % 8 != 0)
            {
                throw new Exception();
            }
            int CNT = blocks.Length / 8;
            byte[] 输出 = new byte[CNT * 7];
            for (int 集合下标 = 0; 集合下标 < CNT; 集合下标++)
            {
                byte[] d = new byte[8];
                Array.Copy(blocks, 集合下标 * 8, d, 0, 8);
                Array.Copy(ToValue56bits(d), 0, 输出, 集合下标 * 7, 7);
            }
            return 输出;
        }
        /// <summary>
        /// Returns null unless the length is a multiple of 7. XOR of two values below 128 stays
        /// below 128, so the table index is always in range.
        /// </summary>
        public byte[] 加密(byte[] 内容)
        {
            if(内容.Length % 7 != 0)
            {
                return null;
            }
            byte 前字节 = 0;
            byte[] 二进制 = ToBlocks(内容);
            byte[] 输出 = new byte[二进制.Length];
            for (int 下标 = 0;下标 < 二进制.Length; 下标++)
            {
                输出[下标] = 加密表[前字节 ^ 二进制[下标]];
                前字节 = 输出[下标];
            }
            return ToValue(输出);
        }
        public byte[] 解密(byte[] 密文)
        {
            if (密文.Length % 7 != 0)
            {
                return null;
            }
            byte 前字节 = 0;
            byte[] 二进制 = ToBlocks(密文);
            byte[] 输出 = new byte[二进制.Length];
            for (int 下标 = 0; 下标 < 二进制.Length; 下标++)
            {
                // Undoes the substitution with 解密表, then XORs with the previous ciphertext symbol,
                // which is the value the encryption chained on.
                输出[下标] = (byte)(前字节 ^ 解密表[二进制[下标]]);
                前字节 = 二进制[下标];
            }
            return ToValue(输出);
        }
        /// <summary>
        /// 112 bytes make exactly 128 symbols. Resetting 前字节 for each group keeps the groups
        /// independent, so a 224-byte input comes out as two separate 112-byte calls would.
        /// </summary>
        public byte[] 加密112(byte[] 内容)
        {
            if (内容.Length % 112 != 0)
            {
                return null;
            }
            byte[] 二进制 = ToBlocks(内容);
            byte[] 输出 = new byte[二进制.Length];
            for (int 集合下标 = 0; 集合下标 < 二进制.Length / 128; 集合下标++)
            {
                byte 前字节 = 0;
                for (int 下标 = 0;下标<128;下标++)
                {
                    int 真实下标 = 集合下标 * 128 + 下标;
                    输出[真实下标] = 加密表[前字节 ^ 二进制[真实下标]];
                    前字节 = 输出[真实下标];
                }
            }
            return ToValue(输出);
        }
        /// <summary>
        /// Reverses 加密112 with the same table and restarts the chain every 128 symbols, as 加密112
        /// does.
        /// </summary>
        public byte[] 解密112(byte[] 密文)
        {
            if (密文.Length % 112 != 0)
            {
                return null;
            }
            byte[] 二进制 = ToBlocks(密文);
            byte[] 输出 = new byte[二进制.Length];
            for (int 集合下标 = 0; 集合下标 < 二进制.Length / 128; 集合下标++)
            {
                byte 前字节 = 0;
                for (int 下标 = 0; 下标 < 128; 下标++)
                {
                    int 真实下标 = 集合下标 * 128 + 下标;
                    输出[真实下标] = (byte)(前字节 ^ 解密表[二进制[真实下标]]);
                    前字节 = 二进制[真实下标];
                }
            }
            return ToValue(输出);
        }
    }
}
