/*
 * Tests the executable as a separate process over its TCP packets. They cover the heartbeat, stop,
 * and ignoring unknown ids or commands, and that a bad ini makes the child exit without being
 * told. They also check that a download sends cookies, the user agent and POST data, returns
 * cookies the server set, honours the timeout, and decodes compressed pages by header charset or
 * by meta tag.
 */
using System.IO;
using System.Linq;
using System.Text;
using pandaWebDown;
using Xunit;

namespace pandaWebDown.Tests
{
    // 作业测试：像父程序那样启动 pandaWebDown.exe 并发包
    public class programTests
    {
        [Fact]
        public void startHeartbeatStop()
        {
            using (program p = program.start())
            {
                // By the time a heartbeat is answered, webdown.ini must already be gone from the
                // working folder.
                Assert.False(File.Exists(Path.Combine(p.folder, "webdown.ini")));
                // Byte 12 of the echo repeats the heartbeat command.
                Assert.Equal(1, p.send(program.control(program.myID, 1), 5000)[12]);
                // 别的id或命令不算心跳：不回答，关闭连接
                Assert.Empty(p.send(program.control(program.myID + 1, 1), 5000));
                Assert.Empty(p.send(program.control(program.myID, 3), 5000));
                byte[] stop = program.control(program.myID, 2);
                // The reply to stop starts with the same 13 bytes, and the child must then exit
                // within 20 seconds.
                Assert.Equal(stop, p.send(stop, 5000).Take(13).ToArray());
                Assert.True(p.process.WaitForExit(20000));
            }
        }

        /// <summary>
        /// One case writes no ini at all, and the other leaves out myport; in both, the child must
        /// exit without a stop command.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("<sysmyid>4242</sysmyid><myip>127.0.0.1</myip>")]
        public void harmlessMistakeEndsByItself(string ini)
        {
            using (program p = new program(ini))
            {
                Assert.True(p.process.WaitForExit(20000));
            }
        }

        [Fact]
        public void downloadCarriesCookiesAgentAndPost()
        {
            using (pageServer web = new pageServer())
            using (program p = program.start())
            {
                webDown task = new webDown();
                task.enterUrl = web.url + "page";
                task.RUserAgent = "pandaTest/1.0";
                task.dm_cookie = new dataManage_cookie("a=1;b=2", task.enterUrl);
                webDown back = p.download(task);
                Assert.Equal(pageServer.text, back.fileCode);
                Assert.Equal("GET", web.method);
                Assert.Equal("pandaTest/1.0", web.userAgent);
                // The server receives the stored pairs joined by "; ".
                Assert.Equal("a=1; b=2", web.cookie);
                Assert.Contains("sid=xyz;", back.dm_cookie.getCookieString());
                // 没有数据的连接不会再跑上一个任务
                Assert.Empty(p.send(new byte[0], 5000));

                // 分两段到达的任务要读完
                task.postData = Encoding.ASCII.GetBytes("x=1&y=2");
                // The halves arrive 300 ms apart; setting postData turns the request into a POST.
                p.download(task, 300);
                Assert.Equal("POST", web.method);
                Assert.Equal("x=1&y=2", web.body);

                // RTimeOut 是毫秒
                task.enterUrl = web.url + "slow";
                task.RTimeOut = 1000;
                // The task still carries postData, so this slow request is a POST, and the timeout
                // leaves fileCode empty.
                Assert.Equal("", p.download(task).fileCode);
            }
        }

        [Fact]
        public void packedPagesAreDecoded()
        {
            using (pageServer web = new pageServer())
            using (program p = program.start())
            {
                webDown task = new webDown();
                task.enterUrl = web.url + "gzip";
                webDown back = p.download(task);
                // The name comes from the charset in the Content-Type header.
                Assert.Equal("utf-8", back.webCodeType);
                Assert.Equal(pageServer.text, back.fileCode);

                // 只有 meta 标签写明 gb2312，用 deflate 压缩
                task.enterUrl = web.url + "gb2312";
                back = p.download(task);
                // Here the name can come only from the meta tag inside the deflated page.
                Assert.Equal("gb2312", back.webCodeType);
                Assert.Equal(pageServer.gbText, back.fileCode);
            }
        }
    }
}
