/*
 * Describes a fixed firmware information layout as a list of named fields, each with a byte offset
 * and a value type, and reads or writes those fields in a firmware byte array. The constructor
 * registers the layout. 解析 makes every field read its bytes into its own data array and returns
 * the fields keyed by name, and the indexer finds one field by name. Numbers are stored
 * little-endian in their slot, while a STR slot holds a 4-byte offset to a length-prefixed UTF-8
 * string elsewhere in the image. A field's data starts empty, so 解码 or a Set method must run
 * before a Get method or 编码 uses it.
 */
using System;
using System.Collections.Generic;

namespace IxdeNia
{
    internal class FENVAZA_FWInfo
    {
        /// <summary>
        /// Searches the registered fields in order and returns the first whose name matches
        /// exactly, or null when none does.
        /// </summary>
        public FENVAZA_FWOBJ this[string 名称]
        {
            get
            {
                foreach(var c in 基本元素列表)
                {
                    if(c.name == 名称)
                    {
                        return c;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Holds the field objects themselves, so the instances returned by the indexer and by 解析
        /// are shared, and decoding another image overwrites their data.
        /// </summary>
        private readonly LinkedList<FENVAZA_FWOBJ> 基本元素列表 = new LinkedList<FENVAZA_FWOBJ>();
        /// <summary>
        /// Each U32 and STR slot takes 4 bytes, so the fields from Info_Version at 1024 to
        /// Firmware_Verify at 1060 sit back to back; Strings_Size is placed apart at 1280.
        /// </summary>
        public FENVAZA_FWInfo()
        {
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Info_Version", FENVAZA_FWOBJ.类型.U32, 1024));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Info_Verify", FENVAZA_FWOBJ.类型.U32, 1028));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Hardware_Version", FENVAZA_FWOBJ.类型.U32, 1032));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Hardware_Name", FENVAZA_FWOBJ.类型.STR, 1036));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Firmware_Block", FENVAZA_FWOBJ.类型.U32, 1040));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Firmware_Address", FENVAZA_FWOBJ.类型.U32, 1044));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Firmware_Size", FENVAZA_FWOBJ.类型.U32, 1048));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Firmware_Version", FENVAZA_FWOBJ.类型.U32, 1052));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Firmware_Name", FENVAZA_FWOBJ.类型.STR, 1056));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Firmware_Verify", FENVAZA_FWOBJ.类型.U32, 1060));
            基本元素列表.AddLast(new FENVAZA_FWOBJ("Strings_Size", FENVAZA_FWOBJ.类型.U32, 1280));
        }
        /// <summary>
        /// Decodes every field in registration order and maps name to field. Dictionary.Add throws
        /// on a repeated name, and a slot that runs past the end of the array makes 解码 throw.
        /// </summary>
        public Dictionary<string,FENVAZA_FWOBJ> 解析(byte[] 固件)
        {
            var r = new Dictionary<string, FENVAZA_FWOBJ>();
            foreach(var c in 基本元素列表)
            {
                c.解码(固件);
                r.Add(c.name, c);
            }
            return r;
        }
        public class FENVAZA_FWOBJ
        {
            /// <summary>
            /// Gives the slot width in bytes, and 0 for a value outside the enum.
            /// </summary>
            static public int 类型长度(类型 类型)
            {
                switch(类型)
                {
                    case 类型.U32:
                        return 4;
                    case 类型.U64:
                        return 8;
                    case 类型.S32:
                        return 4;
                    case 类型.S64:
                        return 8;
                    case 类型.STR:
                        /*
                         * 使用4个索引
                         * 索引物理地址
                         */
                        return 4;
                    default:
                        break;
                }
                return 0;
            }
            public readonly int version;
            public readonly int index;
            public readonly int bytes;
            public readonly 类型 type;
            public readonly string name;
            /// <summary>
            /// False only when the script constructor did not get exactly four comma-separated
            /// parts; the other fields then keep their defaults, such as a null name and 0 bytes.
            /// </summary>
            public readonly bool 有效;
            /// <summary>
            /// Starts empty and is filled by 解码 or a Set method; for numeric types it must hold
            /// exactly bytes bytes before 编码 accepts it.
            /// </summary>
            public byte[] data = new byte[] { };
            public FENVAZA_FWOBJ(string 脚本)
            {
                // 版本,索引,类型,名称
                //1,1024,U32,Info_Version
                var s = 脚本.Split(new char[] { ',' });
                // Convert.ToInt32 and Enum.Parse throw on a bad number or an unknown type name
                // instead of clearing 有效; only the name part is trimmed.
                if (s.Length == 4)
                {
                    version = Convert.ToInt32(s[0]);
                    index = Convert.ToInt32(s[1]);
                    type = (类型)Enum.Parse(typeof(类型), s[2]);
                    bytes = 类型长度(type);
                    name = s[3].Trim();
                    有效 = true;
                    return;
                }
                有效 = false;
            }
            /// <summary>
            /// Fixes the version to 1, which is what the layout in the outer constructor uses.
            /// </summary>
            public FENVAZA_FWOBJ(string 名称, 类型 类型, int 起始地址) : this(1, 名称, 类型, 起始地址) { }
            /// <summary>
            /// The width comes from the type, so a slot size can't be set separately from it.
            /// </summary>
            public FENVAZA_FWOBJ(int 版本, string 名称, 类型 类型, int 起始地址)
            {
                this.version = 版本;
                this.name = 名称;
                this.type = 类型;
                this.index = 起始地址;
                this.bytes = 类型长度(类型);
                this.有效 = true;
            }
            public void 解码(byte[] 固件)
            {
                if(type == 类型.STR)
                {
                    //获取地址
                    uint 偏移 = 0;
                    // The four pointer bytes are combined little-endian: slot bytes 10 05 00 00
                    // give offset 0x0510, that is 1296.
                    偏移 += 固件[index + 3];
                    偏移 *= 256;
                    偏移 += 固件[index + 2];
                    偏移 *= 256;
                    偏移 += 固件[index + 1];
                    偏移 *= 256;
                    偏移 += 固件[index];
                    // A zero pointer marks an empty string, which is how the two-argument 编码
                    // stores empty data.
                    if (偏移 == 0)
                    {
                        data = new byte[] { };
                        return;
                    }
                    // Offsets above 4096 are read as no string, so strings read back only when
                    // they are placed at or below that offset.
                    if(偏移 > 4096)
                    {
                        data = new byte[] { };
                        return;
                    }
                    // The byte at the offset is the string length (0 to 255) and the text follows
                    // it; with length 3 at 1296, data becomes bytes 1297 to 1299.
                    int 长度 = 固件[偏移];
                    data = new byte[长度];
                    Array.Copy(固件, 偏移 + 1, data, 0, 长度);
                    return;
                }
                // Numeric fields keep their raw bytes here; turning them into a value is left to
                // the Get methods.
                data = new byte[bytes];
                Array.Copy(固件, index, data, 0, bytes);
            }
            /// <summary>
            /// Rebuilds the value little-endian by repeated multiplying by 256: data 78 56 34 12
            /// gives 0x12345678. Each Get method throws a plain Exception for a different type, and
            /// indexes past the end while data is still empty.
            /// </summary>
            public uint GetU32()
            {
                if(type == 类型.U32)
                {
                    return 
                        ((((0u 
                        + data[3]) * 256u
                        + data[2]) * 256u
                        + data[1]) * 256u
                        + data[0]);
                }
                throw new Exception();
            }
            public ulong GetU64()
            {
                if (type == 类型.U64)
                {
                    return 
                        ((((((((0UL 
                        + data[7]) * 256UL
                        + data[6]) * 256UL
                        + data[5]) * 256UL
                        + data[4]) * 256UL
                        + data[3]) * 256UL
                        + data[2]) * 256UL
                        + data[1]) * 256UL
                        + data[0]);
                }
                throw new Exception();
            }
            /// <summary>
            /// Because + binds tighter than &lt;&lt;, each step is (previous + byte) &lt;&lt; 8,
            /// which gives the same little-endian order; a top byte of 0x80 or more reaches the
            /// sign bit and yields a negative int.
            /// </summary>
            public int GetS32()
            {
                if(type == 类型.S32)
                {
                    return 
                        (((0 + data[3] << 8)
                         + data[2] << 8)
                         + data[1] << 8)
                         + data[0];
                }
                throw new Exception();
            }
            /// <summary>
            /// Same shift chain as GetS32, but it starts from 0L so all eight bytes fit in a long.
            /// </summary>
            public long GetS64()
            {
                if(type == 类型.S64)
                {
                    return 
                        (((((((0L
                        + data[7] << 8)
                        + data[6] << 8)
                        + data[5] << 8)
                        + data[4] << 8)
                        + data[3] << 8)
                        + data[2] << 8)
                        + data[1] << 8)
                        + data[0];
                }
                throw new Exception();
            }
            /// <summary>
            /// Decodes data as UTF-8 without any length byte, since 解码 has already stripped it.
            /// </summary>
            public string GetSTR()
            {
                if(type == 类型.STR)
                {
                    return System.Text.Encoding.UTF8.GetString(data);
                }
                throw new Exception();
            }
            /// <summary>
            /// Each Set method replaces data with a new array for its own type, least significant
            /// byte first, in the form 编码 writes back; a wrong type throws.
            /// </summary>
            public void SetU32(uint u32)
            {
                if(type == 类型.U32)
                {
                    data = new byte[4];
                    data[3] = (byte)((u32 >> 24) & 0xFF);
                    data[2] = (byte)((u32 >> 16) & 0xFF);
                    data[1] = (byte)((u32 >> 8) & 0xFF);
                    data[0] = (byte)((u32) & 0xFF);
                    return;
                }
                throw new Exception();
            }
            public void SetU64(ulong u64)
            {
                if (type == 类型.U64)
                {
                    data = new byte[8];
                    data[7] = (byte)((u64 >> 56) & 0xFF);
                    data[6] = (byte)((u64 >> 48) & 0xFF);
                    data[5] = (byte)((u64 >> 40) & 0xFF);
                    data[4] = (byte)((u64 >> 32) & 0xFF);
                    data[3] = (byte)((u64 >> 24) & 0xFF);
                    data[2] = (byte)((u64 >> 16) & 0xFF);
                    data[1] = (byte)((u64 >> 8) & 0xFF);
                    data[0] = (byte)((u64) & 0xFF);
                    return;
                }
                throw new Exception();
            }
            public void SetS32(int s32)
            {
                if (type == 类型.S32)
                {
                    data = new byte[4];
                    data[3] = (byte)((s32 >> 24) & 0xFF);
                    data[2] = (byte)((s32 >> 16) & 0xFF);
                    data[1] = (byte)((s32 >> 8) & 0xFF);
                    data[0] = (byte)((s32) & 0xFF);
                    return;
                }
                throw new Exception();
            }
            public void SetS64(long s64)
            {
                if (type == 类型.S64)
                {
                    data = new byte[8];
                    data[7] = (byte)((s64 >> 56) & 0xFF);
                    data[6] = (byte)((s64 >> 48) & 0xFF);
                    data[5] = (byte)((s64 >> 40) & 0xFF);
                    data[4] = (byte)((s64 >> 32) & 0xFF);
                    data[3] = (byte)((s64 >> 24) & 0xFF);
                    data[2] = (byte)((s64 >> 16) & 0xFF);
                    data[1] = (byte)((s64 >> 8) & 0xFF);
                    data[0] = (byte)((s64) & 0xFF);
                    return;
                }
                throw new Exception();
            }
            /// <summary>
            /// Keeps only the UTF-8 bytes; the length byte and the terminating zero are added by
            /// the two-argument 编码.
            /// </summary>
            public void SetSTR(string str)
            {
                if (type == 类型.STR)
                {
                    if(str == "")
                    {
                        data = new byte[] { };
                        return;
                    }
                    data = System.Text.Encoding.UTF8.GetBytes(str);
                    return;
                }
                throw new Exception();
            }
            /// <summary>
            /// Numbers print as hex, U32 with 8 digits and U64 with 16. Signed values print "-0x"
            /// and the magnitude, so S32 -5 gives "-0x00000005"; S64 also pads to 8 digits and
            /// grows when the value needs more.
            /// </summary>
            public override string ToString()
            {
                switch (type)
                {
                    case 类型.U32:
                        return string.Format("0x{0:X8}", GetU32());
                    case 类型.U64:
                        return string.Format("0x{0:X16}", GetU64());
                    case 类型.S32:
                        {
                            var si32 = GetS32();
                            if (si32 < 0)
                            {
                                return string.Format("-0x{0:X8}", -si32);
                            }
                            return string.Format("0x{0:X8}", si32);
                        }
                    case 类型.S64:
                        {
                            var si64 = GetS64();
                            if (si64 < 0)
                            {
                                return string.Format("-0x{0:X8}", -si64);
                            }
                            return string.Format("0x{0:X8}", si64);
                        }
                    case 类型.STR:
                        return GetSTR();
                    default:
                        break;
                }
                return "";
            }
            /// <summary>
            /// Reads a number straight from the image at index, leaving data untouched, and returns
            /// it widened to long; STR throws because its slot is a pointer.
            /// </summary>
            public long 获得整型(byte[] 固件)
            {
                switch (type)
                {
                    case 类型.STR:
                        throw new Exception();
                    case 类型.U32:
                        return ((((0L
                        + 固件[index + 3]) * 256L
                        + 固件[index + 2]) * 256L
                        + 固件[index + 1]) * 256L
                        + 固件[index]);
                    case 类型.U64:
                        return ((((((((0L
                        + 固件[index + 7]) * 256L
                        + 固件[index + 6]) * 256L
                        + 固件[index + 5]) * 256L
                        + 固件[index + 4]) * 256L
                        + 固件[index + 3]) * 256L
                        + 固件[index + 2]) * 256L
                        + 固件[index + 1]) * 256L
                        + 固件[index]);
                    // Here too + binds before <<, so the last step is the int ((b3*256 + b2)*256 +
                    // b1) << 8 plus b0, and a negative int is sign-extended when returned as long.
                    case 类型.S32:
                        return (((0 + 固件[index + 3]) * 256
                        + 固件[index + 2]) * 256
                        + 固件[index + 1] << 8)
                        + 固件[index];
                    // The first six steps multiply by 256 and the last shifts by 8, which gives
                    // the same little-endian long.
                    case 类型.S64:
                        return (((((((0L
                        + 固件[index + 7]) * 256L
                        + 固件[index + 6]) * 256L
                        + 固件[index + 5]) * 256L
                        + 固件[index + 4]) * 256L
                        + 固件[index + 3]) * 256L
                        + 固件[index + 2]) * 256L
                        + 固件[index + 1] << 8)
                        + 固件[index];
                    default:
                        break;
                }
                throw new Exception();
            }
            /// <summary>
            /// Follows the string pointer the same way 解码 does but returns the text directly
            /// without changing data; a zero pointer or one above 4096 gives "".
            /// </summary>
            public string 获得字符串(byte[] 固件)
            {
                if (type == 类型.STR)
                {
                    //获取地址
                    int 偏移 = 0;
                    偏移 += 固件[index + 3];
                    偏移 *= 256;
                    偏移 += 固件[index + 2];
                    偏移 *= 256;
                    偏移 += 固件[index + 1];
                    偏移 *= 256;
                    偏移 += 固件[index];
                    if (偏移 == 0 || 偏移 > 4096)
                    {
                        return "";
                    }
                    return System.Text.Encoding.UTF8.GetString(固件, 偏移 + 1, 固件[偏移]);
                }
                throw new Exception();
            }
            /// <summary>
            /// Only for numeric fields, since a string also needs room in the string area; data
            /// must be exactly bytes long, as it is after a matching Set or 解码.
            /// </summary>
            public void 编码(ref byte[] 固件)
            {
                if(type == 类型.STR)
                {
                    throw new Exception();
                }
                if(data.Length != bytes)
                {
                    throw new Exception();
                }
                Array.Copy(data, 0, 固件, index, bytes);
            }
            /// <summary>
            /// Handles every type. 字符串偏移 is the next free byte of the string area and moves past
            /// each string written, so STR fields must be encoded one after another with the same
            /// variable.
            /// </summary>
            public void 编码(ref byte[] 固件,ref int 字符串偏移)
            {
                if (type == 类型.STR)
                {
                    if (data.Length == 0)
                    {
                        // Empty text is stored as a zero pointer and takes no room in the string
                        // area.
                        固件[index + 0] = 0;
                        固件[index + 1] = 0;
                        固件[index + 2] = 0;
                        固件[index + 3] = 0;
                        return;
                    }
                    //索引物理地址
                    int 偏移 = 字符串偏移;
                    //填充字符串
                    固件[字符串偏移++] = (byte)data.Length;
                    Array.Copy(data, 0, 固件, 字符串偏移, data.Length);
                    字符串偏移 += data.Length;
                    固件[字符串偏移++] = 0;
                    //附加索引
                    固件[index + 0] = (byte)((偏移) & 0xFF);
                    固件[index + 1] = (byte)((偏移 >> 8) & 0xFF);
                    固件[index + 2] = (byte)((偏移 >> 16) & 0xFF);
                    固件[index + 3] = (byte)((偏移 >> 24) & 0xFF);
                    return;
                }
                if (data.Length != bytes)
                {
                    throw new Exception();
                }
                Array.Copy(data, 0, 固件, index, bytes);
            }
            public enum 类型
            {
                U32 = 0,
                U64 = 1,
                S32 = 2,
                S64 = 3,
                STR = 4
            }
        }
    }
}
