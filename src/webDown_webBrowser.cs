/*
 * Loads a page in an off-screen WinForms WebBrowser and returns its HTML. fileDown_WebBrowser
 * pushes stored cookies to wininet and navigates by GET or POST. It pumps messages until
 * web_DocumentCompleted sets isDownOK or about ten seconds pass, waits sleepLen seconds more, then
 * records the encoding and final URL. getMyWebFileCode joins the raw head text with the live body
 * markup, stores it in fileCode and disposes the control. Callers set enterUrl, refererUrl,
 * postData, postType and dm_cookie beforehand; fileDown_cloud_WebBrowser runs the same path and
 * then sets isRunOK.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace pandaWebDown
{
    class webDown_webBrowser
    {
        string cookieUrl;
        [System.Runtime.InteropServices.DllImport("wininet.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true, EntryPoint = "InternetSetCookie")]
        public static extern bool InternetSetCookie(string lpszUrlName, string lbszCookieName, string lpszCookieData);

        public string enterUrl = "";
        public string refererUrl = "";
        public string factUrl = "";
        public SPAN enterSpan = null;
        /// <summary>
        /// Extra wait, in seconds, after the page reports completion.
        /// </summary>
        public int sleepLen = 1;
        public byte[] postData = null;
        /// <summary>
        /// 1 selects multipart/form-data with define.pandaPostMake as boundary; any other value
        /// sends form-urlencoded.
        /// </summary>
        public int postType = 0;
        public string webCodeType = ""; // encoding

        public dataManage_cookie dm_cookie = null;
        public string fileCode = "";
        public WebBrowser myWeb = null;
        public bool isDownOK = false;
        public bool isRunOK = false;

        public webDown_webBrowser()
        {
            System.Net.ServicePointManager.ServerCertificateValidationCallback -= RemoteCertificateValidate;
            System.Net.ServicePointManager.ServerCertificateValidationCallback += RemoteCertificateValidate;
        }

        public void clear()
        {
            dm_cookie = null;
            if (myWeb != null) myWeb.Dispose();
            myWeb = null;
        }

        /// <summary>
        /// Splits strCookie on ';' and hands each name=value piece to InternetSetCookie for path;
        /// pieces without '=' are skipped. Example: "a=1; b=2" sets name "a" value "1" and name "
        /// b" value "2", keeping the leading space.
        /// </summary>
        public void WebBrowserControl(string path, WebBrowser myWeb, string strCookie)
        {
            cookieUrl = path;

            string[] strCookieStrUrlA = strCookie.Split(";".ToCharArray());
            for (int IntN = 0; (strCookieStrUrlA != null) && (IntN < strCookieStrUrlA.Length); IntN++)
            {
                int index = strCookieStrUrlA[IntN].IndexOf("=");
                if (index == -1) continue;
                string cookieName = strCookieStrUrlA[IntN].Substring(0, index);
                string cookieValue = strCookieStrUrlA[IntN].Substring(index + 1);

                // cookie设置代码
                InternetSetCookie(cookieUrl, cookieName, cookieValue);
            }
        }

        //方法顺序
        // 内部变量：  enterUrl, refererUrl， dm_cookie
        // 外部取值：  webCodeType，fileCode，factUrl
        // 完成检查：  isDownOK



        // 证书校验
        private static bool RemoteCertificateValidate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            // Only certificates with no policy errors are accepted; each construction replaces its
            // earlier copy of this handler in the process-wide ServicePointManager.
            return error == System.Net.Security.SslPolicyErrors.None;
        }


        public string fileDown_WebBrowser(ref string nowfactUrl, ref string nowWebCodeType)
        {
            try
            {


                isDownOK = false;
                // 初始化
                string postContent = "";
                fileCode = "";
                // The referer, when non-empty, becomes the first Url loaded; the later Navigate
                // calls still target enterUrl.
                string enterUrl_this = refererUrl;
                if ((enterUrl_this == null) || (enterUrl_this == "")) enterUrl_this = enterUrl;

                // 页面读取
                myWeb = new WebBrowser();
                myWeb.ScriptErrorsSuppressed = true;
                myWeb.Width = 1600;
                myWeb.Height = 1000;
                myWeb.Url = new Uri(enterUrl_this);
                // Cookies are written after the initial Url is set but before the explicit
                // Navigate to enterUrl.
                if (dm_cookie != null) WebBrowserControl(enterUrl, myWeb, dm_cookie.getCookieString());
                if (postData != null && postData.Length > 0)
                {
                    postContent = "application/x-www-form-urlencoded";
                    if (postType == 1) postContent = "multipart/form-data; boundary=" + define.pandaPostMake;
                    myWeb.Navigate(enterUrl, null, postData, postContent);
                }
                myWeb.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(web_DocumentCompleted);
                // A GET here would replace the POST started above, so it runs only when no post
                // body was sent.
                if (postContent == "") myWeb.Navigate(enterUrl); //提交时不再覆盖POST

                // At most 100 rounds of 100 ms, about ten seconds; DoEvents is what lets
                // DocumentCompleted fire on this thread.
                for (int a = 0; a < 100; a++)
                {
                    Application.DoEvents();
                    if (isDownOK && myWeb.Document != null && myWeb.DocumentStream != null) break; else System.Threading.Thread.Sleep(100);
                }
                System.Threading.Thread.Sleep(200);

                DateTime dtstDateTime0 = DateTime.Now;
                // Bounded both by count and elapsed time: sleepLen 2 allows 20 rounds but stops
                // once more than 2 seconds have passed; sleepLen 0 skips the wait.
                for (int IntN = 0; IntN < sleepLen * 10; IntN++)
                {
                    Application.DoEvents();
                    TimeSpan spanTime = (DateTime.Now - dtstDateTime0);

                    if (spanTime.TotalSeconds > sleepLen) break; else System.Threading.Thread.Sleep(100);
                }

                // If the document never loaded this throws; the catch leaves webCodeType and
                // factUrl unchanged and the read below still runs.
                nowWebCodeType = myWeb.Document.Encoding;
                webCodeType = nowWebCodeType;
                factUrl = nowfactUrl = myWeb.Url.ToString();
            }
            catch
            {
            }

            return getMyWebFileCode();
        }



        public void fileDown_cloud_WebBrowser()
        {
            try
            {
                fileDown_WebBrowser(ref factUrl, ref webCodeType);
            }
            catch
            {
            }

            isRunOK = true;
        }

        private void web_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                // The event fires once per frame, so links are only rewritten when the whole
                // control is complete and idle.
                if (myWeb.ReadyState != WebBrowserReadyState.Complete) return;
                if (myWeb.IsBusy == true) return;

                foreach (HtmlElement webLink in myWeb.Document.Links)
                {
                    // Retargets links and forms to the same window so navigation stays inside this
                    // control.
                    webLink.SetAttribute("target", "_self");
                }
                foreach (HtmlElement webLink in myWeb.Document.Forms)
                {
                    webLink.SetAttribute("target", "_self");
                }
                isDownOK = true;
            }
            catch
            {
            }
        }

        public string getMyWebFileCode()
        {
            try
            {
                // Any missing piece disposes the control and returns empty without touching
                // fileCode.
                if (myWeb == null || myWeb.Document == null || myWeb.Document.Body == null || myWeb.Document.Body.InnerHtml == null || myWeb.DocumentStream == null)
                {
                    if (myWeb != null) myWeb.Dispose();
                    myWeb = null;

                    return "";
                }

                string headContent = "";
                System.IO.StreamReader myReader = new System.IO.StreamReader(myWeb.DocumentStream, Encoding.GetEncoding(myWeb.Document.Encoding));
                string getWebCode = myReader.ReadToEnd();
                // Tries lowercase, then uppercase, then a lowercased copy to catch mixed case such
                // as "<Body".
                int headIndex = getWebCode.IndexOf("<body");
                if (headIndex == -1)
                {
                    headIndex = getWebCode.IndexOf("<BODY");
                    if (headIndex == -1) headIndex = getWebCode.ToLower().IndexOf("<body");
                }

                string webCode = "";
                if (headIndex == -1)
                {
                    headContent = "";
                    webCode = myWeb.Document.Body.InnerHtml;
                }
                else
                {
                    headContent = getWebCode.Substring(0, headIndex);
                    // Head text comes from the raw stream, while the body comes from the live DOM,
                    // so script changes to the body are kept.
                    webCode = headContent + " <body> " + myWeb.Document.Body.InnerHtml + " </body> </html> ";
                }

                fileCode = webCode;
            }
            catch
            {
            }
            try
            {
                // The control is disposed after every read, so each download creates a fresh one.
                if (myWeb != null) myWeb.Dispose();
                myWeb = null;
            }
            catch
            {
            }


            // If reading failed, whatever fileCode held before is returned.
            return fileCode;
        }


    }
}
