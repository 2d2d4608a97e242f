/*
 * Runs a TCP service on the configured address that accepts download tasks and runs them on up to
 * 1000 worker threads. Main reads the identity and port from a settings file, then starts
 * monitorSystem, which starts manageSystem and restarts it if its accept loop stops refreshing
 * threadActivity. manageSystem reads each connection into a buffer: frames with the control marker
 * and a matching sysMyID are heartbeat or stop commands, and anything else becomes a webDown task
 * placed with its socket in a free slot. Each worker waits on its slot's handle, downloads,
 * replies on that socket and closes it.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace pandaWebDown
{
    // 系统控制
    public class mainRun
    {
        // 系统参数
        public static int systemEstate = -1;
        /// <summary>
        /// Read once by initialize and deleted after all three values parse, so a second start
        /// finds no settings and stops at once.
        /// </summary>
        public static string sysSetFileName = "webdown.ini";
        public static long sysMyID = 0;
        public static bool windowsEditionIs32 = true;
        public static bool myExeIs32Bit = true;

        public static string myIP = "127.0.0.1";
        public static int myPort = 9011;

        // 系统工作数据
        private bool systemOut = false;
        /// <summary>
        /// Slot arrays are indexed together: for slot i, downThread holds the worker, threadEstate
        /// its state (0 not running or exited, 1 idle and waiting, 2 busy), threadReadWait the
        /// handle it waits on, allDown its task and allSocket the connection to answer on.
        /// manageSystem and the workers both write them, without locks.
        /// </summary>
        public Thread[] downThread = new Thread[1000];
        public int[] threadEstate = new int[1000];
        public EventWaitHandle[] threadReadWait = new EventWaitHandle[1000];
        private webDown[] allDown = new webDown[1000];
        private Socket[] allSocket = new Socket[1000];
        public int nowDownMax = 0;
        /// <summary>
        /// Hand-off index for a new worker: manageSystem sets it just before Start, and the worker
        /// copies it as its slot number and then increments it.
        /// </summary>
        public int nowDownThreadStartNumber = 0;

        private Thread manageThread = null;

        /// <summary>
        /// Stamped on every pass of the accept loop; monitorSystem reads it as that loop's sign of
        /// life.
        /// </summary>
        private DateTime threadActivity = DateTime.Now;
        /// <summary>
        /// Time of the last heartbeat command; monitorSystem stops after 2 minutes without one and
        /// manageSystem after 1 minute, so the service runs only while a client keeps sending
        /// heartbeats.
        /// </summary>
        private DateTime mainSocketDT = DateTime.Now;
        /// <summary>
        /// Time of the last working-set trim, which limits mySoftCheck to one trim per minute.
        /// </summary>
        private DateTime aboveMemClear = DateTime.Now;
        /// <summary>
        /// Set when a worker starts a download and again when it finishes; mySoftCheck asks for a
        /// restart when this is over 3 minutes old.
        /// </summary>
        private DateTime aboveDownDT = DateTime.Now;

        private WebBrowser myWebBrowser;

        // 系统启动
        public int initialize()
        {
            windowsEditionIs32 = publicSub.Is32Bit(myExeIs32Bit);
            myExeIs32Bit = publicSub.getMyExeIs32Bit();

            // Each setting is the text between <name> and </name>; the method returns 0 at the
            // first missing or non-numeric value and leaves the file in place.
            string useSet = publicSub.readToFileString(sysSetFileName);

            string setValue = publicSub.readToXml(useSet, "sysmyid");
            if (setValue == null || !publicSub.IsNumeric(setValue, 1, 1))
            {
                return 0;
            }
            sysMyID = long.Parse(setValue);

            setValue = publicSub.readToXml(useSet, "myip");
            if (setValue == null || setValue == "")
            {
                return 0;
            }
            myIP = setValue;

            setValue = publicSub.readToXml(useSet, "myport");
            if (setValue == null || !publicSub.IsNumeric(setValue, 1, 1))
            {
                return 0;
            }
            myPort = int.Parse(setValue);
            try
            {
                // The file is deleted only after all three values parse; a failed delete is
                // ignored.
                File.Delete(sysSetFileName);
            }
            catch 
            { }

            return 1;
        }
        // 程序入口
        static void Main()
        {
            new mainRun().main();
        }
        //分散启动控制
        public int main()
        {
            try
            {
                // A 0 from initialize ends startup before any thread is started.
                if (this.initialize() == 0) return 0;

                systemEstate = 0;

                Thread thread1 = new Thread(monitorSystem);
                // monitorSystem runs on a foreground STA thread; this thread keeps the process
                // alive after Main returns and hosts the WebBrowser it creates.
                thread1.ApartmentState = ApartmentState.STA;
                thread1.IsBackground = false;
                thread1.Start();
            }
            catch (Exception ee)
            {
                this.logOut_notLock(-1, -3, ee.ToString(), "日志", "r.m");
                this.logOut("启动过程意外崩溃：" + ee.ToString());
                return 0;
            }
            return 1;
        }

        //系统主动监控
        public void monitorSystem()
        {
            try
            {
                myWebBrowser = new WebBrowser();
                myWebBrowser.ScriptErrorsSuppressed = true; //错误
                myWebBrowser.Url = new Uri("", UriKind.Relative);

                //启动主控
                manageThread = new Thread(manageSystem);
                manageThread.ApartmentState = ApartmentState.STA;
                manageThread.IsBackground = true;
                manageThread.Start();

                DateTime stopDT = DateTime.Now;

                systemOut = false;
                // Polls every 2 seconds and leaves when manageSystem sets systemOut or when no
                // heartbeat has arrived for over 2 minutes; after that no foreground thread
                // started here remains, so the process can end.
                while (!(systemOut))
                {
                    if ((DateTime.Now - mainSocketDT).TotalMinutes > 2) break;

                    // State 1 pauses the watchdog and refreshes threadActivity every 200 ms.
                    if (systemEstate == 1) 
                    {
                        Thread.Sleep(200);
                        threadActivity = DateTime.Now;
                        continue; 
                    }

                    // Stage one: after a minute without activity, open a connection to this
                    // service's own port so a blocked Accept returns and the loop refreshes
                    // threadActivity. A refused connection throws, leaving this loop through the
                    // outer catch.
                    if ((DateTime.Now - threadActivity).TotalMinutes > 1 && systemEstate == 0) //发现主控线程长期没有响应
                    {
                        // 强制连接socket以逼迫 主控socket 响应 manageSystem
                        mySoftSocket();

                        Thread.Sleep(1000);
                        // Stage two: restart only when activity is at least 4 minutes old and the
                        // state is still 0. For example, at 2 minutes stale the monitor just pokes
                        // again about once a second, because continue skips the 2-second sleep.
                        if ((DateTime.Now - threadActivity).TotalMinutes < 4 || systemEstate != 0) continue;

                        logOut_notLock(-1, -2, "发现系统主控线程长时间失去响应，将被关闭重启", "日志", "");
                        logOut("发现系统主控线程长时间失去响应，将被关闭重启");
                        //强制关闭
                        manageThread.Abort();
                        // The aborted thread's catch block closes its listening socket, and Join
                        // waits for that before the replacement binds the same port.
                        manageThread.Join();
                        manageThread.Abort();

                        Thread.Sleep(1000);

                        manageThread = new Thread(manageSystem);
                        manageThread.Priority = ThreadPriority.BelowNormal;
                        manageThread.ApartmentState = ApartmentState.STA;
                        manageThread.IsBackground = true;
                        manageThread.Start();
                    }
                    Thread.Sleep(2000);
                }
            }
            catch(Exception ee)
            {
                logOut_notLock(-1, -2, ee.ToString(), "日志", "mons");
                logOut("监控线程意外崩溃，将被关闭重启" + ee.ToString());
            }
        }
        //主控线程服务
        private void manageSystem()
        {
            // Accept loop: handles one connection per pass until it sees a stale heartbeat, a stop
            // command or state 2/3, then wakes and drains the workers and exits the process.
            int i, cl;

            byte[] myTemp;

            byte[] socketInt = new byte[1024 * 10];
            int socketLen = 0;

            //接收初始数据建立的下载任务
            byte[] downSet = new byte[1024 * 100];
            int downSetLen = 0;

            //初始化socket服务
            IPAddress useIP;
            // A myIP that does not parse falls back to the loopback address.
            if (!IPAddress.TryParse(myIP, out useIP))
            {
                useIP = IPAddress.Loopback;
            }
            IPEndPoint ipe = new IPEndPoint(useIP, myPort);

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(ipe);
                socket.Listen(100);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 10000);
            }
            catch
            {
                // If Bind or Listen fails, for example because the port is in use, the state
                // becomes 3, which makes every worker loop exit; the method returns without
                // exiting the process.
                systemEstate = 3;
                return;
            }
            logOut("主控线程启动");

            //主控进程
            try
            {
                while (true)
                {
                    // The check runs before Accept blocks, so the one-minute limit only takes
                    // effect when some connection wakes the loop, such as monitorSystem's poke.
                    if ((DateTime.Now - mainSocketDT).TotalMinutes > 1) break; //软监控

                    threadActivity = DateTime.Now;

                    //接收初始化内容或清除命令或端口扫描
                    socket.Listen(0);
                    Socket vsSocket = socket.Accept();
                    downSetLen = 0;
                    // The whole buffer is zeroed because the length at bytes 1-4 and the command
                    // byte at 12 are read even when fewer bytes arrived, so bytes from the
                    // previous packet must not show through.
                    Array.Clear(downSet, 0, downSet.Length); //清除上次的数据

                    if (systemEstate == 2) break;
                    if (systemEstate == 3) break;

                    try
                    {
                        while (true)
                        {
                            socketLen = vsSocket.Receive(socketInt, socketInt.Length, SocketFlags.None);
                            if (socketLen == 0) break;

                            if (downSet == null)
                            {
                                downSet = new byte[1024 * 100];
                            }
                            // Grows the buffer by 10 KB when the next chunk would fill it; one
                            // step always suffices because a chunk is at most 10 KB. E.g. 95000
                            // bytes held plus 10240 received in a 102400 buffer gives a 112640
                            // buffer.
                            if (downSetLen + socketLen >= downSet.Length)
                            {
                                myTemp = downSet;
                                downSet = new byte[downSet.Length + 1024 * 10];
                                Buffer.BlockCopy(myTemp, 0, downSet, 0, downSetLen);
                            }
                            Buffer.BlockCopy(socketInt, 0, downSet, downSetLen, socketLen);
                            // After appending, a short read ends the packet unless it is a task
                            // frame (byte 0 is 0, at least 5 bytes) whose length in bytes 1-4 has
                            // not been reached yet; a full 10 KB read always asks for more.
                            downSetLen += socketLen;
                            //下载任务按包头中的长度读完
                            if (socketLen < socketInt.Length && (downSet[0] != 0 || downSetLen < 5 || downSetLen >= publicSub.byteToInt(downSet, 1))) break;
                        }
                    }
                    catch (Exception ee2)
                    {
                        this.logOut(ee2.ToString());
                    }

                    // Control frame: FF FF 00 00, then sysMyID as 8 little-endian bytes at 4-11,
                    // then a command byte at 12 (1 heartbeat, 2 stop); frames with another ID or
                    // command are only closed.
                    if (downSetLen >= 12 && downSet[0] == 0xFF && downSet[1] == 0xFF && downSet[2] == 0x00 && downSet[3] == 0x00)
                    {
                        long packetID = publicSub.byteToLong(downSet, 4);
                        if (packetID == mainRun.sysMyID) 
                        {
                            if (downSet[12] == 1)
                            {
                                //心跳 
                                mainSocketDT = DateTime.Now;
                                // The heartbeat is echoed back with byte 12 replaced by
                                // mySoftCheck's verdict: 1 to keep running, 0 to ask for a
                                // restart.
                                downSet[12] = mySoftCheck(); 
                                vsSocket.Send(downSet, downSetLen, SocketFlags.None);
                                vsSocket.Close();
                            }
                            else if (downSet[12] == 2)
                            {
                                //终止
                                systemEstate = 2;

                                vsSocket.Send(downSet, downSetLen, SocketFlags.None);
                                vsSocket.Close();

                                break;
                            }
                        }
                        vsSocket.Close(); //其他id或命令
                    }
                    else if (downSetLen == 0) vsSocket.Close(); //没有收到数据
                    else
                    {
                        // Anything else is treated as a task frame and decoded into a fresh
                        // webDown.
                        webDown usWebDown = new webDown();
                        usWebDown.recodeMySet(downSet, 0);
    
                        for (cl = 0; cl < this.downThread.Length; cl++)
                        {
                            // Takes the first slot that is not busy with a live thread. The task
                            // and socket go into the slot arrays before the state becomes 2 and
                            // the handle is signalled, so a woken worker finds them.
                            if (this.threadEstate[cl] == 2 && this.downThread[cl] != null) continue;

                            this.allDown[cl] = usWebDown;
                            this.allSocket[cl] = vsSocket;
                            if (this.threadEstate[cl] == 0 || this.downThread[cl] == null)
                            {
                                // Tells the new thread its slot number, then gives it 100 ms to
                                // claim it and create its wait handle before Set is called.
                                this.nowDownThreadStartNumber = cl;
                                this.downThread[cl] = new Thread(this.myWebDown);
                                this.downThread[cl].ApartmentState = ApartmentState.STA;
                                this.downThread[cl].Priority = ThreadPriority.BelowNormal;
                                this.downThread[cl].IsBackground = true;
                                this.downThread[cl].Start();
                                Thread.Sleep(100);
                            }
                            this.threadEstate[cl] = 2; //交给线程后即为忙
                            try
                            {
                                // An exception here is only logged; a worker started just above
                                // reads allDown on its first pass without needing the signal.
                                this.threadReadWait[cl].Set();
                            }
                            catch (Exception ee)
                            {
                                this.logOut(ee.ToString());
                            }
                            break;
                        }
                        // When all 1000 slots are busy, the connection is closed without a reply.
                        if (cl >= this.downThread.Length) vsSocket.Close(); //没有空闲线程

                        usWebDown = null;
                    }
                }

                socket.Close(); socket = null;
                // Shutdown: every worker is signalled so that it sees state 2, leaves its loop and
                // sets its slot to 0.
                systemEstate = 2;

                //通知所有线程工作
                for (int idg = 0; idg < this.downThread.Length; idg++)
                {
                    if (this.downThread[idg] == null) continue;

                    try
                    {
                        this.threadReadWait[idg].Set();
                    }
                    catch (Exception ee)
                    {
                        this.logOut(ee.ToString());
                    }
                }

                //等待超时或所有线程退出
                DateTime waitDT = DateTime.Now;
                // Slots in state 0 or 1 count as finished and are cleared; the wait ends when a
                // full scan finds none left, or after 5 minutes.
                while (true)
                {
                    for (i = 0; i < this.downThread.Length; i++)
                    {
                        if (this.downThread[i] == null) continue;
                        if (this.threadEstate[i] == 0 || this.threadEstate[i] == 1) { this.downThread[i] = null; continue; }
                        break;
                    }

                    if (i >= this.downThread.Length) break;
                    if ((DateTime.Now - waitDT).TotalMinutes > 5) break;
                    Thread.Sleep(1000);
                }

                logOut("主控线程退出");
            }
            catch (Exception ee)
            {
                this.logOut(ee.ToString());
                if (socket != null) socket.Close(); //中止时释放端口
            }
            systemEstate = 2;
            systemOut = true;
            // The whole process exits, also when the accept loop stopped on a stale heartbeat.
            Environment.Exit(Environment.ExitCode);
        }
        //线程下载服务
        public void myWebDown()
        {
            // Claims the slot index handed over by manageSystem. The handle is AutoReset, so a Set
            // made while the worker is busy lets its next WaitOne return at once.
            int useItemNumber = nowDownThreadStartNumber;
            nowDownThreadStartNumber++;

            this.threadReadWait[useItemNumber] = new EventWaitHandle(false, EventResetMode.AutoReset);
            this.threadEstate[useItemNumber] = 2;

            webDown useSet = null;
            String webPageCode = "";

            this.logOut("下载线程(" + useItemNumber.ToString() + ")启动");

            while (true)
            {
                if (systemEstate == 2) break;
                if (systemEstate == 3) break;

                useSet = this.allDown[useItemNumber];
                // With no task, or one already done, the worker marks itself idle and sleeps until
                // signalled; on waking the loop checks systemEstate and the slot again.
                if (useSet == null || useSet.isDownOK)
                {
                    this.threadEstate[useItemNumber] = 1;
                    this.threadReadWait[useItemNumber].WaitOne();
                }
                else
                {
                    try
                    {
                        this.threadEstate[useItemNumber] = 2;
                        aboveDownDT = DateTime.Now;
                        this.logOut("下载线程(" + useItemNumber.ToString() + ")执行下载：" + useSet.enterUrl);
                        webPageCode = "";
                        // Whatever fileDown leaves in the result fields is what the reply carries;
                        // the reply is sent on the socket that delivered the task, and that socket
                        // is then closed.
                        useSet.fileDown(ref webPageCode);
                        useSet.isDownOK = true;
                        aboveDownDT = DateTime.Now;

                        byte[] echoData = useSet.createMySet(false);
                        try
                        {
                            Socket useSocket = this.allSocket[useItemNumber];
                            useSocket.Send(echoData, echoData.Length, SocketFlags.None);
                            useSocket.Close();
                            this.allSocket[useItemNumber] = null;
                        }
                        catch (Exception ee)
                        {
                            this.logOut(ee.ToString());
                        }

                        this.logOut("下载线程(" + useItemNumber.ToString() + ")下载完成，len=" + echoData.Length.ToString());
                    }
                    catch (Exception ee)
                    {
                        // On failure the task is still marked done so the loop does not run it
                        // again, and the client connection is closed without a reply.
                        useSet.isDownOK = true;
                        this.logOut(ee.ToString());
                        if (this.allSocket[useItemNumber] != null) this.allSocket[useItemNumber].Close();
                    }
                    try
                    {
                        // clear drops buffers and cookies but keeps enterUrl and isDownOK, so the
                        // slot stays idle until manageSystem stores a new task.
                        useSet.clear();
                    }
                    catch
                    {}
                }
            }

            this.threadEstate[useItemNumber] = 0;
        }

        //监控系统是否可以长期运行 
        public byte mySoftCheck()
        {
            int myMemUse = publicSub.getMyProcessUseMemory();
            int myMemStyle = 0;

            if (myExeIs32Bit)
            {
                // Working set in MB decides the state. For a 32-bit process, above 800 stops and
                // above 300 trims; for 64-bit, above 848 stops and above 400 trims. E.g. a 64-bit
                // process at 500 MB gets state 1, is trimmed at most once a minute, and still
                // returns 1.
                if (myMemUse > 800) myMemStyle = 2; else if (myMemUse > 300) myMemStyle = 1;
            }
            else 
            {
                if (myMemUse > 848) myMemStyle = 2; else if (myMemUse > 400) myMemStyle = 1;
            }
            if (myMemStyle == 2) return 0;

            //异常视为工作可能异常
            if ((DateTime.Now - aboveDownDT).TotalMinutes > 3) 
            { 
                // Reached when no download started or finished for 3 minutes; because aboveDownDT
                // starts at construction, a service that gets no tasks reports 0 three minutes
                // after start.
                return 0; //强制重启
            }

            if (myMemStyle == 0) return 1; //运行情况正常

            //尝试交换内存中的页，释放实际使用的物理内存
            IntPtr p;
            if ((DateTime.Now - aboveMemClear).TotalMinutes > 1)
            {
                try
                {
                    p = GetCurrentProcess();
                    // Passing -1 for both sizes asks Windows to trim the working set, which lowers
                    // the figure measured above.
                    SetProcessWorkingSetSize(p, -1, -1);

                    GC.Collect(); GC.Collect();
                }
                catch
                { }

                aboveMemClear = DateTime.Now;
            }
            return 1;
        }

        // 尝试强制刷新manageThread线程
        public void mySoftSocket()
        {
            // Connect throws if nothing listens on myIP:myPort.
            IPAddress useIP;
            if (!IPAddress.TryParse(myIP, out useIP))
            {
                useIP = IPAddress.Loopback;
            }
            IPEndPoint ipe = new IPEndPoint(useIP, myPort);

            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The 5-byte FF FF 00 00 01 frame is below the 12-byte control minimum, so
            // manageSystem routes it to the task branch; its purpose here is to make Accept
            // return.
            socket.Connect(ipe);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, 1000);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1000);

            byte[] socketData = new byte[5];
            socketData[0] = 0xff;
            socketData[1] = 0xff;
            socketData[2] = 0x00;
            socketData[3] = 0x00;
            socketData[4] = 1;

            socket.Send(socketData, socketData.Length, SocketFlags.None);
            Thread.Sleep(100);
            try
            {
                // The receive is best effort: a timeout or reset is ignored and the socket is
                // closed.
                socket.Receive(socketData, socketData.Length, SocketFlags.None);
            }
            catch
            { }
            socket.Close();
        }

        //输出日志
        public void logOut_notLock(int myItemNum, long myThreadNumber, String log, String sort, String address) 
        {
            // Both log methods return immediately, so every logging call in this file has no
            // effect.
            return;
        }
        public void logOut(String log) 
        {
            return; 
        }

        [DllImport("KERNEL32.DLL", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern bool SetProcessWorkingSetSize(IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        [DllImport("KERNEL32.DLL", EntryPoint = "GetCurrentProcess", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr GetCurrentProcess();
    }
}
