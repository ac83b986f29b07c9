/*
 * Holds one packet: a single 指令 byte and a 数据 byte array.
 */
namespace IxdeNia
{
    public struct FENVAZALinkPack
    {
        public byte 指令;
        public byte[] 数据;
    }
}
