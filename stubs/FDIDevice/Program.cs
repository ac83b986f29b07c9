// 设备替身: a stand-in for the FDI device's bootloader, which these machines lack.
// dotnet run --project stubs/FDIDevice -- <串口> <镜像文件>
// 镜像文件 = 固件头(0xC400字节) + 程序; 0x01 读固件头, 0x02 写固件头, 0x03 写程序, 0x04 保存镜像.
using IxdeNia;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace FDIDevice
{
    class Program
    {
        private const int 固件头公共部分字节数 = 0xC400;

        static void Main(string[] args)
        {
            string 镜像 = args[1];
            byte[] 固件头 = new byte[固件头公共部分字节数];
            MemoryStream 程序 = new MemoryStream();
            if (File.Exists(镜像))
            {
                byte[] 文件 = File.ReadAllBytes(镜像);
                Array.Copy(文件, 固件头, Math.Min(文件.Length, 固件头公共部分字节数));
                if (文件.Length > 固件头公共部分字节数)
                {
                    程序.Write(文件, 固件头公共部分字节数, 文件.Length - 固件头公共部分字节数);
                }
            }
            SerialPort serial = new SerialPort(args[0], 921600, Parity.None, 8, StopBits.One);
            serial.Open();
            FDILink 链路 = new FDILink((buf) =>
            {
                serial.Write(buf, 0, buf.Length);
            });
            serial.DataReceived += delegate (object obj, SerialDataReceivedEventArgs target)
            {
                var buf = new byte[serial.BytesToRead];
                serial.Read(buf, 0, buf.Length);
                链路.接收数据(buf, -1);
                while (链路.接收队列.TryDequeue(out FENVAZALinkPack 包))
                {
                    byte[] 应答 = new byte[] { };
                    if (包.指令 == 0x01)
                    {
                        应答 = 固件头;
                    }
                    else if (包.指令 == 0x02 || 包.指令 == 0x03)
                    {
                        uint 地址 = BitConverter.ToUInt32(包.数据, 0);
                        应答 = 包.数据[..4];
                        if (包.指令 == 0x02)
                        {
                            if (地址 == 0)
                            {
                                程序 = new MemoryStream();
                            }
                            Array.Copy(包.数据, 4, 固件头, 地址, 包.数据.Length - 4);
                        }
                        else
                        {
                            //Firmware_Address 在固件头1044
                            程序.Position = 地址 - BitConverter.ToUInt32(固件头, 1044);
                            程序.Write(包.数据, 4, 包.数据.Length - 4);
                        }
                    }
                    else if (包.指令 == 0x04)
                    {
                        using (FileStream fs = new FileStream(镜像, FileMode.Create))
                        {
                            fs.Write(固件头, 0, 固件头.Length);
                            程序.WriteTo(fs);
                        }
                    }
                    链路.发送(new FENVAZALinkPack { 指令 = 包.指令, 数据 = 应答 });
                }
            };
            Console.WriteLine("就绪: {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
