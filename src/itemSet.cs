/*
 * Holds one item's download settings and per-thread bookkeeping, and packs three of them into a
 * 30-byte record: four 0xFF marker bytes, then itemNumber at offset 4, itemRunStartDT at 12 and
 * threadMaxCount at 20. recodeMyItemData reads the same offsets back.
 */
using System.Collections.Concurrent;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;

namespace pandaWebDown
{
    public class itemSet
    {
        public long itemNumber = 0;
        public long itemRunStartDT = 0;
        public int threadMaxCount = 2;
        public byte itemSysDownJSSort = 0;
        public byte itemPageDownJSSort = 0;
        public Thread[] allThread = null;
        public long[] threadNowRunDT = null;
        public byte[] threadEstate = null;
        public bool isRun = true;
        public int myItemNumber = 0;
        public int downThreadMemSize = 1024;

        //编码
        public byte[] createMyItemData()
        {
            // Record length must match the 30-byte check in recodeMyItemData.
            byte[] myResult = new byte[30];
            myResult[0] = 0xFF;
            myResult[1] = 0xFF;
            myResult[2] = 0xFF;
            myResult[3] = 0xFF;
            publicSub.longToByte(myResult, 4, itemNumber);
            publicSub.longToByte(myResult, 12, itemRunStartDT);
            publicSub.intToByte(myResult, 20, threadMaxCount);
            return myResult;
        }
        //提取
        public bool recodeMyItemData(byte[] data, int start)
        {
            // Needs 30 bytes from start plus the four 0xFF markers; for example start 10 requires
            // data.Length of at least 40. On failure no field changes.
            if ((data.Length >= start + 30) && data[start] == 0xFF && data[start + 1] == 0xFF && data[start + 2] == 0xFF && data[start + 3] == 0xFF)
            {
                itemNumber = publicSub.byteToLong(data, start + 4);
                itemRunStartDT = publicSub.byteToLong(data, start + 12);
                threadMaxCount = publicSub.byteToInt(data, start + 20);
                return true;
            }
            else
            {
                return false;
            }
        }
        public void logOut(string log)
        {
            return;
        }
    }
}
