/*
 * A console tool that, depending on its arguments, lists serial ports that can be opened, prints
 * the parameters parsed from a firmware file, asks a device on a serial port for its information,
 * or writes firmware to that device. Main turns the arguments into local flags and reads the whole
 * firmware file once. It then runs each requested action in a fixed order: search, firmware parse,
 * target query, program. Each action builds a 全自动烧录 whose constructor does the work and reports
 * failure through ErrMsg. Any exception thrown in these actions is caught and printed as "Error:"
 * plus its message.
 */
using IxdeNia;
using System;
using System.IO.Ports;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FDI固件写入EXE
{
    class Program
    {
        static void Main( string[] args )
        {
            #region 解析命令行参数
            {
				string path = null;
                string com = null;
                bool control_firmware = false;
                bool control_program = false;
                bool control_target = false;
                bool control_search = false;
                // An argument that splits on '=' into exactly two parts is a key/value pair, with
                // the key compared case-insensitively; anything else is treated as a flag. For
                // example "com=COM3" sets com to "COM3", while "FW=a=b" splits into three parts
                // and falls through to the flag switch, where it is ignored.
                foreach ( string line in args )
                {
					string[] arg = line.Split( '=' );
					if ( arg.Length == 2 )
					{
						// If a key is repeated, the later value overwrites the earlier one.
						if ( arg[0].ToUpper() == "COM" )
						{
							com = arg[1];
						}
						else if ( arg[0].ToUpper() == "FW" )
						{
							path = arg[1];
						}
					}
					else
					{
						string 选项 = line.ToLower();
						// Flags are matched after lowercasing, so "-F" works like "-f"; unknown
						// flags are ignored.
						switch ( 选项 )
						{
							case "-s":
							case "--s":
								control_search = true;
								break;
							case "-f":
							case "--firmware":
								control_firmware = true;
								break;
							case "-p":
							case "--program":
								control_program = true;
								break;
							case "-t":
							case "--target":
								control_target = true;
								break;
							default:
								break;
						}
					}
                }
                #endregion
                #region 程序应用开始
                try
                {
					if ( control_search )
					{
						// A single SerialPort object is reused for every name. A port is listed
						// only if Open does not throw, and failures are swallowed by the empty
						// catch. Output looks like "COM=COM1|COM3"; with no usable port it is just
						// "COM=".
						string[] ports = SerialPort.GetPortNames();
						SerialPort serial = new SerialPort();
						StringBuilder sb = new StringBuilder();
						sb.Append( "COM=" );
						foreach ( var port in ports )
						{
							try
							{
								serial.PortName = port;
								serial.Open();
								serial.Close();
								if ( !serial.IsOpen )
								{
									sb.Append( port + "|" );
								}
							}
							catch ( Exception )
							{

							}
						}
						string s = sb.ToString();
						if ( s.EndsWith( "|" ) )
						{
							Console.WriteLine( s.Substring( 0, s.Length - 1 ) );
						}
						else
						{
							Console.WriteLine( s );
						}
					}
                    // The file is read here once, and the parse and program actions both use it. A
                    // missing file makes the FileStream constructor throw, which ends in the outer
                    // catch.
                    byte[] data = null;
                    if ( path != null )
                    {
                        using ( FileStream fs = new FileStream( path, FileMode.Open ) )
                        {
                            data = new byte[fs.Length];
                            fs.Read( data, 0, data.Length );
                        }
                    }
                    // The actions are not exclusive and can run one after another; a return for a
                    // missing argument also skips every later action.
                    if ( control_firmware )//解析
                    {
                        if ( path == null )
                        {
                            Console.WriteLine( "请输入固件路径" );
                            return;
                        }
						if ( data == null )
						{
							Console.WriteLine( "无法打开固件路径" );
							return;
						}
                        全自动烧录 解析固件 = new 全自动烧录( data );
                        if ( 解析固件.ErrMsg != null )
                        {
                            Console.WriteLine( "Error:{0}", 解析固件.ErrMsg );
                        }
                        else
                        {
                            foreach ( var item in 解析固件.GetParams() )
                            {
                                Console.WriteLine( "{0}：{1}", item.Key, item.Value );
                            }
                        }
                    }
                    if ( control_target )
                    {
                        if ( com == null )
                        {
                            Console.WriteLine( "请输入串口号" );
                            return;
                        }
                        全自动烧录 检索串口 = new 全自动烧录( com );
                        if ( 检索串口.ErrMsg != null )
                        {
                            Console.WriteLine( "Error:{0}", 检索串口.ErrMsg );
                        }
                    }
                    if ( control_program )
                    {
						if ( path == null )
						{
							Console.WriteLine( "请输入固件路径" );
							return;
						}
						if ( data == null )
						{
							Console.WriteLine( "无法打开固件路径" );
							return;
						}
						if ( com == null )
						{
							Console.WriteLine( "请输入串口号" );
							return;
						}
                        全自动烧录 执行烧录 = new 全自动烧录( data, com );
                        if ( 执行烧录.ErrMsg != null )
                        {
                            Console.WriteLine( "Error:{0}", 执行烧录.ErrMsg );
                            return;
                        }
                    }
                    #endregion
                }
                catch ( Exception e )
                {
                    Console.WriteLine( "Error:{0}", e.Message );
                    return;
                }
            }
        }

        /// <summary>
        /// Each constructor performs one whole action synchronously and leaves ErrMsg null on
        /// success or sets it to a message on failure.
        /// </summary>
        private class 全自动烧录
        {
            private delegate void EchoHandler();

            /// <summary>
            /// Split point between the header part and the payload. Firmware shorter than this
            /// throws while being split.
            /// </summary>
            private const int 固件头公共部分字节数 = 0xC400;

            readonly FWReader fwreader;

            public readonly string ErrMsg;

            public 全自动烧录( byte[] 固件, string 串口 )
            {
                byte[] 固件头公共部分 = new byte[固件头公共部分字节数];
                // For example, a 0x10000-byte file gives a 0xC400-byte header and a 0x3C00-byte
                // payload copied from offset 0xC400.
                byte[] 固件有效成分 = new byte[固件.Length - 固件头公共部分字节数];
                Array.Copy( 固件, 0, 固件头公共部分, 0, 固件头公共部分字节数 );
                Array.Copy( 固件, 固件头公共部分字节数, 固件有效成分, 0, 固件.Length - 固件头公共部分字节数 );
                // The parser is given the whole file, not the split parts.
                fwreader = new FWReader( 固件 );
                if ( fwreader.IsOK == false )
                {
                    ErrMsg = "FDI文件解析错误";
                    return;
                }
                SerialPort serial = new SerialPort();
                serial.PortName = 串口;
                serial.Parity = Parity.None;
                serial.BaudRate = 921600;
                serial.DataBits = 8;
                serial.StopBits = StopBits.One;
                serial.Open();
                // Progress is printed only when it rises, so receive events that bring no progress
                // add no lines; 42.5 prints as "42.50%".
                Double 之前进度 = 0;
                if ( serial.IsOpen )
                {
                    // Outgoing frames go straight to the port. Replies arrive on the DataReceived
                    // event and are passed to FW.接收数据, and that handler is attached before 烧写程序 is
                    // called.
                    FDILink 链路 = new FDILink( ( buf ) =>
                    {
                        serial.Write( buf, 0, buf.Length );
                    } );
                    FDI_FWWriter FW = new FDI_FWWriter( 链路, false );
                    serial.DataReceived += delegate ( object obj, SerialDataReceivedEventArgs target )
                    {
                        var buf = new byte[serial.BytesToRead];
                        serial.Read( buf, 0, buf.Length );
                        FW.接收数据( buf, -1 );
                        var 目前进度 = FW.进度;
                        if ( 之前进度 < 目前进度 )
                        {
                            Console.WriteLine( "{0:00.00}%", 目前进度 );
                            之前进度 = 目前进度;
                        }
                    };
                    // The address is parsed as a hex string, so "08004000" becomes 0x08004000.
                    string 固件地址 = fwreader.GetParams( true )["Firmware_Address"];
                    FW.烧写程序( 固件头公共部分, 固件有效成分, Convert.ToUInt32( 固件地址, 16 ) );
                    // A false result from 等待完成 records the failure; the port is closed afterwards
                    // in either case.
                    if ( FW.等待完成() == false )
                    {
                        ErrMsg = "烧写失败请重新烧写!";
                    }
                }
				serial.Close();
            }

            /// <summary>
            /// Parse-only path: no serial port is touched, and only FWReader's result matters here.
            /// </summary>
            public 全自动烧录( byte[] 固件 )
            {
                byte[] 固件头公共部分 = new byte[固件头公共部分字节数];
                Array.Copy( 固件, 0, 固件头公共部分, 0, 固件头公共部分字节数 );
                fwreader = new FWReader( 固件 );
                if ( fwreader.IsOK == false )
                {
                    ErrMsg = "FDI文件解析错误";
                    return;
                }
            }

            /// <summary>
            /// Queries the device without firmware, so fwreader stays null here.
            /// </summary>
            public 全自动烧录( string 串口 )
            {
                SerialPort serial = new SerialPort();
                serial.PortName = 串口;
                serial.Parity = Parity.None;
                serial.BaudRate = 921600;
                serial.DataBits = 8;
                serial.StopBits = StopBits.One;
                serial.Open();
                if ( serial.IsOpen )
                {
                    FDILink 链路 = new FDILink( ( buf ) =>
                    {
                        serial.Write( buf, 0, buf.Length );
                    } );
                    FDI_FWWriter FW = new FDI_FWWriter( 链路, false );
                    serial.DataReceived += delegate ( object obj, SerialDataReceivedEventArgs target )
                    {
                        var buf = new byte[serial.BytesToRead];
                        serial.Read( buf, 0, buf.Length );
                        FW.接收数据( buf, -1 );
                    };
                    // A null result is treated as no reply from the device and reported as a
                    // timeout.
                    Dictionary<string, string> 产品信息 = FW.获得设备信息();
                    if ( 产品信息 != null )
                    {
                        foreach ( var item in 产品信息 )
                        {
                            Console.WriteLine( "产品{0}：{1}", item.Key, item.Value );
                        }
                    }
                    else
                    {
                        ErrMsg = "连接超时";
                    }
                    // The port is closed here only when it was reported open.
                    serial.Close();
                }
            }

            public string GetName()
            {
                // Returns null when fwreader was never set, as after the serial-only constructor.
                return fwreader?.GetName();
            }

            public Dictionary<string, string> GetParams()
            {
                // GetParams(false) is used here, while the write path reads Firmware_Address from
                // GetParams(true).
                return fwreader?.GetParams( false );
            }
        }
    }
}
