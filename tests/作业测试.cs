/*
 * Runs FDIEXE as a separate process per command-line mode and checks its standard output: -s lists
 * ports, -f reads a firmware file, and -t and -p talk over a socat pty pair to FDIDevice, which
 * keeps the flashed image in a file.
 */
using System.IO;
using System.IO.Ports;
using Xunit;

namespace Tests
{
    // 每个作业按用户的方式运行FDIEXE
    public class 作业测试
    {
        [Fact]
        public void 列出串口()
        {
            Assert.Equal("COM=" + string.Join("|", SerialPort.GetPortNames()) + "\n", 测试辅助.FDIEXE("-s"));
        }

        [Fact]
        public void 解析固件文件()
        {
            using (var 辅助 = new 测试辅助())
            {
                string 文件 = Path.Combine(辅助.目录, "a.fdi");
                File.WriteAllBytes(文件, 测试辅助.制作FDI(1000));
                string 输出 = 测试辅助.FDIEXE("-f", "FW=" + 文件);
                // -f prints integers in decimal: 134234112 is 0x08004000 and 16910108 is
                // 0x0102071C.
                Assert.Contains("Firmware_Name：Firmware_Name-测试\n", 输出);
                Assert.Contains("Firmware_Address：134234112\n", 输出);
                Assert.Contains("Firmware_Version：16910108\n", 输出);
            }
        }

        [Fact]
        public void 读取设备信息()
        {
            using (var 辅助 = new 测试辅助())
            {
                string 镜像 = Path.Combine(辅助.目录, "image.bin");
                File.WriteAllBytes(镜像, 测试辅助.制作FDI(500));
                辅助.启动串口对();
                辅助.启动设备(镜像);
                string 输出 = 测试辅助.FDIEXE("-t", "COM=" + 辅助.电脑端);
                Assert.Contains("产品Hardware_Name：Hardware_Name-测试\n", 输出);
                // The same version read from the device prints in hex.
                Assert.Contains("产品Firmware_Version：0x0102071C\n", 输出);
            }
        }

        [Fact]
        public void 读取设备信息超时()
        {
            using (var 辅助 = new 测试辅助())
            {
                辅助.启动串口对();
                // No device is started, so the request goes unanswered.
                Assert.Equal("Error:连接超时\n", 测试辅助.FDIEXE("-t", "COM=" + 辅助.电脑端));
            }
        }

        [Fact]
        public void 烧写固件()
        {
            using (var 辅助 = new 测试辅助())
            {
                string 文件 = Path.Combine(辅助.目录, "a.fdi");
                string 镜像 = Path.Combine(辅助.目录, "image.bin");
                //程序不是112的整数倍
                byte[] 固件 = 测试辅助.制作FDI(3001);
                File.WriteAllBytes(文件, 固件);
                辅助.启动串口对();
                辅助.启动设备(镜像);
                string 输出 = 测试辅助.FDIEXE("-p", "FW=" + 文件, "COM=" + 辅助.电脑端);
                // The 0xC400 = 50176 byte header makes 448 packets of 112 and the 3001 program
                // bytes make 27, plus 0x04: 476 packets, so the first acknowledgement prints 1/476
                // = 0.21%.
                Assert.StartsWith("00.21%\n", 输出);
                Assert.EndsWith("100.00%\n", 输出);
                Assert.Equal(固件, File.ReadAllBytes(镜像));
            }
        }

        [Fact]
        public void 烧写失败()
        {
            using (var 辅助 = new 测试辅助())
            {
                File.WriteAllBytes(Path.Combine(辅助.目录, "a.fdi"), 测试辅助.制作FDI(200));
                辅助.启动串口对();
                string 输出 = 测试辅助.FDIEXE("-p", "FW=" + Path.Combine(辅助.目录, "a.fdi"), "COM=" + 辅助.电脑端);
                Assert.Equal("Error:烧写失败请重新烧写!\n", 输出);
            }
        }
    }
}
