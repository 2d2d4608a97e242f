/*
 * Static helpers shared by the service and the task class: reading settings text, little-endian
 * packing of ints and longs for the wire frames, UTF-8 conversion, reading marker-delimited header
 * fields, scanning HTML tags for attribute values, and reading process facts. Each helper is
 * self-contained and returns an empty or null value rather than throwing on missing input, except
 * the byte helpers, which assume the indexes are in range.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

using System.Net.NetworkInformation;


namespace pandaWebDown
{
    public partial class publicSub
    {
        // 系统是否32位：64位进程必然运行在64位系统上
        public static bool Is32Bit(bool exeIs32Bit)
        {
            if (!exeIs32Bit) return false;
            return !Environment.Is64BitOperatingSystem;
        }
        // 当前进程是否32位
        public static bool getMyExeIs32Bit()
        {
            return !Environment.Is64BitProcess;
        }
        // 读取文件全部文本，失败返回""
        public static string readToFileString(string fileName)
        {
            try
            {
                return System.IO.File.ReadAllText(fileName);
            }
            catch
            {
                return "";
            }
        }
        // 读取<name>与</name>之间的内容，不区分大小写，没有返回null
        public static string readToXml(string text, string name)
        {
            if (text == null || name == null) return null;
            // Only the first <name> is used. E.g. text "<myport> 9011 </myport>" with name
            // "myport" returns "9011" after Trim; a missing closing tag returns null.
            int pos = text.IndexOf("<" + name + ">", StringComparison.OrdinalIgnoreCase);
            if (pos == -1) return null;
            pos += name.Length + 2;
            int pos2 = text.IndexOf("</" + name + ">", pos, StringComparison.OrdinalIgnoreCase);
            if (pos2 == -1) return null;
            return text.Substring(pos, pos2 - pos).Trim();
        }
        // 是否整数：数字，可带前导'-'
        public static bool IsNumeric(string s, int a, int b)
        {
            // The a and b arguments are not read. "" and a lone "-" fail, and the digit count is
            // unlimited, so range is left to the caller's Parse.
            if (s == null) return false;
            int start = s.StartsWith("-") ? 1 : 0;
            if (s.Length <= start) return false;
            for (int i = start; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9') return false;
            }
            return true;
        }
        // 8字节、4字节数值，低字节在前
        public static long byteToLong(byte[] data, int start)
        {
            long v = 0;
            // Builds the value from the highest index down, so data[start] ends up as the lowest
            // byte; e.g. bytes 01 02 then six zeros give 0x0201 = 513.
            for (int i = 7; i >= 0; i--) v = (v << 8) | data[start + i];
            return v;
        }
        public static void longToByte(byte[] data, int start, long v)
        {
            for (int i = 0; i < 8; i++) data[start + i] = (byte)(v >> (8 * i));
        }
        public static int byteToInt(byte[] data, int start)
        {
            // The byte at start+3 is shifted into the sign bit, so a value with its top bit set
            // comes back negative.
            return data[start] | (data[start + 1] << 8) | (data[start + 2] << 16) | (data[start + 3] << 24);
        }
        public static void intToByte(byte[] data, int start, int v)
        {
            for (int i = 0; i < 4; i++) data[start + i] = (byte)(v >> (8 * i));
        }
        // 当前进程占用的内存(MB)
        public static int getMyProcessUseMemory()
        {
            // The working set is converted to whole megabytes; integer division truncates, so 1.9
            // MB reads as 1.
            return (int)(System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024);
        }
        // UTF-8编码转换
        public static byte[] stringToBytes(string str)
        {
            return System.Text.Encoding.UTF8.GetBytes(str);
        }
        public static string bytesToString(byte[] data, int start, int length)
        {
            return System.Text.Encoding.UTF8.GetString(data, start, length);
        }
        // 读取[<[name}>}与{<{/name]>]之间的内容，没有返回""
        public static string readToPandaSaveString(string name, ref string code)
        {
            if (code == null) return "";
            // The start marker ends in "}>}", so asking for "d1" never matches the field
            // "[<[d10}>}". E.g. code "[<[d1}>}abc{<{/d1]>]" gives "abc"; a missing marker gives
            // "".
            string startMark = "[<[" + name + "}>}";
            int pos = code.IndexOf(startMark, StringComparison.Ordinal);
            if (pos == -1) return "";
            pos += startMark.Length;
            int pos2 = code.IndexOf("{<{/" + name + "]>]", pos, StringComparison.Ordinal);
            if (pos2 == -1) return "";
            return code.Substring(pos, pos2 - pos);
        }
        // 标签结束'>'的位置，最多查找maxLength个字符，没有返回0
        public static int labelMainInfoCode(ref string code, int start, int maxLength)
        {
            if (code == null || start < 0 || start >= code.Length) return 0;
            // Returns the absolute index of the '>', searching at most maxLength characters from
            // start; callers treat 0 as not found.
            int pos = code.IndexOf('>', start, Math.Min(maxLength, code.Length - start));
            return pos == -1 ? 0 : pos;
        }
        // 标签中key=后的值，可带引号，没有返回""
        public static string labelKeyWordValue(string label, string key)
        {
            if (label == null || key == null || key == "") return "";
            int pos = label.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            for (; pos != -1; pos = label.IndexOf(key, pos + 1, StringComparison.OrdinalIgnoreCase))
            {
                // Matches preceded by a letter, digit or '-' are skipped, so "charset" is not
                // found inside "x-charset".
                if (pos > 0 && (char.IsLetterOrDigit(label[pos - 1]) || label[pos - 1] == '-')) continue;
                int i = pos + key.Length;
                while (i < label.Length && label[i] == ' ') i++;
                if (i >= label.Length || label[i] != '=') continue;
                i++;
                while (i < label.Length && label[i] == ' ') i++;
                if (i >= label.Length) return "";
                int end;
                // A quoted value runs to the matching quote; an unquoted one stops at space, ';',
                // '>' or a quote. E.g. in content="text/html; charset=gb2312" the key charset
                // gives gb2312.
                if (label[i] == '"' || label[i] == '\'')
                {
                    end = label.IndexOf(label[i], i + 1);
                    i++;
                }
                else end = label.IndexOfAny(" ;>\"'".ToCharArray(), i);
                if (end == -1) end = label.Length;
                return label.Substring(i, end - i).Trim();
            }
            return "";
        }
        // 网站基础地址 scheme://host[:port]/
        public static string analyseWebsiteBaseAddress(string url)
        {
            if (url == null) url = "";
            url = url.Trim();
            int pos = url.IndexOf("://");
            if (pos == -1)
            {
                url = "http://" + url;
                pos = 4;
            }
            int end = url.IndexOfAny("/?#\\".ToCharArray(), pos + 3);
            if (end == -1) end = url.Length;
            return url.Substring(0, end) + "/";
        }
        // 系统(WinINet)中该地址的cookie，含HttpOnly，读取失败返回null
        public static string getCookieForSystem(Uri url)
        {
            try
            {
                // Any exception, including a null url, returns null.
                return dataManage_cookie.GetCookies(url.ToString());
            }
            catch
            {
                return null;
            }
        }
    }
}
