/*
 * Parses a firmware image once with FENVAZA_FWInfo and serves its fields as strings. Any exception
 * during parsing leaves IsOK false and 参数 null, so GetParams and GetName need IsOK true.
 */
using System;
using System.Collections.Generic;

namespace IxdeNia
{
    public class FWReader
    {
        public readonly bool IsOK;
        private readonly byte[] 固件;
        private readonly Dictionary<string, FENVAZA_FWInfo.FENVAZA_FWOBJ> 参数;
        public FWReader(byte[] 固件)
        {
            this.固件 = 固件;
            try
            {
                参数 = new FENVAZA_FWInfo().解析(固件);
                IsOK = true;
            }
            catch (Exception)
            {
                IsOK = false;
            }
        }
        public Dictionary<string, string> GetParams(bool 十六进制)
        {
            var r = new Dictionary<string, string>();
            foreach (var c in 参数)
            {
                // Other fields come out in decimal, e.g. Firmware_Address 0x08004000 as 134234112.
                if (十六进制 || c.Value.type == FENVAZA_FWInfo.FENVAZA_FWOBJ.类型.STR)
                {
                    r.Add(c.Key, c.Value.ToString());
                }
                else
                {
                    //十进制整型
                    r.Add(c.Key, c.Value.获得整型(固件).ToString());
                }
            }
            return r;
        }
        public string GetName()
        {
            return 参数["Firmware_Name"].GetSTR();
        }
    }
}
