/*
 * Drives pandaWebDown.exe the way its parent would, and serves the web pages that it downloads.
 * program writes webdown.ini into a fresh temporary folder, starts the executable under mono with
 * that folder as its working directory, and talks to it over loopback TCP. Each send opens a new
 * connection and reads until the child closes it. start polls with heartbeats until the child
 * answers, and Dispose asks it to stop, kills it if needed and removes the folder. pageServer
 * keeps the method, body, cookie and user agent of the last request in shared fields, which tests
 * read after download returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using pandaWebDown;

namespace pandaWebDown.Tests
{
    // 像父程序那样启动 pandaWebDown.exe：临时目录中放 webdown.ini，用 mono 启动
    class program : IDisposable
    {
        /// <summary>
        /// The same id goes into the sysmyid element of the ini and into every control packet.
        /// </summary>
        public const long myID = 4242;
        public Process process;
        public string folder;
        public int port;

        public program(string ini)
        {
            // The port is reserved and released here, and the child binds it later from the ini.
            port = freePort();
            // A folder per instance keeps tests that run in parallel from sharing an ini file.
            folder = Path.Combine(Path.GetTempPath(), "pandaWebDown" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // With a null ini no file is written; otherwise {port} is replaced with the chosen
            // port.
            if (ini != null) File.WriteAllText(Path.Combine(folder, "webdown.ini"), ini.Replace("{port}", port.ToString()));
            string exe = Path.Combine(Path.GetDirectoryName(typeof(mainRun).Assembly.Location), "pandaWebDown.exe");
            // The child runs in the folder, so it finds webdown.ini there; the path is quoted so
            // spaces in it survive.
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = folder, UseShellExecute = false });
        }

        public static program start()
        {
            program p = new program("<sysmyid>" + myID + "</sysmyid><myip>127.0.0.1</myip><myport>{port}</myport>");
            // 150 tries with a 200 ms sleep give the child at least 30 seconds to come up.
            for (int i = 0; i < 150; i++)
            {
                try
                {
                    // Before the child listens, Connect throws SocketException; a reply longer
                    // than 12 bytes counts as an answer.
                    byte[] echo = p.send(control(myID, 1), 2000);
                    if (echo.Length > 12) return p;
                }
                catch (SocketException) { }
                Thread.Sleep(200);
            }
            // The child is stopped and the folder removed before the failure is reported.
            p.Dispose();
            throw new Exception("pandaWebDown.exe did not answer a heartbeat");
        }

        // 控制包：FF FF 00 00 + 8字节id + 命令
        public static byte[] control(long id, byte command)
        {
            // BitConverter writes the id in machine byte order; on a little-endian host,
            // control(4242, 1) is FF FF 00 00 92 10 00 00 00 00 00 00 01, because 4242 is 0x1092.
            byte[] packet = new byte[13];
            packet[0] = 0xFF; packet[1] = 0xFF;
            BitConverter.GetBytes(id).CopyTo(packet, 4);
            packet[12] = command;
            return packet;
        }

        // 发送一个包（pause>0 时分两段，中间停 pause 毫秒），读到对方关闭为止；超时抛出 IOException
        public byte[] send(byte[] packet, int timeout, int pause = 0)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, port);
                client.ReceiveTimeout = timeout;
                NetworkStream stream = client.GetStream();
                // With a pause, a 13-byte packet goes out as 6 bytes and then 7; without one, the
                // second write is empty.
                int first = pause > 0 ? packet.Length / 2 : packet.Length;
                stream.Write(packet, 0, first);
                Thread.Sleep(pause);
                stream.Write(packet, first, packet.Length - first);
                // Only an empty packet half-closes the connection, so that the child sees end of
                // stream; for other packets the child itself must decide when the packet is
                // complete and close.
                if (packet.Length == 0) client.Client.Shutdown(SocketShutdown.Send);
                MemoryStream all = new MemoryStream();
                byte[] buffer = new byte[65536];
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0) all.Write(buffer, 0, n);
                return all.ToArray();
            }
        }

        // 发送下载任务，用 recodeMySet 解开回答
        public webDown download(webDown task, int pause = 0)
        {
            // The 30-second limit covers the child fetching the page before it replies.
            return decode(send(task.createMySet(true), 30000, pause));
        }
        public static webDown decode(byte[] packet)
        {
            webDown back = new webDown();
            if (!back.recodeMySet(packet, 0)) throw new Exception("packet not decoded, " + packet.Length + " bytes");
            return back;
        }

        public static int freePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released for the
            // caller.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose()
        {
            try
            {
                // The stop command is sent only to a running child, which then gets 10 seconds to
                // exit before it is killed.
                if (!process.HasExited) send(control(myID, 2), 5000);
                if (!process.WaitForExit(10000)) process.Kill();
            }
            catch { }
            // Removing the folder is best effort.
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    // 测试网页：127.0.0.1 上的 HttpListener，记下最后一次请求
    class pageServer : IDisposable
    {
        /// <summary>
        /// The page text holds non-ASCII characters, so the returned fileCode shows whether
        /// decoding was right.
        /// </summary>
        public const string text = "<html><body>hello 你好，世界</body></html>";
        /// <summary>
        /// Only the meta tag names the charset.
        /// </summary>
        public const string gbText = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=gb2312\"></head><body>中文页面</body></html>";
        public string url;
        /// <summary>
        /// The serve thread overwrites these fields on every request, so they describe only the
        /// latest one.
        /// </summary>
        public string method, body, cookie, userAgent;
        HttpListener listener = new HttpListener();

        public pageServer()
        {
            // HttpListener prefixes must end with a slash, which the path names appended by tests
            // rely on.
            url = "http://127.0.0.1:" + program.freePort() + "/";
            listener.Prefixes.Add(url);
            listener.Start();
            // A background thread does not keep the test process alive once the tests end.
            new Thread(serve) { IsBackground = true }.Start();
        }

        void serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // After Dispose closes the listener, GetContext throws, and that ends the loop.
                try { c = listener.GetContext(); } catch { return; }
                method = c.Request.HttpMethod;
                cookie = c.Request.Headers["Cookie"];
                userAgent = c.Request.UserAgent;
                body = new StreamReader(c.Request.InputStream).ReadToEnd();
                // The delay of 3 seconds is longer than the 1000 ms timeout the tests set for this
                // path.
                if (c.Request.Url.AbsolutePath == "/slow") Thread.Sleep(3000);
                byte[] page = Encoding.UTF8.GetBytes(text);
                c.Response.ContentType = "text/html; charset=utf-8";
                // The gzip route keeps the utf-8 charset in Content-Type, so the encoding comes
                // from the header.
                if (c.Request.Url.AbsolutePath == "/gzip")
                {
                    page = pack(page, s => new GZipStream(s, CompressionMode.Compress));
                    c.Response.AddHeader("Content-Encoding", "gzip");
                }
                else if (c.Request.Url.AbsolutePath == "/gb2312")
                {
                    page = pack(Encoding.GetEncoding("gb2312").GetBytes(gbText), s => new DeflateStream(s, CompressionMode.Compress));
                    c.Response.AddHeader("Content-Encoding", "deflate");
                    // This Content-Type has no charset, so only the meta tag gives the encoding.
                    c.Response.ContentType = "text/html";
                }
                else c.Response.AddHeader("Set-Cookie", "sid=xyz; path=/");
                try
                {
                    // The length is that of the compressed bytes.
                    c.Response.ContentLength64 = page.Length;
                    c.Response.OutputStream.Write(page, 0, page.Length);
                    c.Response.Close();
                }
                catch { } // 对方已经超时断开
            }
        }

        static byte[] pack(byte[] data, Func<Stream, Stream> packer)
        {
            MemoryStream m = new MemoryStream();
            // Disposing the compression stream writes its final block before ToArray, which still
            // works on the closed MemoryStream.
            using (Stream z = packer(m)) z.Write(data, 0, data.Length);
            return m.ToArray();
        }

        public void Dispose()
        {
            // Closing the listener makes the blocked GetContext throw, which stops the serve
            // thread.
            listener.Close();
        }
    }
}
