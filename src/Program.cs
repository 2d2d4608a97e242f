/*
 * Runs a loopback TCP service that accepts download requests and hands each one to a pool of
 * worker threads, with a watchdog that restarts the accept loop if it stops responding. Start
 * validates settings from the config file, then launches MonitorLoop, which starts ControlLoop and
 * watches a heartbeat timestamp that ControlLoop refreshes. ControlLoop accepts connections and
 * answers keyed control frames: a ping, answered with a load level, or a shutdown. Anything else
 * becomes a DownloadJob in a free slot of parallel arrays of threads, states, signals, jobs and
 * sockets. DownloadWorker runs the job and writes the result back on the same socket. Shutdown
 * flows through the shared static MonitorState and ends with the process exiting, while
 * DownloadTask and FileHeader hold header and record data.
 */
using System;
using System.Windows.Forms;

namespace pandaWebDown
{
    public class DownloadServer
    {
        /// <summary>
        /// Shared run state polled by all threads: -1 before Start, 0 running, 1 makes the watchdog
        /// refresh the heartbeat instead of checking it, 2 stop requested, 3 the listener could not
        /// bind.
        /// </summary>
        public static int MonitorState = -1;
        public static string ConfigFileName = "webdown.ini";
        /// <summary>
        /// Key that control frames must carry; ValidateConfig only accepts it when it is exactly 16
        /// characters long.
        /// </summary>
        public static string ExpectedKey = "";
        public static byte[] SharedBuffer = null;
        /// <summary>
        /// The listener binds to the loopback address, so only connections from the same machine
        /// reach it; PingServer connects to this same address and port.
        /// </summary>
        public static string ListenAddress = "127.0.0.1";
        /// <summary>
        /// Default port, replaced by the "port" value from the config file when that value passes
        /// the numeric check.
        /// </summary>
        public static int ListenPort = 9011;
        public static bool UseLargeThresholds = true;
        public static bool AllowTrim = true;
        /// <summary>
        /// Created on the monitor thread, which runs in STA because the WebBrowser control requires
        /// it.
        /// </summary>
        private WebBrowser browser;

        /// <summary>
        /// GetLoadLevel calls this with -1, -1 to ask Windows to trim the process working set.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        internal extern static bool SetProcessWorkingSetSize(IntPtr pProcess, int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        [System.Runtime.InteropServices.DllImport("KERNEL32.DLL", EntryPoint = "GetCurrentProcess", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        internal extern static IntPtr GetCurrentProcess();

        /// <summary>
        /// Returns 1 only when the port value is numeric and the memname key is exactly 16
        /// characters, else 0; by the time it returns 1 it has already stored ListenPort and
        /// ExpectedKey.
        /// </summary>
        public int ValidateConfig()
        {
            // AllowTrim still holds its previous value (true by default) when it is passed here,
            // because it is only overwritten on the next step.
            UseLargeThresholds = IniFile.LoadSettings(AllowTrim);

            //====================  初始化Mainini
            AllowTrim = IniFile.InitMainIni();

            //1.读取参数
            string value;
            string text = IniFile.ReadAllText(ConfigFileName);
            value = IniFile.GetValue(text, "port");
            // A missing or non-numeric port fails validation at once and leaves ListenPort at its
            // previous value.
            var invalid = string.IsNullOrEmpty(value) || !IniFile.IsNumeric(value, 1, 1);
            if (!invalid) 
                ListenPort = int.Parse(value);
            else 
                return 0;

            ExpectedKey = IniFile.GetValue(text, "memname");
            // Here invalid is true when the key is acceptable, meaning non-empty with length 16; a
            // 15-character key gives false and the method returns 0.
            invalid = !string.IsNullOrEmpty(ExpectedKey) && ExpectedKey.Length == 16;
            if (!invalid) return 0; else return 1;
        }

