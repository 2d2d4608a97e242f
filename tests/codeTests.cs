/*
 * Runs the task serialisation and the cookie store in-process, without starting the executable.
 * The first test fills every field of a webDown task, packs it with createMySet and reads it back
 * through program.decode. It then checks the copy method and that creating instances does not keep
 * adding certificate callbacks. The second test round-trips an itemSet record and expects a
 * damaged record to be refused. The third drives dataManage_cookie through merging, replacement,
 * expiry, escaping, clearing and loading from a CookieContainer.
 */
using System;
using System.Net;
using pandaWebDown;
using Xunit;

namespace pandaWebDown.Tests
{
    public class codeTests
    {
        [Fact]
        public void taskComesBackWhole()
        {
            webDown task = new webDown();
            // The URL and one header value hold non-ASCII text, so the packed form must keep
            // Unicode strings intact.
            task.enterUrl = "http://localhost:8080/搜索?q=熊猫";
            task.headAdds = "X-One=1\r\nX-Two=二";
            task.dm_cookie = new dataManage_cookie("a=1;b=2", task.enterUrl);
            // The values 0 and 255 check that zero bytes and high bytes survive packing.
            task.postData = new byte[] { 1, 2, 0, 255 };
            task.brotherUrls = new string[] { "http://localhost:8080/1", "http://localhost:8080/2" };
            task.sleepLen = 3;
            task.RUserAgent = "ua";
            task.userDynamicUA = true;

            webDown back = program.decode(task.createMySet(true));
            Assert.Equal(task.enterUrl, back.enterUrl);
            Assert.Equal(task.headAdds, back.headAdds);
            // The read-back string ends every pair with a semicolon, so it is compared with
            // "a=1;b=2;" rather than with the input text.
            Assert.Equal("a=1;b=2;", back.dm_cookie.getCookieString());
            Assert.Equal(task.postData, back.postData);
            Assert.Equal(task.brotherUrls, back.brotherUrls);
            Assert.Equal(3, back.sleepLen);
            Assert.Equal("ua", back.RUserAgent);
            Assert.True(back.userDynamicUA);

            Assert.Equal("a=1;b=2;", task.mySetCopy().dm_cookie.getCookieString());
            // A default webDown has no cookie store, and its copy must keep that field null.
            Assert.Null(new webDown().mySetCopy().dm_cookie);
            // 证书回调不随实例增加
            for (int i = 0; i < 100; i++) new webDown();
            // A null callback counts as zero; after 100 new instances, fewer than 10 registrations
            // shows the callback is not added once per instance.
            Assert.True((ServicePointManager.ServerCertificateValidationCallback?.GetInvocationList().Length ?? 0) < 10);
        }

        [Fact]
        public void itemRecordReadBackAndUnmarkedRefused()
        {
            itemSet item = new itemSet();
            // Eight different byte values make any byte-order error show up in the read-back
            // number.
            item.itemNumber = 0x0102030405060708;
            item.itemRunStartDT = -5;
            item.threadMaxCount = 7;
            byte[] record = item.createMyItemData();

            itemSet back = new itemSet();
            Assert.True(back.recodeMyItemData(record, 0));
            Assert.Equal(item.itemNumber, back.itemNumber);
            Assert.Equal(-5, back.itemRunStartDT);
            Assert.Equal(7, back.threadMaxCount);

            // The damaged record is read by a fresh itemSet, so no field is left over from the
            // earlier successful read.
            record[3] = 0;
            Assert.False(new itemSet().recodeMyItemData(record, 0));
        }

        [Fact]
        public void cookiesFoldUpdateAndExpire()
        {
            // The page URL has a path and a query, but cookieWeb keeps only scheme, host, port and
            // the root path.
            dataManage_cookie cookie = new dataManage_cookie("a=1;b=2;A=3", "http://localhost:8080/a/page?x=1");
            Assert.Equal("http://localhost:8080/", cookie.cookieWeb);
            // Names compare without case, so A=3 replaces a=1 and keeps its place ahead of b.
            Assert.Equal("A=3;b=2;", cookie.getCookieString());

            // Updating b changes its value in place, while the new name c is added at the end.
            cookie.updateCookie(new Cookie("b", "5"));
            cookie.updateCookie(new Cookie("c", "7"));
            Assert.Equal("A=3;b=5;c=7;", cookie.getCookieString());
            // A past expiry removes A, and the value "deleted" removes c even though its expiry is
            // a day ahead.
            cookie.updateCookie(new Cookie("A", "3") { Expires = DateTime.Now.AddDays(-1) });
            cookie.updateCookie(new Cookie("c", "deleted") { Expires = DateTime.Now.AddDays(1) });
            Assert.Equal("b=5;", cookie.getCookieString());

            // 改成带逗号的值仍能生成 CookieContainer；清空后还能再加
            cookie.updateCookie(new Cookie("b", "x,y"));
            // The comma is stored as %2C.
            Assert.Equal("b=x%2Cy;", cookie.getCookieString());
            Assert.NotNull(cookie.getCookie());
            cookie.clear();
            cookie.updateCookie(new Cookie("d", "1"));
            Assert.Equal("d=1;", cookie.getCookieString());

            // 从 CookieContainer 载入，之后不再更新
            CookieContainer jar = new CookieContainer();
            jar.Add(new Uri("http://localhost:8080/"), new Cookie("s", "1"));
            Uri page = new Uri("http://localhost:8080/a");
            dataManage_cookie loaded = new dataManage_cookie(jar, page);
            loaded.updateCookie(new Cookie("t", "2"));
            Assert.Equal("s=1;", loaded.getCookieString());
            // GetCookieHeader has no trailing semicolon, and it also lacks t, so the container was
            // not changed either.
            Assert.Equal("s=1", loaded.getCookie().GetCookieHeader(page));
            Assert.Equal("s=1;", new CookieManager(jar, page).ToCookieString());
        }
    }
}
