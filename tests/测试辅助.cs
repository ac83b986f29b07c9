/*
 * Helps the job tests run processes: FDIEXE and FDIDevice through dotnet from the test output
 * folder, and socat for a linked pty pair inside a fresh temp folder. 制作FDI builds firmware files.
 * An instance owns the folder and the processes it starts, and Dispose kills them and deletes the
 * folder.
 */
using IxdeNia;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests
{
    // 运行FDIEXE, socat串口对和设备替身
    internal sealed class 测试辅助 : IDisposable
    {
        public readonly string 目录 = Directory.CreateTempSubdirectory("fdi").FullName;
        private Process socat;
        private Process 设备;

        public string 电脑端 => Path.Combine(目录, "pc");

        public static Process 启动(string 文件, params string[] 参数)
        {
            var 信息 = new ProcessStartInfo(文件)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            foreach (var c in 参数)
            {
                信息.ArgumentList.Add(c);
            }
            return Process.Start(信息);
        }

        private static string 程序集(string 名称)
        {
            return Path.Combine(AppContext.BaseDirectory, 名称 + ".dll");
        }

        public static string FDIEXE(params string[] 参数)
        {
            var 参数表 = new string[参数.Length + 1];
            参数表[0] = 程序集("FDIEXE");
            Array.Copy(参数, 0, 参数表, 1, 参数.Length);
            using (var p = 启动("dotnet", 参数表))
            {
                // Output is read to the end before WaitForExit so that a full stdout pipe cannot
                // block the child.
                string 输出 = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return 输出;
            }
        }

        public void 启动串口对()
        {
            socat = 启动("socat", "-d", "-d",
                "pty,raw,echo=0,link=" + 电脑端, "pty,raw,echo=0,link=" + Path.Combine(目录, "dev"));
            // -d -d makes socat log to stderr; lines are read until the transfer loop message, so
            // both pty links exist before use. At end of stream ReadLine gives null, null == false
            // is false, and the loop ends.
            while (socat.StandardError.ReadLine()?.Contains("starting data transfer loop") == false)
            {
            }
        }

        public void 启动设备(string 镜像)
        {
            设备 = 启动("dotnet", 程序集("FDIDevice"), Path.Combine(目录, "dev"), 镜像);
            // Blocks until the device prints its first line, which happens after its port is open.
            设备.StandardOutput.ReadLine();
        }

        // FDI文件: 固件头(0xC400字节) + 程序
        public static byte[] 制作FDI(int 程序长度)
        {
            byte[] 固件 = new byte[0xC400 + 程序长度];
            // Seeding with the length makes the program bytes the same for the same length.
            new Random(程序长度).NextBytes(new Span<byte>(固件, 0xC400, 程序长度));
            var 信息 = new FENVAZA_FWInfo();
            var 固件头 = 信息.解析(固件);
            int 字符串偏移 = 1284;
            foreach (var c in 固件头.Values)
            {
                if (c.type == FENVAZA_FWInfo.FENVAZA_FWOBJ.类型.STR)
                {
                    c.SetSTR(c.name + "-测试");
                }
                else
                {
                    // E.g. Firmware_Version becomes 0x0102071C.
                    c.SetU32((uint)(0x01020300 + c.index));
                }
            }
            信息["Firmware_Address"].SetU32(0x08004000);
            foreach (var c in 固件头.Values)
            {
                // Both arguments are by ref, so the offset one call leaves, starting from 1284, is
                // where the next call begins.
                c.编码(ref 固件, ref 字符串偏移);
            }
            return 固件;
        }

        public void Dispose()
        {
            foreach (var p in new[] { 设备, socat })
            {
                if (p != null)
                {
                    p.Kill(true);
                    p.WaitForExit();
                }
            }
            Directory.Delete(目录, true);
        }
    }
}