        /// <summary>
        /// Returns 1 once the monitor thread has started, or 0 if validation fails or starting
        /// throws; in the 0 case no threads run.
        /// </summary>
        public int Start()
        {
            //=======================  启动线程
            try
            {
                if (ValidateConfig() == 0) return 0;
                // Must be 0 before MonitorLoop runs, since the watchdog only restarts the control
                // thread while the state is 0.
                MonitorState = 0;//启动
                var thread = new System.Threading.Thread(MonitorLoop);
                thread.ApartmentState = System.Threading.ApartmentState.STA;
                // Foreground thread, so the process stays alive while the watchdog runs, even
                // though the control and worker threads are background threads.
                thread.IsBackground = false;
                thread.Start();
            }
            catch (Exception e)
            {
                WriteEventLog(-1, -3, e.ToString(), "日志", "r.m");
                WriteLog("启动过程意外崩溃：" + e.ToString());
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// These arrays, together with jobs and clientSockets, are parallel and indexed by slot
        /// 0–999; a slot is one worker thread with its job, client socket and signal. WorkerStates
        /// uses 0 for no live thread, 1 for idle and waiting, 2 for busy.
        /// </summary>
        public System.Threading.Thread[] WorkerThreads = new System.Threading.Thread[1000];
        public int[] WorkerStates = new int[1000];//线程状态
        public System.Threading.EventWaitHandle[] WorkerSignals = new System.Threading.EventWaitHandle[1000];
        /// <summary>
        /// 监控线程
        /// 检查 workThread，发现没有响应，重启之
        /// </summary>
        public void MonitorLoop()
        {
            try
            {
                browser = new WebBrowser();
                browser.ScriptErrorsSuppressed = true;
                browser.Url = new Uri("", System.UriKind.Relative);
                //主控线程负责处理指令
                var workThread = new System.Threading.Thread(ControlLoop);
                workThread.ApartmentState = System.Threading.ApartmentState.STA;
                workThread.IsBackground = true;
                workThread.Start();

                // Polls every 2 seconds. State 2 leaves the loop normally and 3 (bind failure)
                // returns; state 1 keeps stamping the heartbeat so a quiet control thread is not
                // treated as hung.
                while (true)
                {
                    if (MonitorState == 2) break;
                    if (MonitorState == 3) return;
                    if (MonitorState == 1)
                    {
                        System.Threading.Thread.Sleep(200);
                        this.lastControlHeartbeat = DateTime.Now;
                        continue;
                    }
                    //意外终止工作线程
                    var ts = DateTime.Now - this.lastControlHeartbeat;
                    // The heartbeat is only refreshed when ControlLoop goes round its accept loop,
                    // so a minute without connections also looks stale. Connecting to the listener
                    // first releases the blocking Accept and gives the loop a chance to refresh
                    // the heartbeat.
                    if (ts.TotalMinutes > 1 && MonitorState == 0)
                    {
                        PingServer();
                        System.Threading.Thread.Sleep(1000);
                        ts = DateTime.Now - this.lastControlHeartbeat;
                        // Restart only if the heartbeat is still over 4 minutes old after the
                        // ping. A heartbeat stale for 90 seconds gets a ping and then a continue;
                        // a thread stuck for 5 minutes gets replaced.
                        if (ts.TotalMinutes < 4 || MonitorState != 0) continue;
                        WriteEventLog(-1, -2, "发现系统主控线程长时间失去响应，将被关闭重启", "日志", "");
                        WriteLog("发现系统主控线程长时间失去响应，将被关闭重启");
                        // Abort raises ThreadAbortException in ControlLoop. The abort is re-raised
                        // when ControlLoop's catch block ends, so its trailing Environment.Exit is
                        // not reached and only that thread dies.
                        workThread.Abort();
                        workThread.Join();
                        workThread.Abort();
                        System.Threading.Thread.Sleep(1000);
                        workThread = new System.Threading.Thread(ControlLoop);
                        workThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                        workThread.ApartmentState = System.Threading.ApartmentState.STA;
                        workThread.IsBackground = true;
                        workThread.Start();
                    }
                    System.Threading.Thread.Sleep(2000);
                }

            }
            catch (Exception e)
            {
                WriteEventLog(-1, -2, e.ToString(), "日志", "mons");
                WriteLog("监控线程意外崩溃，将被关闭重启" + e.ToString());
                // Marks the service as stopping and pings the listener so that a blocked Accept
                // returns and ControlLoop sees state 2.
                MonitorState = 2;
                try
                {
                    PingServer();
                }
                catch { ;}
            }
        }
        /// <summary>
        /// 主控线程
        /// </summary>
        private void ControlLoop()
        {
            int slot;
            string key;
            // Each Receive reads at most 10240 bytes into receiveBuffer, and requestBuffer gathers
            // the whole request, growing in 10240-byte steps.
            var receiveBuffer = new byte[10240];
            int received = 0;
            byte[] requestBuffer = new byte[102400];
            int requestLength = 0;

            System.Net.IPAddress iPAddress = System.Net.IPAddress.Parse(ListenAddress);
            System.Net.IPEndPoint iPEndPoint = new System.Net.IPEndPoint(iPAddress, ListenPort);
            System.Net.Sockets.Socket socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

            try
            {
                // If binding or listening fails, for example because the port is in use, state 3
                // makes the watchdog return and this thread ends without exiting the process.
                socket.Bind(iPEndPoint);
                socket.Listen(100);

                socket.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, 10000);
            }
            catch (Exception)
            {
                MonitorState = 3;// 写入 Fail
                return;
            }

            WriteLog("主控线程启动");

            try
            {
                while (true)
                {

                    // Checked only after each Accept returns. If no ping command (byte 12 = 1) has
                    // arrived for over a minute, the loop ends and the service shuts down, so a
                    // client must ping at least once a minute.
                    System.TimeSpan ts = DateTime.Now - this.lastPingTime;
                    if (ts.TotalMinutes > 1)
                    {
                        break;
                    }
                    // 放通阻塞
                    lastControlHeartbeat = DateTime.Now; // 表示主控线程是正常的
                    socket.Listen(0);
                    var client = socket.Accept();
                    requestLength = 0;
                    if (requestBuffer != null)
                    {
                        // Clears the whole buffer, including any part added by earlier growth, so
                        // bytes from a longer previous request do not remain past the new data.
                        Array.Clear(requestBuffer, 0, requestBuffer.Length);
                    }

                    // State is checked again after Accept, because during shutdown a connection
                    // from PingServer is what unblocks this point.
                    if (MonitorState == 2) break;
                    if (MonitorState == 3) break;

                    try
                    {
                        while (true)
                        {
                            received = client.Receive(receiveBuffer, receiveBuffer.Length, System.Net.Sockets.SocketFlags.None);
                            if (received == 0) break;
                            if (requestBuffer == null)
                            {
                                requestBuffer = new byte[102400];
                            }
                            // 如果数据比较长，增加缓冲区的长度
                            if (requestLength + received >= requestBuffer.Length)
                            {
                                var oldBuffer = requestBuffer;
                                requestBuffer = new byte[requestBuffer.Length + 10240];
                                Buffer.BlockCopy(oldBuffer, 0, requestBuffer, 0, requestLength);
                            }
                            Buffer.BlockCopy(receiveBuffer, 0, requestBuffer, requestLength, received);
                            requestLength += received;
                            // A read shorter than 10240 bytes is taken as the end of the request.
                            if (received < receiveBuffer.Length) break;
                        }
                    }
                    catch (Exception e)
                    {
                        WriteLog(e.ToString());
                    }

                    //===============
                    if (requestLength >= 12 && requestBuffer[0] == 255 && requestBuffer[1] == 255 && requestBuffer[2] == 0 && requestBuffer[3] == 0)
                    {
                        key = IniFile.GetString(requestBuffer, 4);
                        if (string.Compare(key, ExpectedKey) == 0)
                        {
                            // Command 1 is a ping: it refreshes lastPingTime, overwrites byte 12
                            // with GetLoadLevel's result and echoes the frame back.
                            if (requestBuffer[12] == 1)
                            {
                                lastPingTime = DateTime.Now;
                                requestBuffer[12] = GetLoadLevel();
                                client.Send(requestBuffer, requestLength, System.Net.Sockets.SocketFlags.None);
                                client.Close();
                            }
                            else if (requestBuffer[12] == 2)
                            {
                                // Command 2 asks for shutdown: the frame is echoed and the loop is
                                // left so the workers can be stopped.
                                MonitorState = 2;
                                client.Send(requestBuffer, requestLength, System.Net.Sockets.SocketFlags.None);
                                client.Close();
                                break;
                            }
                        }
                        client.Close(); // 其他key或命令
                    }
                    else if (requestLength == 0) client.Close(); // 没有收到数据
                    else
                    {
                        // Any other non-empty request is parsed as a DownloadJob and given to the
                        // first slot that is not busy. The worker answers and closes the client,
                        // so this thread does not close it.
                        var job = new DownloadJob();
                        job.Parse(requestBuffer, 0);
                        for (slot = 0; slot < this.WorkerThreads.Length; slot++)
                        {
                            // A slot is free when its state is 0 or 1, or when it has no thread.
                            if (this.WorkerStates[slot] == 2 && this.WorkerThreads[slot] != null)
                            {
                                // 线程能够正常工作
                                continue;
                            }
                            this.jobs[slot] = job;
                            this.clientSockets[slot] = client;
                            if (this.WorkerStates[slot] == 0 || this.WorkerThreads[slot] == null)
                            {
                                // 创建线程
                                this.NextWorkerIndex = slot;
                                // NextWorkerIndex tells the new thread which slot it owns. The 100
                                // ms sleep gives it time to read that index and create its signal
                                // before Set is called below.
                                WorkerThreads[slot] = new System.Threading.Thread(DownloadWorker);
                                WorkerThreads[slot].ApartmentState = System.Threading.ApartmentState.STA;
                                WorkerThreads[slot].Priority = System.Threading.ThreadPriority.BelowNormal;
                                WorkerThreads[slot].IsBackground = true;
                                WorkerThreads[slot].Start();
                                System.Threading.Thread.Sleep(100);
                            }
                            // The slot is marked busy before it is signalled, so the next request
                            // cannot pick it even if the worker has not woken yet.
                            this.WorkerStates[slot] = 2; // 交给线程后即为忙
                            try
                            {
                                // The catch covers a signal that does not exist yet because the
                                // new thread was slow to start; the worker still finds the job in
                                // jobs[slot] on its first pass.
                                this.WorkerSignals[slot].Set();
                            }
                            catch (Exception e)
                            {
                                WriteLog(e.ToString());
                            }
                            break;
                        }
                        // If all 1000 slots are busy, the request is refused by closing the
                        // connection.
                        if (slot >= this.WorkerThreads.Length) client.Close(); // 没有空闲线程
                        // 写入请求

                        job = null;
                    }
                }

                socket.Close();
                socket = null;
                MonitorState = 2;
                // Wakes every waiting worker so that it sees state 2, leaves its loop and sets its
                // state to 0.
                for (slot = 0; slot < this.WorkerThreads.Length; slot++)
                {
                    if (this.WorkerThreads[slot] != null)
                    {
                        try
                        {
                            this.WorkerSignals[slot].Set();
                        }
                        catch (Exception e)
                        {
                            WriteLog(e.ToString());
                        }
                    }
                }

                // Waits up to 5 minutes for the workers. Each pass clears slots whose state is 0
                // or 1 and stops at the first busy slot, then sleeps a second; the wait ends when
                // a full pass reaches the end.
                var exitStart = DateTime.Now;
                while (true)
                {
                    for (slot = 0; slot < this.WorkerThreads.Length; slot++)
                    {
                        if (this.WorkerThreads[slot] == null)
                        {
                        }
                        else if (this.WorkerStates[slot] == 0 || this.WorkerStates[slot] == 1)
                        {
                            this.WorkerThreads[slot] = null;
                        }
                        else
                        {
                            break;
                        }
                    }

                    if (slot >= this.WorkerThreads.Length) break;
                    var ts = DateTime.Now - exitStart;
                    if (ts.TotalMinutes > 5)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(1000);
                }
                WriteLog("主控线程退出");
            }
            catch (Exception e)
            {
                WriteLog(e.ToString());
                if (socket != null) socket.Close(); // 中止时释放端口
            }



            // Every path that reaches here ends the whole process, so a normal stop of the control
            // thread stops the service.
            MonitorState = 2;
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// 下载线程
        /// </summary>
        public void DownloadWorker()
        {
            // Takes the slot index that ControlLoop set just before starting this thread, then
            // creates this slot's auto-reset signal.
            var index = this.NextWorkerIndex;
            this.NextWorkerIndex = this.NextWorkerIndex + 1;
            this.WorkerSignals[index] = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset);
            this.WorkerStates[index] = 2;

            DownloadJob job = null;
            string message = "";
            WriteLog("下载线程(" + index.ToString() + ")启动");
            while (true)
            {
                if (MonitorState == 2) break;
                if (MonitorState == 3) break;
                //等新请求
                job = this.jobs[index];
                // A job already marked Started has been handled, so the thread waits for the next
                // Set. The first job is found before any wait, so the Set made for it stays
                // pending; the next WaitOne returns at once, sees Started and waits again.
                if (job == null || job.Started == true)
                {
                    this.WorkerStates[index] = 1;
                    this.WorkerSignals[index].WaitOne();
                    continue;
                }
                try
                {
                    //开始下载 由主线程投放
                    this.WorkerStates[index] = 2;
                    lastDownloadTime = DateTime.Now;
                    WriteLog("下载线程(" + index.ToString() + ")执行下载：" + job.Url);
                    message = "";
                    // Download runs to completion before anything is sent; the message it fills is
                    // not used here, and the result goes out through ToBytes.
                    job.Download(ref message);

                    job.Started = true;//标志 开始执行 超时中止
                    lastDownloadTime = DateTime.Now;
                    // The result is sent on the socket ControlLoop stored for this slot, and that
                    // socket is then closed and cleared.
                    byte[] buf = job.ToBytes(false);
                    try
                    {
                        var client = this.clientSockets[index];
                        client.Send(buf, buf.Length, System.Net.Sockets.SocketFlags.None);
                        client.Close();
                        this.clientSockets[index] = null;
                    }
                    catch (Exception e)
                    {
                        WriteLog(e.ToString());
                    }

                    WriteLog("下载线程(" + index.ToString() + ")下载完成，len=" + buf.Length.ToString());
                }
                catch (Exception e)
                {
                    // Marking the job Started even on failure stops the loop from retrying the
                    // same job.
                    job.Started = true;
                    WriteLog(e.ToString());
                    if (this.clientSockets[index] != null) this.clientSockets[index].Close();
                }

                try
                {
                    // Reset errors are ignored so one bad job cannot end the worker thread.
                    job.Reset();
                }
                catch
                {; }
            }
            // State 0 tells the shutdown wait in ControlLoop that this slot has finished.
            this.WorkerStates[index] = 0;
        }
        /// <summary>
        /// 获取进程状态
        /// </summary>
        public byte GetLoadLevel()
        {
            // Returns the byte sent back in ping replies, either 0 or 1. With AllowTrim true,
            // memory above 500 is level 2 and above 300 is level 1; otherwise the limits are 1024
            // and 600. Any exception gives 0.
            try
            {
                var memory = IniFile.GetMemoryUsage();
                int level = 0;
                if (AllowTrim)
                {
                    if (memory > 500)
                        level = 2;
                    else if (memory > 300)
                        level = 1;
                }
                else
                {
                    if (memory > 1024)
                        level = 2;
                    else if (memory > 600)
                        level = 1;
                }


                var sinceDownload = DateTime.Now - this.lastDownloadTime;
                // After more than 3 minutes without a download, any memory above 50 gives 0
                // whatever the level; for example 80 after 4 idle minutes returns 0.
                if (sinceDownload.TotalMinutes > 3 && memory > 50)
                {
                    return 0;
                }

                if (level == 0) return 1;

                // Level 1 or 2 triggers a working-set trim and two full collections, at most once
                // a minute as tracked by lastTrimTime. Level 1 then returns 1 and level 2 returns
                // 0, so with AllowTrim 400 gives 1 and 600 gives 0.
                var sinceTrim = DateTime.Now - this.lastTrimTime;
                if (sinceTrim.TotalMinutes > 1)
                {
                    try
                    {
                        var process = GetCurrentProcess();
                        SetProcessWorkingSetSize(process, -1, -1);
                        System.GC.Collect();
                        System.GC.Collect();
                    }
                    catch
                    {
                        ;
                    }
                    lastTrimTime = DateTime.Now;
                }
                if (level == 1) return 1;
                return 0;
            }
            catch
            {
                ;
            }
            return 0;
        }


        /// <summary>
        /// Connects to this process's own listener, sends the 5-byte frame 255,255,0,0,1 and reads
        /// up to 5 bytes back; any failure, including a stopped listener, is swallowed. Its main
        /// effect is to make a blocked Accept in ControlLoop return.
        /// </summary>
        public void PingServer()
        {
            try
            {
                System.Net.IPAddress iPAddress = System.Net.IPAddress.Parse(ListenAddress);
                System.Net.IPEndPoint iPEndPoint = new System.Net.IPEndPoint(iPAddress, ListenPort);
                System.Net.Sockets.Socket client = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                client.Connect(iPEndPoint);
                // The timeouts are set after Connect, so they limit only the send and receive, not
                // the connection attempt.
                client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.SendTimeout, 1000);
                client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReceiveTimeout, 1000);
                var request = new byte[5];
                request[0] = 255;
                request[1] = 255;
                request[2] = 0;
                request[3] = 0;
                request[4] = 1;
                client.Send(request, request.Length, System.Net.Sockets.SocketFlags.None);
                System.Threading.Thread.Sleep(100);
                client.Receive(request, request.Length, System.Net.Sockets.SocketFlags.None);
                client.Close();
                return;
            }
            catch
            {
            }

        }

