/*
 * Describes one download task and carries it out. A task arrives as a binary frame that
 * recodeMySet parses: marker-delimited UTF-8 header fields, then length-prefixed POST body, page
 * text and file bytes. fileDown fetches enterUrl either through a separate browser-driven object
 * or through HttpWebRequest with headers built from the task, storing the raw body in fileValue
 * and its Content-Encoding in fileValueIsZip. createMySet(false) packs the result into the same
 * frame layout for the reply. Helper methods choose utf-8, gb2312 or big5 from response headers or
 * meta tags.
 */
using System;
using System.Text;
using System.Net;
using System.Web;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace pandaWebDown
{
    public class webDown
    {
        //采集任务自身信息
        public long myItemNumber = 0;
        public string myItemSetMD5 = "";
        public int nowRunSonItemNum = 0;

        //采集任务的相关信息
        public string enterUrl = "";
        public string refererUrl = "";
        public string factUrl = "";
        public SPAN enterSpan = null;
        public String[] brotherUrls = null;
        public bool isUserWebBrowser = false;
        public int sleepLen = 1;
        public string myItemPath = "";

        //提交的数据
        public byte[] postData = null;
        /// <summary>
        /// A value of 1 switches the POST content type to multipart with define.pandaPostMake as
        /// boundary; any other value sends form-urlencoded.
        /// </summary>
        public int postType = 0;

        //返回时给出的信息
        public string webCodeType = "";
        public string proxyIP = "";
        public int proxyPort = 0;
        public dataManage_cookie dm_cookie = null;

        //设置数据
        public int RTimeOut = 30000;
        /// <summary>
        /// In seconds, unlike RTimeOut, which is in milliseconds; setRequestHead multiplies it by
        /// 1000.
        /// </summary>
        public int RReadWriteTimeout = 30;
        public bool RSExpect100Continue = false;
        public bool RKeepAlive = false;
        /// <summary>
        /// Size cap in bytes, applied with a factor of 1.4: the default 8000000 abandons bodies
        /// over 11200000 buffered bytes.
        /// </summary>
        public int maxFileCodeLength = 8000000;
        public string RUserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)";
        public bool userDynamicUA = false;
        public string SystemUserAgentSetStr = "";
        public string RAccept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/x-ms-application, application/x-ms-xbap, application/vnd.ms-xpsdocument, application/xaml+xml, application/msword, application/vnd.ms-excel, application/vnd.ms-powerpoint, */*";
        public string RLanguage = "zh-cn";
        public string REncoding = "gzip, deflate";
        public string RCache_Control = "no-cache";
        public string RPragma = "no-cache";
        public string Rx_requested_with = "";
        public string RAccess_Control_Allow_Headers = "";
        public string headAdds = "";
        public string SOrigin = "";

        //数据返回信息
        public string fileCode = "";
        public byte[] fileValue = null;
        /// <summary>
        /// Lower-cased Content-Encoding of fileValue. The body is stored still compressed, and
        /// recodeCloudTranCode_FileCode inflates it only for exactly gzip or deflate.
        /// </summary>
        public string fileValueIsZip = "";

        //管理设置
        public bool isShield = false;
        public int threadCloudAccessCount = 0;
        public int runUserID = 0;
        /// <summary>
        /// myWebDown treats true as nothing left to run for its slot.
        /// </summary>
        public bool isDownOK = false;

        public webDown()
        {
            // The handler is a static method, so the removed delegate equals any earlier one; each
            // new webDown therefore leaves one registration on the process-wide callback instead
            // of adding another.
            ServicePointManager.ServerCertificateValidationCallback -= new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate); //只保留一个
            ServicePointManager.ServerCertificateValidationCallback += new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidate);
        }

        //证书校验
        public bool CheckValidationResult(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
        {
            return errors == System.Net.Security.SslPolicyErrors.None;
        }
        private static bool RemoteCertificateValidate(Object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // Accepts a server certificate only when there are no SSL policy errors.
            return error == System.Net.Security.SslPolicyErrors.None;
        }

        //清空单元原创信息
        public void clear()
        {
            // Drops arrays, cookies and result data but leaves URLs, settings and isDownOK
            // untouched.
            for (int i = 0; brotherUrls != null && i < brotherUrls.Length; i++) brotherUrls[i] = null;
            brotherUrls = null;
            postData = null;
            dm_cookie = null;
            fileCode = null;
            fileValue = null;
            fileValueIsZip = null;
        }

        //文件下载
        public bool fileDown(ref string errStr)
        {
            string exceptionStr = "";
            errStr = "";
            fileCode = "";
            fileValue = null;
            // Any URL containing javascript: returns success with empty results and makes no
            // request.
            if (enterUrl.ToLower().IndexOf("javascript:") != -1) { return true; } //javascript:  形式是不用请求的
            //////////////////////////////////
            //判断是否走浏览器模块
            if (isUserWebBrowser)
            {
                bool IsFileThisWebBrowser = true;
                exceptionStr = enterUrl.ToLower();
                int index = exceptionStr.IndexOf("//");
                if (index != -1) exceptionStr = exceptionStr.Substring(index + 2);
                index = exceptionStr.LastIndexOf(".");
                int index2 = -1;
                if (index != -1) index2 = exceptionStr.LastIndexOf("/", index);
                if (index2 == -1) IsFileThisWebBrowser = true;
                else if (index != -1)
                {
                    string fileExpend = exceptionStr.Substring(index + 1);
                    if (fileExpend.StartsWith("css", StringComparison.Ordinal)) IsFileThisWebBrowser = false;
                    if (fileExpend.StartsWith("js", StringComparison.Ordinal)) IsFileThisWebBrowser = false;
                }
                if (IsFileThisWebBrowser)
                {
                    webDown_webBrowser myWeb = new webDown_webBrowser();
                    myWeb.enterUrl = enterUrl;
                    myWeb.refererUrl = refererUrl;
                    myWeb.factUrl = factUrl;
                    myWeb.enterSpan = enterSpan;
                    myWeb.sleepLen = sleepLen;
                    myWeb.postData = postData;
                    myWeb.postType = postType;
                    myWeb.webCodeType = webCodeType;
                    myWeb.dm_cookie = dm_cookie;
                    // The browser object runs on its own lowest-priority STA thread. This thread
                    // polls isRunOK every 100 ms for at most 1000 rounds (about 100 s), pumping
                    // messages with DoEvents, then takes fileCode, factUrl and webCodeType as they
                    // stand and returns true whether or not the fetch finished.
                    System.Threading.Thread myThread = new Thread(new ThreadStart(myWeb.fileDown_cloud_WebBrowser));
                    myThread.ApartmentState = ApartmentState.STA;
                    myThread.Priority = ThreadPriority.Lowest; //设置为最低优先级，减少资源的消耗
                    myThread.IsBackground = true;
                    myThread.Start();
                    for (int fori = 0; fori < 1000; fori++)  //编制一个超时机制
                    {
                        if (myWeb.isRunOK) break;
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(100);
                    }
                    //写入返回值信息
                    fileCode = myWeb.fileCode;
                    factUrl = myWeb.factUrl;
                    webCodeType = myWeb.webCodeType;
                    //清除数据
                    myThread = null;
                    myWeb.clear();
                    myWeb = null;
                    return true;
                }
            }

            /////////////////////////////////
            HttpWebRequest myRequest = null;
            HttpWebResponse myResponse = null;
            StreamReader myStreamReader = null;
            Stream mySt = null;
            MemoryStream mySM = null;
            System.Net.CookieContainer cookie = null;
            // With no dm_cookie the container stays null, which also skips the cookie write-back
            // after the response.
            if (dm_cookie != null) cookie = dm_cookie.getCookie(true, enterUrl);
            try
            {
                string myEnterUrl = enterUrl;
                // The URL is first re-encoded by fileDown_urlAnalyse; if Uri still rejects it,
                // urlRevise normalises the slashes, and a second failure falls to the outer catch.
                myEnterUrl = fileDown_urlAnalyse(myEnterUrl, webCodeType);
                Uri uri = null;
                try
                {
                    uri = new Uri(myEnterUrl);
                }
                catch
                {
                    myEnterUrl = urlRevise(myEnterUrl);
                    uri = new Uri(myEnterUrl);
                }
                // 初始化连接，同时传递初始URL及cookie
                myRequest = (HttpWebRequest)WebRequest.Create(uri);

                // setRequestHead also writes any POST body, so nothing may change the request's
                // headers after this call.
                setRequestHead(ref myRequest, ref cookie); //写入头信息
                try
                {
                    myResponse = (HttpWebResponse)myRequest.GetResponse();

                    // Extra attempts happen only when GetResponse returned null rather than
                    // throwing.
                    if (myResponse == null) //循环请求，解决无法请求
                    {
                        for (int i = 0; i < 3 && myResponse == null; i++)
                            myResponse = (HttpWebResponse)myRequest.GetResponse();
                    }
                }
                catch (WebException WebEx)
                {
                    // A timeout is recognised by comparing the message with a fixed localized
                    // text, so it depends on the framework's UI language. Other WebExceptions
                    // continue with their error response, so a 404 or 500 page body is still
                    // stored.
                    if (WebEx.Message == "操作超时")
                    {
                        try
                        {
                            if (myRequest != null) myRequest.Abort();
                            if (myResponse != null) myResponse.Close();
                            if (myStreamReader != null) { myStreamReader.Close(); myStreamReader.Dispose(); }
                            if (mySt != null) { mySt.Close(); mySt.Dispose(); }
                            if (mySM != null) { mySM.Close(); mySM.Dispose(); }
                            myRequest = null;
                            myResponse = null;
                            myStreamReader = null;
                            mySt = null;
                            mySM = null;
                        }
                        catch { }
                        errStr = "Err:操作超时";
                        return false;
                    }
                    myResponse = (HttpWebResponse)WebEx.Response;
                }
                // No response at all, as when the connection itself failed, counts as success with
                // empty results.
                if (myResponse == null)
                {
                    try //清空内存
                    {
                        if (myRequest != null) myRequest.Abort();
                        if (myResponse != null) myResponse.Close();
                        if (myStreamReader != null) { myStreamReader.Close(); myStreamReader.Dispose(); }
                        if (mySt != null) { mySt.Close(); mySt.Dispose(); }
                        if (mySM != null) { mySM.Close(); mySM.Dispose(); }
                        myRequest = null;
                        myResponse = null;
                        myStreamReader = null;
                        mySt = null;
                        mySM = null;
                    }
                    catch { }
                    return true;
                }
                // Copies the container's cookies for the request URI onto the response, then
                // merges both the response and container views into dm_cookie.
                if (cookie != null) //如果需要获得COOKIE，运行此行代码，否则回产生异常
                {
                    myResponse.Cookies = cookie.GetCookies(myRequest.RequestUri);
                    dm_cookie.updateCookie(myResponse.Cookies);
                    dm_cookie.updateCookie(myRequest.CookieContainer.GetCookies(uri));
                }
                // factUrl becomes the final address after any redirects the request followed.
                factUrl = myResponse.ResponseUri.ToString(); //写入实际地址
                mySt = myResponse.GetResponseStream();
                //写入内容信息
                mySM = new MemoryStream();
                int size = 0;
                byte[] data = new byte[16384];
                // The body is buffered whole; past 1.4 times maxFileCodeLength the response is
                // closed and the method returns true with fileValue still null.
                while ((size = mySt.Read(data, 0, data.Length)) != 0)  //读取返回的数据
                {
                    if (size == -1) break;
                    mySM.Write(data, 0, size);
                    if (mySM.Length > maxFileCodeLength * 1.4) { myResponse.Close(); return true; }
                }
                //未指定编码或为自动时，从返回信息中找到网页类型
                if (!(webCodeType != null && (webCodeType = webCodeType.Trim()) != "" && webCodeType.IndexOf("自动") == -1))
                {
                    // Header-based detection runs when webCodeType is null, blank or contains the
                    // marker text checked in the condition; as a side effect, a non-null value is
                    // trimmed in place.
                    webCodeType = getMyWebType_cloud(ref myRequest, ref myResponse);
                }
                // fileValue keeps the raw, possibly compressed bytes; only the encoding name is
                // recorded for the receiver.
                fileValueIsZip = myResponse.ContentEncoding.Trim().ToLower();
                fileValue = mySM.ToArray();

                //清除
                try
                {
                    if (myResponse != null) myResponse.Close();
                    if (myRequest != null) myRequest.Abort();
                    if (myStreamReader != null) { myStreamReader.Close(); myStreamReader.Dispose(); }
                    if (mySt != null) { mySt.Close(); mySt.Dispose(); }
                    if (mySM != null) { mySM.Close(); mySM.Dispose(); }
                    myResponse = null;
                    myRequest = null;
                    myStreamReader = null;
                    mySt = null;
                    mySM = null;
                }
                catch
                {
                }
                return true;
            }
            catch (Exception er)
            {
                //清空数据
                try
                {
                    if (myResponse != null) myResponse.Close();
                    if (myRequest != null) myRequest.Abort();
                    if (myStreamReader != null) { myStreamReader.Close(); myStreamReader.Dispose(); }
                    if (mySt != null) { mySt.Close(); mySt.Dispose(); }
                    if (mySM != null) { mySM.Close(); mySM.Dispose(); }
                    myResponse = null;
                    myRequest = null;
                    myStreamReader = null;
                    mySt = null;
                    mySM = null;
                }
                catch { }
                exceptionStr = er.Message;
                // An empty message, or one of the timeout, abort or cancel texts, returns false
                // with errStr set; any other exception returns true with whatever results were set
                // before it.
                if (exceptionStr == "" || exceptionStr.IndexOf("操作超时") != -1 || exceptionStr.IndexOf("操作已超时") != -1 || exceptionStr.IndexOf("请求被中止") != -1 || exceptionStr.IndexOf("请求已被取消") != -1)
                {
                    errStr = "Err:操作超时";
                    return false;
                }
                return true;
            }
        }

        //从返回信息中判断网页编码
        private string getMyWebType_cloud(ref HttpWebRequest myRequest, ref HttpWebResponse myResponse)
        {
            // Scans Content-Type plus Accept-Language from both the response and the request,
            // lower-cased, in a fixed order: utf-8 first, then gb2312 or gbk (both reported as
            // gb2312), then big5. E.g. "text/html; charset=gbk" gives gb2312; no match gives "".
            string myWebType = "";
            string response = myResponse.ContentType.ToLower();
            string headerValue = myResponse.Headers["Accept-Language"];
            if (headerValue != null && headerValue != "") response = response + "; " + headerValue.ToLower();
            headerValue = myRequest.Headers["Accept-Language"];
            if (headerValue != null && headerValue != "") response = response + "; " + headerValue.ToLower();

            if (response.IndexOf("utf-8") != -1)
            {
                myWebType = "utf-8";
            }
            else if (response.IndexOf("gb2312") != -1 || response.IndexOf("gbk") != -1)
            {
                myWebType = "gb2312";
            }
            else if (response.IndexOf("big5") != -1)
            {
                myWebType = "big5";
            }
            return myWebType;
        }

        //分解页面
        private bool getMyResponseStream(ref Stream mySt, ref HttpWebResponse myResponse)
        {
            //先转到内存中，可避免一些突发情况，例如中途断网导致没能彻底把mySt读出来，近而引发exception
            MemoryStream mySM = new MemoryStream();
            int size = 0;
            byte[] data = new byte[16384];
            while ((size = mySt.Read(data, 0, data.Length)) != 0)  //读取返回的数据
            {
                if (size == -1) break;
                mySM.Write(data, 0, size);
                if (mySM.Length > maxFileCodeLength * 1.4) //超过上限的不要了，一般这样的网页都会过分的占内存
                {
                    mySM.Close();
                    mySM.Dispose();
                    mySM = null;
                    return false;
                }
            }
            fileValueIsZip = myResponse.ContentEncoding.Trim().ToLower();
            if (myResponse.ContentEncoding.Trim().ToLower() == "gzip")
            {
                mySM.Position = 0;
                //用GZIP解压
                GZipStream gzip = new GZipStream(mySM, CompressionMode.Decompress);
                MemoryStream SmTemp = new MemoryStream();
                while ((size = gzip.Read(data, 0, data.Length)) != 0)  //读取返回的数据
                {
                    if (size > 0) SmTemp.Write(data, 0, size);
                }
                gzip.Close();
                gzip.Dispose();
                if (mySM != null)
                {
                    mySM.Close();
                    mySM.Dispose();
                    mySM = null;
                }
                mySM = SmTemp;
                SmTemp = null;
            }
            else if (myResponse.ContentEncoding.Trim().ToLower() == "deflate")
            {
                mySM.Position = 0;
                //用Deflate解压
                DeflateStream gzip = new DeflateStream(mySM, CompressionMode.Decompress);
                MemoryStream SmTemp = new MemoryStream();
                while ((size = gzip.Read(data, 0, data.Length)) != 0)  //读取返回的数据
                {
                    if (size > 0) SmTemp.Write(data, 0, size);
                }
                gzip.Close();
                gzip.Dispose();
                if (mySM != null)
                {
                    mySM.Close();
                    mySM.Dispose();
                    mySM = null;
                }
                mySM = SmTemp;
                SmTemp = null;
            }

            //释放之前的流
            if (mySt != null)
            {
                mySt.Close();
                mySt.Dispose();
                mySt = null;
            }
            //写入返回值
            mySt = new MemoryStream(mySM.ToArray());
            if (mySM != null)
            {
                mySM.Close();
                mySM.Dispose();
                mySM = null;
            }
            return true;
        }

        //写入头信息
        private void setRequestHead(ref HttpWebRequest myRequest, ref System.Net.CookieContainer cookie)
        {
            //处理referer编码
            if (refererUrl == null) refererUrl = "";
            // A blank referer is replaced by enterUrl in the field itself, so the reply header
            // carries it as d2.
            if (refererUrl.Trim() == "") refererUrl = enterUrl;
            myRequest.Referer = fileDown_urlAnalyse(refererUrl);

            //设置请求的相关属性等
            myRequest.Timeout = RTimeOut;  //连接超时时间（毫秒）
            myRequest.ReadWriteTimeout = RReadWriteTimeout * 1000;  //读取超时时间
            myRequest.ServicePoint.ConnectionLimit = int.MaxValue;
            myRequest.ServicePoint.Expect100Continue = RSExpect100Continue;
            myRequest.KeepAlive = RKeepAlive;

            myRequest.Accept = RAccept;
            if (RLanguage != null && RLanguage != "") myRequest.Headers.Add("Accept-Language", RLanguage);
            if (REncoding != null && REncoding != "") myRequest.Headers.Add("Accept-Encoding", REncoding);
            if (RCache_Control != null && RCache_Control != "") myRequest.Headers.Add("Cache-Control", RCache_Control);
            if (RPragma != null && RPragma != "") myRequest.Headers.Add("Pragma", RPragma);
            if (Rx_requested_with != null && Rx_requested_with != "") myRequest.Headers.Add("x-requested-with", Rx_requested_with);
            if (headAdds != null && headAdds != "")
            {
                // headAdds is split on CR and LF separately, so CRLF leaves empty entries that are
                // skipped. Each name=value line loses its quotes and is trimmed, and a name that
                // Headers.Add rejects (restricted or invalid) is ignored. E.g. X-A = "1" adds X-A:
                // 1, and a line without '=' is skipped.
                string[] addAttrs = headAdds.Split("\r\n".ToCharArray());
                for (int fori = 0; fori < addAttrs.Length; fori++)
                {
                    if (addAttrs[fori] == null || addAttrs[fori] == "") continue;
                    int pos = addAttrs[fori].IndexOf("=");
                    if (pos == -1) continue;
                    string attr = addAttrs[fori].Substring(0, pos).Trim();
                    attr = attr.Replace("\"", "");
                    string value = addAttrs[fori].Substring(pos + 1).Trim();
                    value = value.Replace("\"", "");
                    if (attr == "" || value == "") continue;
                    try
                    {
                        myRequest.Headers.Add(attr, value);
                    }
                    catch
                    {
                    }
                }
            }
            if (RPragma != null && RPragma != "") myRequest.Headers.Set("Pragma", RPragma);

            myRequest.UserAgent = RUserAgent;
            // Appends '.' and the current tick count without its first 8 digits, so the agent
            // string differs between requests.
            if (userDynamicUA) myRequest.UserAgent += "." + System.DateTime.Now.Ticks.ToString().Substring(8);

            // A proxy is used only with a non-blank IP and a positive port; otherwise Proxy is
            // null, which also bypasses any system default proxy.
            if (proxyIP != null && proxyIP.Trim() != "" && proxyPort > 0)
            {
                WebProxy myproxy = new WebProxy(proxyIP, proxyPort);
                myRequest.Proxy = myproxy;
            }
            else myRequest.Proxy = null;
            try
            {
                myRequest.CookieContainer = cookie;
            }
            catch
            {
            }

            // The body is written last because ContentLength must be set before GetRequestStream,
            // and headers cannot change once the request stream is open.
            if (postData != null && postData.Length > 0)
            {
                myRequest.Method = "POST";
                myRequest.ContentType = "application/x-www-form-urlencoded";
                // postType 1 needs postData already laid out with the define.pandaPostMake
                // boundary; the body is sent exactly as given.
                if (postType == 1) myRequest.ContentType = "multipart/form-data; boundary=" + define.pandaPostMake;
                myRequest.ContentLength = postData.Length;
                //数据写入
                Stream newStream = myRequest.GetRequestStream();
                newStream.Write(postData, 0, postData.Length);
                newStream.Close();
                newStream.Dispose();
            }
        }

        //简单修复部分网址
        private string urlRevise(string url)
        {
            int firstPos = 0;
            if (url.IndexOf("\\") != -1) url = url.Replace("\\", "/");
            firstPos = url.IndexOf("://");
            if (firstPos < 0) firstPos = 0;
            else firstPos += 3;
            if (url.IndexOf("//", firstPos) != -1)
            {
                url = url.Substring(0, firstPos) + url.Substring(firstPos).Replace("//", "/");
            }

            return url;
        }

        //分解请求头中的地址--为防止编码乱，现在只将中文进行转换处理
        private string fileDown_urlAnalyse(string url)
        {
            return fileDown_urlAnalyse(url, "");
        }
        private string fileDown_urlAnalyse(string url, string webCodeType)
        {
            try
            {
                if (url == null) url = "";
                string urlTemp = url.ToLower();
                if (urlTemp.IndexOf("http://") == -1 && urlTemp.IndexOf("https://") == -1) url = "http://" + url;
                urlTemp = "";
                string codeType = "GB2312";
                int maxlen = url.Length;
                string myTempStr = "";
                for (int fori = 0; fori < maxlen; fori++)
                {
                    string cc1 = url.Substring(fori, 1);
                    //如果非全英数据，进行一次urlencode
                    if (define.regex.IsMatch(cc1)) myTempStr += cc1;
                    else
                    {
                        if (myTempStr != "")
                        {
                            if (webCodeType != null && webCodeType.ToLower().IndexOf("gb2312") != -1) myTempStr = HttpUtility.UrlEncode(myTempStr, Encoding.GetEncoding(codeType));
                            else myTempStr = HttpUtility.UrlEncode(myTempStr);
                            urlTemp += myTempStr;
                            urlTemp += cc1;
                            myTempStr = "";
                        }
                        else urlTemp += cc1;
                    }
                }
                if (myTempStr != "")
                {
                    if (webCodeType != null && webCodeType.ToLower().IndexOf("gb2312") != -1) myTempStr = HttpUtility.UrlEncode(myTempStr, Encoding.GetEncoding(codeType));
                    else myTempStr = HttpUtility.UrlEncode(myTempStr);
                    urlTemp += myTempStr;
                }
                return urlTemp;
            }
            catch
            {
                return url;
            }
        }

        //找到网页编码
        private string findWebCodeSort(string code, string requestCodeType)
        {
            // Starts from utf-8 and, for each charset name, looks for the first occurrence that
            // sits inside a meta tag.
            string codeType = "utf-8";
            int utfNumber = code.IndexOf("utf-8");
            int gb2312Number = code.IndexOf("gb2312");
            int gbkNumber = code.IndexOf("gbk");
            int gb_2312Number = code.IndexOf("gb-2312");
            int big5Number = code.IndexOf("big5");
            while (utfNumber != -1)
            {
                // An occurrence counts when the nearest preceding "meta" is not before the nearest
                // preceding '<'. In <meta charset=gb2312> the '<' is at 0 and "meta" at 1, so it
                // counts; in <p>utf-8 there is no meta, so the search moves to the next hit. With
                // neither before it (-1 and -1) it also counts.
                int pos2 = code.LastIndexOf("<", utfNumber);
                int pos3 = code.LastIndexOf("meta", utfNumber);
                if (pos2 > pos3) //判断是否在meta标签外部，如果这期间出现了<，说明不是我们需要的，距离原则
                {
                    utfNumber = code.IndexOf("utf-8", utfNumber + 1);
                    continue;
                }
                break; //没有发现<标签
            }
            while (gb2312Number != -1)
            {
                int pos2 = code.LastIndexOf("<", gb2312Number);
                int pos3 = code.LastIndexOf("meta", gb2312Number);
                if (pos2 > pos3) //判断是否在meta标签外部，如果这期间出现了<，说明不是我们需要的，距离原则
                {
                    gb2312Number = code.IndexOf("gb2312", gb2312Number + 1);
                    continue;
                }
                break; //没有发现<标签 
            }
            while (gbkNumber != -1)
            {
                int pos2 = code.LastIndexOf("<", gbkNumber);
                int pos3 = code.LastIndexOf("meta", gbkNumber);
                if (pos2 > pos3) //判断是否在meta标签外部，如果这期间出现了<，说明不是我们需要的，距离原则
                {
                    gbkNumber = code.IndexOf("gbk", gbkNumber + 1);
                    continue;
                }
                break; //没有发现<标签 
            }
            while (gb_2312Number != -1)
            {
                int pos2 = code.LastIndexOf("<", gb_2312Number);
                int pos3 = code.LastIndexOf("meta", gb_2312Number);
                if (pos2 > pos3) //判断是否在meta标签外部，如果这期间出现了<，说明不是我们需要的，距离原则
                {
                    gb_2312Number = code.IndexOf("gb-2312", gb_2312Number + 1);
                    continue;
                }
                break; //没有发现<标签 
            }
            while (big5Number != -1)
            {
                int pos2 = code.LastIndexOf("<", big5Number);
                int pos3 = code.LastIndexOf("meta", big5Number);
                if (pos2 > pos3) //判断是否在meta标签外部，如果这期间出现了<，说明不是我们需要的，距离原则
                {
                    big5Number = code.IndexOf("big5", big5Number + 1);
                    continue;
                }
                break; //没有发现<标签 
            }

            // gb-2312 and gbk are folded into gb2312Number, keeping whichever present one comes
            // first; e.g. with gb2312 and gb-2312 absent and gbk at 50, the result is 50.
            if ((gb_2312Number != -1 && gb_2312Number < gb2312Number) || gb2312Number == -1) gb2312Number = gb_2312Number; //considering the GB-2312
            if ((gbkNumber != -1 && gbkNumber < gb2312Number) || gb2312Number == -1) gb2312Number = gbkNumber;//considering the GBK
            // When both utf-8 and a GB name are found, the positions are recomputed from the
            // charset that findCodeType reads from meta tags; if it finds none, both become -1 and
            // the choice falls to big5 or the utf-8 default.
            if (utfNumber != -1 && gb2312Number != -1) //conside the equal number
            {
                //再深入检查
                string deepFileCode = findCodeType(code);
                utfNumber = deepFileCode.ToLower().IndexOf("utf-8");
                gb2312Number = deepFileCode.ToLower().IndexOf("gb2312");
                gbkNumber = deepFileCode.ToLower().IndexOf("gbk");
                gb_2312Number = deepFileCode.ToLower().IndexOf("gb-2312");
                if ((gb_2312Number != -1 && gb_2312Number < gb2312Number) || gb2312Number == -1) gb2312Number = gb_2312Number; //considering the GB-2312
                if ((gbkNumber != -1 && gbkNumber < gb2312Number) || gb2312Number == -1) gb2312Number = gbkNumber;//considering the GBK
            }
            else if (gb2312Number == -1 && big5Number == -1)
            {
                // With no GB or big5 name, a zh-cn in the page (or else in requestCodeType) counts
                // as GB at that position, but only when utf-8 was not found either.
                int myPos = code.IndexOf("zh-cn");
                if (myPos == -1) myPos = requestCodeType.IndexOf("zh-cn");
                if ((utfNumber == -1 && gb2312Number == -1) && myPos != -1) gb2312Number = myPos;
            }
            //最后结算
            if (gb2312Number != -1 && (gb2312Number < utfNumber || utfNumber == -1))
            {
                // GB is chosen when it comes before utf-8 or utf-8 is absent. Otherwise any big5
                // hit wins regardless of position (utf-8 at 100 and big5 at 200 gives big5), and
                // failing both the utf-8 default stays.
                codeType = "gb2312";
            }
            else if (big5Number != -1)
            {
                codeType = "big5";
            }
            return codeType;
        }

        //深入查找编码：只在前3000个字符的meta标签中查找
        private string findCodeType2(string fileCode)
        {
            if (fileCode == null || fileCode == "") return "";
            if (fileCode.Length > 3000) fileCode = fileCode.Substring(0, 3000);
            string checkCode = fileCode.ToLower();
            int tempPos = 0;
            while (true)
            {
                int pos = checkCode.IndexOf("<meta ", tempPos);
                if (pos == -1) break;
                int thisPos = publicSub.labelMainInfoCode(ref checkCode, pos, 1000);
                if (thisPos == 0) break;
                string cc = checkCode.Substring(pos, thisPos + 1 - pos);
                string ccValue = publicSub.labelKeyWordValue(cc, "http-equiv");
                if (ccValue == null || ccValue == "") tempPos = thisPos;
                else
                {
                    ccValue = publicSub.labelKeyWordValue(cc, "charset");
                    if (ccValue != null && ccValue != "") return ccValue;
                    ccValue = publicSub.labelKeyWordValue(cc, "content");
                    if (ccValue != null && ccValue != "") return ccValue;
                    tempPos = thisPos;
                }
                tempPos++;
                if (tempPos >= checkCode.Length) break;
            }
            return "";
        }

        //查找编码
        private string findCodeType(string fileCode)
        {
            // Scans the first 3000 characters, lower-cased, for "<meta " tags (the trailing space
            // is required); each charset value found overwrites the previous one, so the last one
            // wins.
            if (fileCode == null || fileCode == "") return "";
            if (fileCode.Length > 3000) fileCode = fileCode.Substring(0, 3000);
            string checkCode = fileCode.ToLower();
            string webCodeType = "";
            int tempPos = 0;
            while (true)
            {
                int pos = checkCode.IndexOf("<meta ", tempPos);
                if (pos == -1) break;
                // labelMainInfoCode returns 0 when no '>' follows within 1000 characters, which
                // ends the scan.
                int thisPos = publicSub.labelMainInfoCode(ref checkCode, pos, 1000);
                if (thisPos == 0) break;
                string cc = checkCode.Substring(pos, thisPos + 1 - pos);
                string ccValue = publicSub.labelKeyWordValue(cc, "charset");
                if (ccValue != null && ccValue != "") webCodeType = ccValue;
                tempPos = thisPos;
                tempPos++;
                if (tempPos >= checkCode.Length) break;
            }
            // With no charset, the lang of the <html> tag is used instead: zh-cn maps to gb2312
            // and any other value is returned as is, e.g. lang=en gives "en".
            if (webCodeType == "")
            {
                int zhcnPos = checkCode.IndexOf("<html");
                if (zhcnPos != -1)
                {
                    int zhcnEndPos = publicSub.labelMainInfoCode(ref checkCode, zhcnPos, 1000);
                    if (zhcnEndPos != 0)
                    {
                        string zhcnLabel = checkCode.Substring(zhcnPos, zhcnEndPos + 1 - zhcnPos);
                        string zhcnValue = publicSub.labelKeyWordValue(zhcnLabel, "lang");
                        if (zhcnValue != null && zhcnValue != "")
                        {
                            if (zhcnValue == "zh-cn") webCodeType = "gb2312";
                            else webCodeType = zhcnValue;
                        }
                    }
                }
            }
            return webCodeType;
        }

        #region 资源对象拷贝模块
        //对象拷贝数据模块
        public webDown mySetCopy()
        {
            // Copies settings and request inputs into a new webDown. The cookie store is rebuilt
            // from its string, so the copy gets its own object, while postData stays the same
            // array. Results, enterSpan, brotherUrls and myItemNumber are not copied.
            webDown myWebSet = new webDown();
            //系统设置固定不变的东西
            this.mySetCopy(ref myWebSet);
            return myWebSet;
        }
        public void mySetCopy(ref webDown set)
        {
            //设置数据
            set.RTimeOut = this.RTimeOut;
            set.RReadWriteTimeout = this.RReadWriteTimeout;
            set.RSExpect100Continue = this.RSExpect100Continue;
            set.RKeepAlive = this.RKeepAlive;
            set.maxFileCodeLength = this.maxFileCodeLength;
            set.RUserAgent = this.RUserAgent;
            set.userDynamicUA = this.userDynamicUA;
            set.SystemUserAgentSetStr = this.SystemUserAgentSetStr;
            set.RAccept = this.RAccept;
            set.RLanguage = this.RLanguage;
            set.REncoding = this.REncoding;
            set.RCache_Control = this.RCache_Control;
            set.RPragma = this.RPragma;
            set.Rx_requested_with = this.Rx_requested_with;
            set.RAccess_Control_Allow_Headers = this.RAccess_Control_Allow_Headers;
            set.headAdds = this.headAdds;
            set.SOrigin = this.SOrigin;
            //变化的数据
            set.dm_cookie = this.dm_cookie == null ? null : new dataManage_cookie(this.dm_cookie.getCookieString(), this.dm_cookie.cookieWeb); //根据设置时间的Cookie生成
            set.webCodeType = this.webCodeType;
            set.sleepLen = this.sleepLen;
            set.enterUrl = this.enterUrl;
            set.refererUrl = this.refererUrl;
            set.factUrl = this.factUrl;
            set.postType = this.postType;
            set.postData = this.postData;
            set.proxyIP = this.proxyIP;
            set.proxyPort = this.proxyPort;
            set.isUserWebBrowser = this.isUserWebBrowser;
            set.sleepLen = this.sleepLen;
            set.myItemPath = this.myItemPath;
            set.myItemSetMD5 = this.myItemSetMD5;
        }

        //转换fileCode文件页面数据
        private void recodeCloudTranCode_FileCode(byte[] data, int start, int len)
        {
            // Decodes the file section of an incoming frame into fileCode. A slice over 1.4 times
            // maxFileCodeLength is discarded and fileCode is left as it was; otherwise the slice
            // is inflated according to fileValueIsZip, through a 10 MB read buffer, and then
            // decoded as text.
            if (data == null || data.Length == 0) return;
            MemoryStream SmTemp = new MemoryStream();
            SmTemp.Write(data, start, len);
            if (SmTemp.Length > maxFileCodeLength * 1.4)//超过上限的不要了，一般这样的网页都会过分的占内存
            { 
                SmTemp.Close();
                SmTemp.Dispose();
                SmTemp = null;
            }
            else
            {
                int size = 0;
                SmTemp.Position = 0;
                if (fileValueIsZip == "gzip")
                {
                    //用GZIP解压
                    GZipStream gzip = new GZipStream(SmTemp, CompressionMode.Decompress);
                    MemoryStream SmTemp2 = new MemoryStream();
                    byte[] data2 = new byte[10485760];
                    while ((size = gzip.Read(data2, 0, data2.Length)) != 0)  //读取返回的数据
                    {
                        if (size > 0) SmTemp2.Write(data2, 0, size);
                    }
                    gzip.Close();
                    gzip.Dispose();
                    if (SmTemp != null)
                    {
                        SmTemp.Close();
                        SmTemp.Dispose();
                        SmTemp = null;
                    }
                    SmTemp = SmTemp2;
                    SmTemp2 = null;
                }
                else if (fileValueIsZip == "deflate")
                {
                    //用Deflate解压
                    DeflateStream gzip = new DeflateStream(SmTemp, CompressionMode.Decompress);
                    MemoryStream SmTemp2 = new MemoryStream();
                    byte[] data2 = new byte[10485760];
                    while ((size = gzip.Read(data2, 0, data2.Length)) != 0)  //读取返回的数据
                    {
                        if (size > 0) SmTemp2.Write(data2, 0, size);
                    }
                    gzip.Close();
                    gzip.Dispose();
                    if (SmTemp != null)
                    {
                        SmTemp.Close();
                        SmTemp.Dispose();
                        SmTemp = null;
                    }
                    SmTemp = SmTemp2;
                    SmTemp2 = null;
                }
                //写入返回值
                Stream mySt = new MemoryStream(SmTemp.ToArray());
                SmTemp.Close();
                SmTemp.Dispose();

                // A known webCodeType is tried first; if Encoding.GetEncoding rejects the name,
                // execution falls through to detection with the stream still unread.
                if (webCodeType != null && webCodeType != "")
                {
                    try
                    {
                        StreamReader myStreamReader = new StreamReader(mySt, Encoding.GetEncoding(webCodeType));
                        fileCode = myStreamReader.ReadToEnd();

                        //清除
                        try
                        {
                            //判断流是否等于null
                            if (SmTemp != null)
                            {
                                SmTemp.Close();
                                SmTemp.Dispose();
                                SmTemp = null;
                            }
                            myStreamReader.Close();
                            myStreamReader.Dispose();
                            myStreamReader = null;
                            mySt.Close();
                            mySt.Dispose();
                            mySt = null;
                        }
                        catch
                        {
                        }

                        return;
                    }
                    catch
                    {
                    }
                }

                // Detection decodes as UTF-8 and runs findWebCodeSort on the first 2000
                // lower-cased characters. When the verdict is GB2312 or big5, the stream is
                // re-read from the start in that encoding; otherwise the UTF-8 text is kept.
                // webCodeType is updated to the chosen name.
                StreamReader myStreamReader2 = new StreamReader(mySt, Encoding.GetEncoding("utf-8"));
                string firstFileCode = myStreamReader2.ReadToEnd();

                string cutFirstFileCode = null;
                if (firstFileCode.Length > 2000) cutFirstFileCode = firstFileCode.Substring(0, 2000).ToLower();  //截取前2000个字符
                else cutFirstFileCode = firstFileCode.ToLower();
                webCodeType = findWebCodeSort(cutFirstFileCode, "");
                if (webCodeType.IndexOf("utf-8") == -1 && (webCodeType.IndexOf("gb2312") != -1 || webCodeType.IndexOf("gbk") != -1 || webCodeType.IndexOf("zh-cn") != -1))
                {
                    mySt.Seek(0, SeekOrigin.Begin);
                    StreamReader myStreamReader = new StreamReader(mySt, Encoding.GetEncoding("GB2312"));
                    fileCode = myStreamReader.ReadToEnd();
                    myStreamReader.Close();
                    myStreamReader.Dispose();
                    myStreamReader = null;
                    webCodeType = "gb2312";
                }
                else if (webCodeType.IndexOf("utf-8") == -1 && webCodeType.IndexOf("big5") != -1)
                {
                    mySt.Seek(0, SeekOrigin.Begin);
                    StreamReader myStreamReader = new StreamReader(mySt, Encoding.GetEncoding("big5"));
                    fileCode = myStreamReader.ReadToEnd();
                    myStreamReader.Close();
                    myStreamReader.Dispose();
                    myStreamReader = null;
                    webCodeType = "big5";
                }
                else fileCode = firstFileCode;

                //清除
                try
                {
                    //判断流是否等于null
                    if (SmTemp != null)
                    {
                        SmTemp.Close();
                        SmTemp.Dispose();
                        SmTemp = null;
                    }
                    if (mySt != null)
                    {
                        mySt.Close();
                        mySt.Dispose();
                    }
                    if (myStreamReader2 != null)
                    {
                        myStreamReader2.Close();
                        myStreamReader2.Dispose();
                    }
                }
                catch
                {
                }

            }

        }

        //生成传输数据，webDown包
        public byte[] createMySet(bool ask)
        {
            //拼结数据头
            string myHeadData = "";
            // Frame layout shared with recodeMySet and manageSystem's receive loop: byte 0 is 0,
            // bytes 1-4 hold the total length, 5-8 the header length, then the UTF-8 header, then
            // three sections each with a 4-byte length: POST body (ask only), page text as UTF-8
            // (reply only) and raw file bytes (reply only). All numbers are little-endian.
            if (ask) myHeadData = createCloudTranHeadString_ask();
            else myHeadData = createCloudTranHeadString_return();
            byte[] tranHeadD = null;
            if (myHeadData != null && myHeadData.Length > 0) tranHeadD = publicSub.stringToBytes(myHeadData);
            else tranHeadD = new byte[0];
            MemoryStream mySM = new MemoryStream();
            byte[] pandaHead = new byte[1000];
            //加入传输头
            //传输头包括 0字节-存储状态  1-4字节-包整体长度  5-8字节-头部长度  之后为头部数据
            int memPos = 5;
            publicSub.intToByte(pandaHead, memPos, tranHeadD.Length);
            // Writes bytes 0-8: the first five are zero placeholders patched at the end, and 5-8
            // hold the header length.
            mySM.Write(pandaHead, 0, memPos + 4);
            memPos = memPos + 4;
            //写入传输头
            if (tranHeadD != null && tranHeadD.Length > 0) mySM.Write(tranHeadD, 0, tranHeadD.Length);
            //加入POST数据长度和数据
            memPos = 0;
            if (ask && postData != null) memPos = postData.Length;
            publicSub.intToByte(pandaHead, 0, memPos);
            mySM.Write(pandaHead, 0, 4);
            if (memPos > 0) mySM.Write(postData, 0, postData.Length);
            if ((!ask) && fileCode != null && fileCode.Length > 0)
            {
                byte[] fileCodeBytes = publicSub.stringToBytes(fileCode);
                memPos = 0;
                if (fileCodeBytes != null) memPos = fileCodeBytes.Length;
                publicSub.intToByte(pandaHead, 0, memPos);
                mySM.Write(pandaHead, 0, 4);
                if (fileCodeBytes != null) mySM.Write(fileCodeBytes, 0, fileCodeBytes.Length);
            }
            else //写入0也要4字节的
            {
                publicSub.intToByte(pandaHead, 0, 0);
                mySM.Write(pandaHead, 0, 4);
            }
            if ((!ask) && fileValue != null && fileValue.Length > 0)
            {
                memPos = fileValue.Length;
                publicSub.intToByte(pandaHead, 0, memPos);
                mySM.Write(pandaHead, 0, 4);
                mySM.Write(fileValue, 0, fileValue.Length);
            }
            else //写入0也要4字节的
            {
                publicSub.intToByte(pandaHead, 0, 0);
                mySM.Write(pandaHead, 0, 4);
            }

            tranHeadD = mySM.ToArray();
            mySM.Close();
            mySM.Dispose();

            //写入最终的长度
            tranHeadD[0] = 0;
            // E.g. a reply with a 100-byte header, no page text and 500 file bytes totals 9 + 100
            // + 4 + 4 + 4 + 500 = 621, stored at bytes 1-4. Byte 0 being 0 is what lets
            // manageSystem keep reading until that length arrives.
            memPos = tranHeadD.Length;
            publicSub.intToByte(tranHeadD, 1, memPos);
            return tranHeadD;
        }
        //转换webDown包
        public bool recodeMySet(byte[] data, int start)
        {
            // Rejects frames shorter than start + 20, a declared length beyond the array, and a
            // header length out of range. Tracing the 621-byte frame: the header is at 9-108, the
            // POST length at 109 is 0, the page length at 113 is 0, and the file length at 117 is
            // 500, so bytes 121-620 go to recodeCloudTranCode_FileCode.
            int allLen = 0;//当前webDown所有长度
            int start2 = 0, size = 0;
            allLen = publicSub.byteToInt(data, start + 1);
            //最小size=20
            if (allLen < start + 20) return false;
            if (data.Length < allLen) return false;

            //获得传输头
            start2 = publicSub.byteToInt(data, start + 5);  //获得传输头的长度
            if (start2 < start + 1 || start2 > allLen || start + 5 + start2 + 4 > data.Length) return false;
            {
                // The header is parsed before the sections; its d22 sets fileValueIsZip, which the
                // file section below relies on.
                string headData = System.Text.Encoding.UTF8.GetString(data, start + 5 + 4, start2);  //分析传输头
                recodeCloudTranHeadCode_ask(headData);
            }
            start2 = start + 5 + 4 + start2;

            //解析POST数据
            size = publicSub.byteToInt(data, start2);
            start2 = start2 + 4;
            // The POST and page sections need a size strictly below the bytes remaining, while the
            // file section allows equal; a section that fails its check is not stored.
            if (size > 0 && size < data.Length - start2)
            {
                postData = new byte[size];
                Buffer.BlockCopy(data, start2, postData, 0, size);
                start2 = start2 + size;
            }

            //取出文档数据
            size = publicSub.byteToInt(data, start2);
            start2 = start2 + 4;
            if (size > 0 && size < data.Length - start2)
            {
                fileCode = publicSub.bytesToString(data, start2, size);
                start2 = start2 + size;
            }

            //解析文件数据
            size = publicSub.byteToInt(data, start2);
            start2 = start2 + 4;
            if (size > 0 && size <= data.Length - start2)
            {
                recodeCloudTranCode_FileCode(data, start2, size);
                start2 = start2 + size;
            }
            return true;
        }
        #endregion

        //生成请求数据头
        public string createCloudTranHeadString_ask()
        {
            // Each field is written as [<[name}>}value{<{/name]>], the form readToPandaSaveString
            // reads back. Values are not escaped, so one containing its own closing marker is cut
            // short when read. The capacity guess is 1000 characters plus the page length when
            // page text exists without file bytes.
            int strMakeSize = 1000;   //先初始化一个平均值
            if (fileCode != null && fileCode != "" && (fileValue == null || fileValue.Length == 0)) strMakeSize += fileCode.Length;
            System.Text.StringBuilder myStr = new System.Text.StringBuilder(strMakeSize);
            //基本头数据
            myStr.Append("[<[d1}>}" + enterUrl + "{<{/d1]>]");
            myStr.Append("[<[d2}>}" + refererUrl + "{<{/d2]>]");
            myStr.Append("[<[d3}>}" + factUrl + "{<{/d3]>]");
            myStr.Append("[<[d4}>}" + postType.ToString() + "{<{/d4]>]");
            myStr.Append("[<[d5}>}" + webCodeType + "{<{/d5]>]");
            myStr.Append("[<[d6}>}" + proxyIP + "{<{/d6]>]");
            myStr.Append("[<[d7}>}" + proxyPort.ToString() + "{<{/d7]>]");
            // d8 is written only when a cookie store exists, and the reader builds a store only
            // from a non-empty d8.
            if (dm_cookie != null) myStr.Append("[<[d8}>}" + dm_cookie.getCookieString() + "{<{/d8]>]");
            myStr.Append("[<[d9}>}" + RTimeOut.ToString() + "{<{/d9]>]");
            myStr.Append("[<[d10}>}" + RReadWriteTimeout.ToString() + "{<{/d10]>]");

            // Some flags are lower-cased and some are not: the reader compares d11, d12 and d13.2
            // after ToLower, but d52 and d54 exactly against "true", so those two must stay
            // lower-case.
            myStr.Append("[<[d11}>}" + RSExpect100Continue.ToString() + "{<{/d11]>]");
            myStr.Append("[<[d12}>}" + RKeepAlive.ToString() + "{<{/d12]>]");
            myStr.Append("[<[d13}>}" + RUserAgent + "{<{/d13]>]");
            myStr.Append("[<[d13.2}>}" + userDynamicUA.ToString().ToLower() + "{<{/d13.2]>]");
            myStr.Append("[<[d13.3}>}" + SystemUserAgentSetStr + "{<{/d13.3]>]");
            myStr.Append("[<[d14}>}" + RAccept + "{<{/d14]>]");
            myStr.Append("[<[d15}>}" + RLanguage + "{<{/d15]>]");
            myStr.Append("[<[d16}>}" + REncoding + "{<{/d16]>]");
            myStr.Append("[<[d17}>}" + RCache_Control + "{<{/d17]>]");
            myStr.Append("[<[d18}>}" + RPragma + "{<{/d18]>]");
            myStr.Append("[<[d19}>}" + Rx_requested_with + "{<{/d19]>]");
            myStr.Append("[<[d20}>}" + RAccess_Control_Allow_Headers + "{<{/d20]>]");
            myStr.Append("[<[d20.1}>}" + headAdds + "{<{/d20.1]>]");
            myStr.Append("[<[d21}>}" + SOrigin + "{<{/d21]>]");

            myStr.Append("[<[d50}>}" + myItemNumber.ToString() + "{<{/d50]>]");
            myStr.Append("[<[d51}>}" + myItemSetMD5 + "{<{/d51]>]");
            myStr.Append("[<[d51.2}>}" + nowRunSonItemNum.ToString() + "{<{/d51.2]>]");
            myStr.Append("[<[d52}>}" + isShield.ToString().ToLower() + "{<{/d52]>]");
            myStr.Append("[<[d53}>}" + threadCloudAccessCount.ToString() + "{<{/d53]>]");
            myStr.Append("[<[d54}>}" + isUserWebBrowser.ToString().ToLower() + "{<{/d54]>]");
            myStr.Append("[<[d55}>}" + sleepLen.ToString() + "{<{/d55]>]");
            myStr.Append("[<[d56}>}" + myItemPath + "{<{/d56]>]");
            myStr.Append("[<[d57}>}" + runUserID.ToString() + "{<{/d57]>]");

            //追加span信息
            if (enterSpan == null) myStr.Append("[<[d60}>}null{<{/d60]>]");
            else
            {
                // Only str, link and css.link of the span are sent. The literal null written for
                // an absent span or list means a span whose text is "null" reads back as no span.
                myStr.Append("[<[d60}>}" + enterSpan.str + "{<{/d60]>]");
                myStr.Append("[<[d61}>}" + enterSpan.link + "{<{/d61]>]");
                if (enterSpan.css != null)
                {
                    myStr.Append("[<[d65}>}" + enterSpan.css.link + "{<{/d65]>]");
                }
            }
            //追加spanBorther的信息
            if (brotherUrls == null || brotherUrls.Length == 0) myStr.Append("[<[d70}>}null{<{/d70]>]");
            else
            {
                myStr.Append("[<[d70}>}" + brotherUrls.Length.ToString() + "{<{/d70]>]");
                for (int fori = 0; fori < brotherUrls.Length; fori++)
                {
                    if (brotherUrls[fori] == null) continue;
                    // Null entries are skipped and read back as empty strings, while d70 still
                    // carries the full length.
                    myStr.Append("[<[d70." + fori.ToString() + "}>}" + brotherUrls[fori] + "{<{/d70." + fori.ToString() + "]>]");
                }
            }
            return myStr.ToString();
        }

        //生成回复数据头
        private string createCloudTranHeadString_return()
        {
            int strMakeSize = 1000;   //先初始化一个平均值
            if (fileCode != null && fileCode != "" && (fileValue == null || fileValue.Length == 0)) strMakeSize += fileCode.Length;
            System.Text.StringBuilder myStr = new System.Text.StringBuilder(strMakeSize);
            //基本头数据
            myStr.Append("[<[d1}>}" + enterUrl + "{<{/d1]>]");
            myStr.Append("[<[d2}>}" + refererUrl + "{<{/d2]>]");
            myStr.Append("[<[d3}>}" + factUrl + "{<{/d3]>]");
            myStr.Append("[<[d5}>}" + webCodeType + "{<{/d5]>]");
            if (dm_cookie != null) myStr.Append("[<[d8}>}" + dm_cookie.getCookieString() + "{<{/d8]>]");

            // The reply header adds d22, which the reader on the other side stores in
            // fileValueIsZip so that recodeCloudTranCode_FileCode can inflate the file section.
            myStr.Append("[<[d22}>}" + fileValueIsZip + "{<{/d22]>]");

            myStr.Append("[<[d50}>}" + myItemNumber.ToString() + "{<{/d50]>]");
            myStr.Append("[<[d51}>}" + myItemSetMD5 + "{<{/d51]>]");
            myStr.Append("[<[d52}>}" + isShield.ToString().ToLower() + "{<{/d52]>]");
            myStr.Append("[<[d53}>}" + threadCloudAccessCount.ToString() + "{<{/d53]>]");
            return myStr.ToString();
        }

        //解析请求数据
        public void recodeCloudTranHeadCode_ask(string code)
        {
            // Missing text fields become empty strings, while missing numeric or flag fields keep
            // their current values; flags are only ever set to true, never back to false.
            enterUrl = publicSub.readToPandaSaveString("d1", ref code);
            refererUrl = publicSub.readToPandaSaveString("d2", ref code);
            factUrl = publicSub.readToPandaSaveString("d3", ref code);
            string myTempStr = publicSub.readToPandaSaveString("d4", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) postType = int.Parse(myTempStr);
            webCodeType = publicSub.readToPandaSaveString("d5", ref code);
            proxyIP = publicSub.readToPandaSaveString("d6", ref code);
            myTempStr = publicSub.readToPandaSaveString("d7", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) proxyPort = int.Parse(myTempStr);
            myTempStr = publicSub.readToPandaSaveString("d8", ref code);
            if (myTempStr != null && myTempStr != "")
            {
                // The store is built with enterUrl, which is why d1 is read before d8.
                dm_cookie = new dataManage_cookie(myTempStr, enterUrl); //根据设置时间的Cookie生成;
            }
            myTempStr = publicSub.readToPandaSaveString("d9", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) RTimeOut = int.Parse(myTempStr);
            myTempStr = publicSub.readToPandaSaveString("d10", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) RReadWriteTimeout = int.Parse(myTempStr);

            myTempStr = publicSub.readToPandaSaveString("d11", ref code);
            if (myTempStr != null && myTempStr.ToLower() == "true") RSExpect100Continue = true;
            myTempStr = publicSub.readToPandaSaveString("d12", ref code);
            if (myTempStr != null && myTempStr.ToLower() == "true") RKeepAlive = true;
            RUserAgent = publicSub.readToPandaSaveString("d13", ref code);
            myTempStr = publicSub.readToPandaSaveString("d13.2", ref code);
            if (myTempStr != null && myTempStr.ToLower() == "true") userDynamicUA = true;
            SystemUserAgentSetStr = publicSub.readToPandaSaveString("d13.3", ref code);
            RAccept = publicSub.readToPandaSaveString("d14", ref code);
            RLanguage = publicSub.readToPandaSaveString("d15", ref code);
            REncoding = publicSub.readToPandaSaveString("d16", ref code);
            RCache_Control = publicSub.readToPandaSaveString("d17", ref code);
            RPragma = publicSub.readToPandaSaveString("d18", ref code);
            Rx_requested_with = publicSub.readToPandaSaveString("d19", ref code);
            RAccess_Control_Allow_Headers = publicSub.readToPandaSaveString("d20", ref code);
            headAdds = publicSub.readToPandaSaveString("d20.1", ref code);
            SOrigin = publicSub.readToPandaSaveString("d21", ref code);
            fileValueIsZip = publicSub.readToPandaSaveString("d22", ref code);

            myTempStr = publicSub.readToPandaSaveString("d50", ref code);
            // d50 is parsed as int, so a value outside the int range throws out of this method.
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) myItemNumber = int.Parse(myTempStr);
            myItemSetMD5 = publicSub.readToPandaSaveString("d51", ref code);
            myTempStr = publicSub.readToPandaSaveString("d51.2", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) nowRunSonItemNum = int.Parse(myTempStr);
            myTempStr = publicSub.readToPandaSaveString("d52", ref code);
            if (string.Compare(myTempStr, "true") == 0) isShield = true;
            myTempStr = publicSub.readToPandaSaveString("d53", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) threadCloudAccessCount = int.Parse(myTempStr);
            myTempStr = publicSub.readToPandaSaveString("d54", ref code);
            if (string.Compare(myTempStr, "true") == 0) isUserWebBrowser = true;
            myTempStr = publicSub.readToPandaSaveString("d55", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) sleepLen = int.Parse(myTempStr);
            myItemPath = publicSub.readToPandaSaveString("d56", ref code);
            myTempStr = publicSub.readToPandaSaveString("d57", ref code);
            if (myTempStr != null && myTempStr != "" && publicSub.IsNumeric(myTempStr, 1, 1)) runUserID = int.Parse(myTempStr);

            //处理span信息分离
            myTempStr = publicSub.readToPandaSaveString("d60", ref code);
            // A missing d60 yields an empty string, not "null", so a span with empty text is
            // created.
            if (String.Compare(myTempStr.Trim(), "null") == 0) enterSpan = null;
            else
            {
                enterSpan = new SPAN();
                enterSpan.str = myTempStr;
                enterSpan.link = publicSub.readToPandaSaveString("d61", ref code);
                enterSpan.css = new CSS();
                // The span gets a fresh CSS whose only filled field is link, from d65.
                enterSpan.css.link = publicSub.readToPandaSaveString("d65", ref code);
            }
            //处理spanBorther数据
            myTempStr = publicSub.readToPandaSaveString("d70", ref code);
            if (String.Compare(myTempStr.Trim(), "null") == 0 || !publicSub.IsNumeric(myTempStr, 1, 1)) brotherUrls = null;
            else
            {
                int sbLen = int.Parse(myTempStr);
                // The count is capped by the header length, which bounds the array allocation;
                // e.g. a d70 of 3 reads d70.0 through d70.2.
                if (sbLen < 0 || sbLen > code.Length) brotherUrls = null;
                else
                {
                    brotherUrls = new string[sbLen];
                    for (int fori = 0; fori < sbLen; fori++)
                    {
                        brotherUrls[fori] = publicSub.readToPandaSaveString("d70." + fori.ToString(), ref code);
                    }
                }
            }
        }
    }
}
