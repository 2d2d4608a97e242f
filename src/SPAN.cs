/*
 * Plain data holders for a piece of page text and its styling. SPAN carries a text fragment (str),
 * its link, offsets and a CSS record; CSS holds font, colour, size and emphasis values. In the
 * shown code webDown fills only str, link and css.link when it decodes a task header and writes
 * those three back out, so every other field keeps its initializer or constructor default.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

using System.Net.NetworkInformation;

namespace pandaWebDown
{
    public class SPAN
    {
        public CSS css;
        public bool p = true;
        public ushort ta = 0;
        public ushort tr = 0;
        public ushort td = 0;

        public ushort di = 0;
        public ushort ul = 0;
        public ushort li = 0;

        public ushort dl = 0;
        public ushort dd = 0;

        public byte sort = 0;
        public string str = "";
        public string link = "";

        public int start = 0;
        public int end = 0;

        public string code = "";

        public int bpNumberSave = -1;
        public int myNumber = -1;

        public short heft = 0;
        public int strLength = 0;
        public SPAN()
        {
            p = true;
            str = "";
            link = "";
        }
    }
    public class CSS
    {
        public string name;
        public string font;
        public string color;
        public short size;
        public bool strong;
        public bool em;
        public string link;
        public string tt;
        public byte heft;
        public bool display;
        public CSS()
        {
            name = "";
            font = "";
            color = "";
            // size starts at -1 rather than 0, and display starts true.
            size = -1;
            strong = false;
            em = false;
            link = "";
            tt = "";
            heft = 0;
            display = true;
        }
    }
}
