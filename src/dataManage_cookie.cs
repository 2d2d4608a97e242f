/*
 * Keeps a per-site list of cookie names and values and turns it into CookieContainer objects or
 * "name=value;" strings for later requests. The list can be filled from a raw cookie string, from
 * an existing container, or from incoming Cookie and HttpCookie objects, which add, change or
 * remove entries by name. Containers are rebuilt from the list against cookieWeb or another base
 * address. Cookie text can also be read from a WebBrowser's document, from the system store
 * through wininet, or from both, and merged into one string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms ;
using System.Web ;
using System.Net;
using System.IO;
using System.Runtime.InteropServices;

namespace pandaWebDown
{
    public class dataManage_cookie
    {
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetGetCookieEx(
        string pchURL, string pchCookieName, StringBuilder pchCookieData, ref uint pcchCookieData, int dwFlags, IntPtr lpReserved);


        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int InternetSetCookieEx(String lpszURL, String lpszCookieName, String lpszCookieData, int dwFlags, IntPtr dwReserved);

        public dataManage_cookie()
        { 
        
        }







        /// <summary>
        /// Container last built or handed in; getCookie returns it as it is only while the list is
        /// empty.
        /// </summary>
        private CookieContainer cookie = null;
        private string cookieStr = "";
        public string cookieWeb = "";//当前保存cookie的base域名
        /// <summary>
        /// Holds only names and values; just the first allNum slots are live, and removals shift
        /// later entries down to keep order.
        /// </summary>
        private Cookie[] all = new Cookie[50];
        private int allNum = 0;
        /// <summary>
        /// Set to true whenever updateCookie adds, changes or removes an entry.
        /// </summary>
        private bool updated = false;//为true代表一定的cookie有更新
        /// <summary>
        /// While true, every updateCookie call returns without changing the list.
        /// </summary>
        public bool noUpdate = false;
        public dataManage_cookie(string strCookie, string webUrl)
        {
            // Stays null when either argument is null or blank.
            cookie = createCookie(strCookie, webUrl);
        }
        public dataManage_cookie(CookieContainer myCookie, Uri uri)
        {
            cookie = createCookie(myCookie, uri);
        }
        /// <summary>
        /// After clear(), all is null and empty; the next add allocates it again.
        /// </summary>
        public void clear()
        {
            cookie = null;
            cookieStr = null;
            cookieWeb = null;
            for (int i = 0; all != null && i < all.Length; i++)
                all[i] = null;
            all = null;
            allNum = 0;
        }
        /// <summary>
        /// Splits the string on ';' and builds a container of the surviving pairs, all added under
        /// cookieWeb.
        /// </summary>
        public CookieContainer createCookie(string strCookie, string webUrl)
        {
            if (strCookie == null || strCookie.Trim() == ""||webUrl==null||webUrl.Trim()=="")
            {
                return null;
            }
            cookieWeb = publicSub.analyseWebsiteBaseAddress(webUrl);
            cookieStr = strCookie;
            CookieContainer wc = new CookieContainer();
            //首先屏蔽strCookie中重复的cookie
            string[] strArr = strCookie.Split(";".ToCharArray());
            int Num = strArr.Length;
            int j;
            // Duplicate names are found case-insensitively, and the later pair wins but takes the
            // earlier position. For "a=1; b=2; A=3", index 0 becomes " A=3", index 2 is shifted
            // out, Num drops to 2, and i-- checks index 0 again against the rest.
            for (int i = 0; i < Num; i++)
            {
                j = strArr[i].IndexOf("=");
                if (j == -1) continue;
                for (int k = i + 1; k < Num; k++)
                {
                    int c = strArr[k].IndexOf("=");
                    if (c == -1) continue;
                    if (strArr[i].Substring(0, j).Trim().ToLower() == strArr[k].Substring(0, c).Trim().ToLower())
                    {
                        strArr[i] = strArr[k];
                        int m;
                        for (m = k; m < Num - 1; m++)
                            strArr[m] = strArr[m + 1];
                        Num--;
                        i--;
                        break;
                    }
                }
            }

            // Only the count is reset, so the slots are reused and earlier entries are overwritten
            // as new ones are added.
            allNum = 0;
            string name;
            string value;
            for (int i = 0; i < Num; i++)
            {
                j = strArr[i].IndexOf("=");
                name = value = "";
                // A part with no '=' was passed over when removing duplicates, but here it still
                // becomes a cookie with an empty value.
                if (j == -1) name = strArr[i].Trim();
                else
                {
                    name = strArr[i].Substring(0, j).Trim();
                    value = strArr[i].Substring(j + 1).Trim();
                }
                int r = addNewCookie(name, value);
                if (r == -1) continue;
                wc.Add(new Uri(cookieWeb), all[r]);
            }
            return wc;
        }
        public CookieContainer createCookie(CookieContainer newCookie, Uri uri)
        {
            cookie = newCookie;
            // allNum is reset, so the list then holds the cookies the container gives for uri, kept
            // under its base address. noUpdate is set after loading, so later updates are ignored.
            cookieWeb = publicSub.analyseWebsiteBaseAddress(uri.ToString());
            allNum = 0;
            updateCookie(newCookie.GetCookies(uri));
            noUpdate = true;
            return newCookie;

        }
        /// <summary>
        /// Returns null when the list is empty or no base address is set. Both branches copy every
        /// entry into a new container for nowUri; only the second also stores it in the cookie
        /// field.
        /// </summary>
        public CookieContainer createCookie(bool notUpdate, Uri nowUri)
        {
            if (all == null || all.Length == 0 || allNum <= 0) return null;
            if (cookieWeb == null || cookieWeb == "") return null;
            if (notUpdate)
            {
                CookieContainer cookie = new CookieContainer();
                for (int i = 0; i < allNum; i++)
                {
                    if (all[i] == null) continue;
                    cookie.Add(nowUri, all[i]);
                }
                return cookie;
            }
            else
            {
                cookie= new CookieContainer();
                for (int i = 0; i < allNum; i++)
                {
                    if (all[i] == null) continue;
                    cookie.Add(nowUri, all[i]);
                }
                return cookie;
            }
            
            
        }
        /// <summary>
        /// Reduces nowUrl to its base address and builds a container there, leaving the stored
        /// container unchanged.
        /// </summary>
        public CookieContainer createCookie(string nowUrl)
        {
            nowUrl = publicSub.analyseWebsiteBaseAddress(nowUrl);
            Uri nowUri = new Uri(nowUrl);
            return createCookie(true, nowUri);
        }
        public CookieContainer createCookie()
        {
            Uri nowUri = new Uri(cookieWeb);
            return createCookie(true, nowUri);
        }
        /// <summary>
        /// Returns the index of the entry with this exact, case-sensitive name if it already
        /// exists, leaving its value unchanged. Otherwise it appends the cookie and returns the new
        /// index, or -1 for a blank name.
        /// </summary>
        private int addNewCookie(string name, string value)
        {
            if (name == null || ((name = name.Trim()) == "")) return -1;
            if (value == null) value = "";

            for (int i = 0; all != null && i < allNum; i++)
            {
                if (all[i].Name == name)
                    return i;
            }
            // The array grows by 50 before it would fill, so with 50 slots the 50th cookie (allNum
            // 49) already triggers growth to 100. After clear() all is null and is made again.
            if (all == null || allNum + 1 >= all.Length)
            {
                Cookie[] temp = all;
                all = new Cookie[(all == null ? 0 : all.Length) + 50];
                for (int i = 0; temp != null && i < allNum; i++)
                {
                    all[i] = temp[i];
                }
            }
            // Commas are stored encoded, so "a,b" is kept as "a%2Cb".
            value = value.Replace(",", "%2C");
            all[allNum] = new Cookie(name, value);
            allNum++;
            return allNum - 1;

        }
        private int addNewCookie(Cookie nc)
        {
            if (nc == null) return -1;
            for (int i = 0; all != null && i < allNum; i++)
            {
                if (all[i].Name == nc.Name)
                    return i;
            }
            if (all == null || allNum + 1 >= all.Length)
            {
                Cookie[] temp = all;
                all = new Cookie[(all == null ? 0 : all.Length) + 50];
                for (int i = 0; temp != null && i < allNum; i++)
                {
                    all[i] = temp[i];
                }
            }
            // This rewrites the caller's Cookie value as well as the stored copy, which is why
            // updateCookie's later equality check matches right after an add.
            nc.Value = nc.Value.Replace(",", "%2C");
            all[allNum] = new Cookie(nc.Name, nc.Value);
            allNum++;
            return allNum - 1;
        }
        /// <summary>
        /// Ticks &gt; 0 means an expiry was set, since an unset Expires is DateTime.MinValue. Such
        /// a cookie whose expiry has passed, or whose value is "deleted" in any case, removes the
        /// entry of the same name. A cookie with no expiry and the value "deleted" is stored like
        /// any other.
        /// </summary>
        public void updateCookie(Cookie ck)
        {
            if (noUpdate || ck == null) return;
            if (ck.Expires.Ticks > 0 && (ck.Expires < DateTime.Now || (ck.Value != null && ck.Value.ToLower() == "deleted")))
            {
                //判断原来是否存在此cookie
                if (all == null || allNum == 0) return;

                for (int i = 0; i < allNum; i++)
                {
                    if (all[i].Name == ck.Name)
                    {
                        for (int j = i; j < allNum - 1; j++)
                            all[j] = all[j + 1];
                        allNum--;
                        updated = true;
                        break;
                    }
                }
                return;
            }


            // After this add, the loop below finds the new entry with an equal value and returns,
            // so the cookie is not added twice.
            if (all == null || allNum == 0)
            {
                addNewCookie(ck);
                updated = true;
            }
            for (int i = 0; i < allNum; i++)
            {
                if (all[i].Name == ck.Name)
                {
                    // Only the value is refreshed; domain, path and expiry are never kept in the
                    // list.
                    if (all[i].Value != ck.Value) { all[i].Value = ck.Value.Replace(",", "%2C"); updated = true; }
                    return;
                }
            }
            int v=addNewCookie(ck);
            if (v != -1) updated = true;
        }
        public void updateCookie(HttpCookie hc)
        {
            updateCookie(HttpCookieToCookie(hc));
        }
        public void updateCookie(CookieCollection cc)
        {
            if (cc == null) return;
            for (int i = 0; i < cc.Count; i++)
                updateCookie(cc[i]);
        }
        public void updateCookie(HttpCookieCollection cc)
        {
            if (cc == null) return;
            for (int i = 0; i < cc.Count; i++)
                updateCookie(cc[i]);
        }
        /// <summary>
        /// Copies name, value, domain, expiry, HttpOnly, path and Secure; a null input gives null,
        /// which updateCookie ignores.
        /// </summary>
        public Cookie HttpCookieToCookie(HttpCookie hc)
        {
            if (hc == null) return null;
            Cookie ck = new Cookie(hc.Name, hc.Value);
            ck.Domain = hc.Domain;
            ck.Expires = hc.Expires;
            ck.HttpOnly = hc.HttpOnly;
            ck.Path = hc.Path;
            ck.Secure = hc.Secure;
            return ck;
        }
        public CookieContainer getCookie()
        {
            // When the list has entries, a new container is built against cookieWeb. Any exception
            // gives null, such as cookieWeb being null after clear() when the Uri is created.
            if (cookie != null && (all == null || allNum <= 0)) return cookie;

            try
            {
                return createCookie();
            }
            catch
            {
                return null;
            }

        }
        /// <summary>
        /// With cookieAllUri true, the container is built for nowUrl's base address instead of
        /// cookieWeb.
        /// </summary>
        public CookieContainer getCookie(bool cookieAllUri, string nowUrl)
        {
            if (cookie != null && (all == null || allNum <= 0)) return cookie;

            try
            {
                if (cookieAllUri) return createCookie(nowUrl);
                else return createCookie();
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Gives "a=1;b=2;" with a trailing ';'. An empty list, including after clear(), gives "".
        /// </summary>
        public string getCookieString()
        {
            StringBuilder sb = new StringBuilder(500);
            for (int i = 0; i < allNum; i++)
            {
                if (all[i] == null) continue;
                sb.Append(all[i].Name + "=" + all[i].Value + ";");
            }
            return sb.ToString();
        }
        /// <summary>
        /// A cookieOrigin of 0 reads only the document cookie, 1 only the system store, and 2 both.
        /// Any value outside 0 to 2 becomes 2.
        /// </summary>
        public string getWebCookieString(WebBrowser myWeb, int cookieOrigin)
        {
            if (myWeb == null) return "";
            if (cookieOrigin < 0 || cookieOrigin > 2) cookieOrigin = 2;

            
            
            string webCookie = "";
            if (myWeb.Url != null && cookieOrigin != 0)
                webCookie = publicSub.getCookieForSystem(myWeb.Url);
            if (webCookie == null) webCookie = "";
            
            
            string nowCookie = "";

            if (myWeb.Document != null && myWeb.Document.Cookie != null && cookieOrigin != 1)
            {
                GetCookies(myWeb.Url.ToString());
                nowCookie = myWeb.Document.Cookie;
                
            }
            
            
            // System cookies go in first and duplicates are skipped, so on a name clash the system
            // value is kept. For system "a=1" and document "a=2; b=3", the result is "a=1;b=3;".
            Dictionary<string, string> cookieDic = new Dictionary<string, string>();
            string[] webCookieArr = webCookie.Split(";".ToCharArray());
            string[] nowCookieArr = nowCookie.Split(";".ToCharArray());
            
            int num;
            for (num = 0; cookieOrigin!=0 &&webCookieArr != null && num < webCookieArr.Length; num++)
            {
                string tempCookie=webCookieArr[num].Trim();
                int i = tempCookie.IndexOf("=");
                string name;
                string value;
                if (i == -1)
                {
                    name = tempCookie;
                    value = "";
                }
                else
                {
                    name = tempCookie.Substring(0, i).Trim();
                    value = tempCookie.Substring(i + 1).Trim();
                }
                if (!cookieDic.ContainsKey(name) && ((name = name.Trim()) != "")) 
                    cookieDic.Add(name, value.Trim());
            }
            for (num = 0; cookieOrigin!=1&&nowCookieArr != null && num < nowCookieArr.Length; num++)
            {
                string tempCookie=nowCookieArr[num].Trim();
                int i = tempCookie.IndexOf("=");
                string name;
                string value;
                if (i == -1)
                {
                    name = tempCookie;
                    value = "";
                }
                else
                {
                    name = tempCookie.Substring(0, i).Trim();
                    value = tempCookie.Substring(i + 1).Trim();
                }
                if (!cookieDic.ContainsKey(name) && ((name = name.Trim()) != "")) 
                    cookieDic.Add(name, value.Trim());
            }
            StringBuilder cookieStr = new StringBuilder(1000);
            foreach (string s in cookieDic.Keys)
            {
                cookieStr.Append(s );
                // A cookie with an empty value is written as its name alone, such as "b;".
                if(cookieDic[s]!="") cookieStr.Append("="+cookieDic[s]+";");
                else cookieStr.Append(";");
            }
            return cookieStr.ToString();
        }
        /// <summary>
        /// Reads every cookie the system holds for url in one call. The first try uses a
        /// 256-character buffer. If it fails, size holds the length wininet needs, and a second try
        /// with a buffer of that size is made. Any failure gives null.
        /// </summary>
        internal static string GetCookies(string url)
        {
            uint size = 256;
            StringBuilder sb = new StringBuilder((int)size);
            if (!InternetGetCookieEx(url, null, sb, ref size, 0x2000, IntPtr.Zero))
            {
                if (size < 0)
                    return null;
                sb = new StringBuilder((int)size);
                if (!InternetGetCookieEx(url, null, sb, ref size, 0x2000, IntPtr.Zero))
                    return null;
            }
            return sb.ToString();
        }
    }
}