        /// <summary>
        /// 上报异常信息
        /// </summary>
        public void WriteEventLog(int code, System.Int64 tag, string message, string category, string source)
        {
        }

        public void WriteLog(string message)
        {
        }

        public int ActiveWorkers = 0;
        /// <summary>
        /// Slot handed to the next DownloadWorker thread; ControlLoop sets it before each start,
        /// and the worker increments it after reading it.
        /// </summary>
        public int NextWorkerIndex = 0;
        private DownloadJob[] jobs = new DownloadJob[1000];//下载任务
        private System.Net.Sockets.Socket[] clientSockets = new System.Net.Sockets.Socket[1000];
        /// <summary>
        /// Stamped by ControlLoop on each pass of its accept loop and read by MonitorLoop to judge
        /// whether that loop is alive.
        /// </summary>
        private DateTime lastControlHeartbeat = DateTime.Now;
        /// <summary>
        /// Stamped by ping commands; ControlLoop shuts down when it is more than a minute old.
        /// </summary>
        private DateTime lastPingTime = DateTime.Now;
        private DateTime lastTrimTime = DateTime.Now;
        /// <summary>
        /// Stamped when a worker starts and when it finishes a download; GetLoadLevel uses it to
        /// detect idle periods.
        /// </summary>
        private DateTime lastDownloadTime = DateTime.Now;
    }
    class publicClass
    {
    }
    /// <summary>
    /// Holds transfer totals and encodes or decodes a 30-byte header that starts with four 255
    /// bytes.
    /// </summary>
    public class DownloadTask
    {
        public long TotalSize = 0;
        public long Checksum = 0;
        public int Version = 2;
        public byte Status = 0;
        public byte Mode = 0;
        public byte[] Data = null;

        public System.Threading.Thread[] Threads = null;
        public long[] Offsets = null;

        public bool IsDone = true;

        public int RetryCount = 0;
        public int ChunkSize = 1024;//默认每次读取1024个数据 

        public byte[] BuildHeader()
        {
            // 返回数据头 8 + 8 + 4 + 4
            byte[] buf = new byte[30];
            // Layout: marker at bytes 0–3, TotalSize at 4, Checksum at 12 and Version at 20; bytes
            // 24–29 stay zero.
            buf[0] = 255;
            buf[1] = 255;
            buf[2] = 255;
            buf[3] = 255;
            IniFile.WriteInt64(buf, 4, TotalSize);
            IniFile.WriteInt64(buf, 12, Checksum);
            IniFile.WriteInt32(buf, 20, Version);
            return buf;
        }
        /// <summary>
        /// Returns false, leaving the fields unchanged, when fewer than 30 bytes remain from offset
        /// or the marker is missing; otherwise it reads the same offsets that BuildHeader writes.
        /// </summary>
        public bool TryParseHeader(byte[] buffer, int offset)
        {
            // 返回数据头 8 + 8 + 4 + 4
            if (buffer.Length < offset + 30) return false;
            if (buffer[offset] == 255 && buffer[offset + 1] == 255 && buffer[offset + 2] == 255 && buffer[offset + 3] == 255)
            {
                TotalSize = IniFile.ReadInt64(buffer, offset + 4);
                Checksum = IniFile.ReadInt64(buffer, offset + 12);
                Version = IniFile.ReadInt32(buffer, offset + 20);
                return true;
            }
            else return false;
        }

        public void SetName(string name)
        {

        }
    }
    // 下载任务记录
    public class FileHeader
    {
        /// <summary>
        /// Plain record of header fields with no behaviour beyond the constructor; SlotIndex and
        /// OwnerIndex start at -1.
        /// </summary>
        public ChunkBuffer Buffer;
        public ushort HeaderId = 0;
        public ushort ReplyCode = 0;
        public ushort ErrorCode = 0;
        public ushort PayloadLength = 0;
        public ushort ChunkIndex = 0;
        public ushort ChunkCount = 0;
        public ushort ReservedA = 0;
        public ushort ReservedB = 0;
        public byte ProtocolVersion = 0;
        public string FileName = "";
        public string ContentType = "";
        public Int32 StartOffset = 0;
        public Int32 EndOffset = 0;
        public string Url = "";
        public bool IsValid = true;
        public Int32 SlotIndex = -1;
        public Int32 OwnerIndex = -1;
        public Int16 Flags = 0;
        public Int32 Checksum16 = 0;

        /// <summary>
        /// 构造函数
        /// </summary>
        public FileHeader()
        {
            // The constructor sets the same values the field initializers already set.
            this.IsValid = true;
            FileName = "";
            ContentType = "";
        }
    }
}
