/*
 * Keeps one site's cookies by name in a growable array and turns them into CookieContainer objects
 * or a "name=value;" string. Cookies come in by parsing a semicolon-separated string, by copying
 * from an existing container, or one at a time through the SetCookie family, which also handles
 * deletion and overwriting. Url holds the base address from publicSub.analyseWebsiteBaseAddress
 * and supplies the Uri for containers. The array, count and cached container are shared by all
 * methods, and Release empties them. GetBrowserCookieString separately merges a WebBrowser's
 * cookies with those from publicSub.getCookieForSystem.
 */
using System;
using System.Text;
using System.Web;
using System.Net;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace pandaWebDown
{
    public class CookieManager
    {
        /// <summary>
        /// WinINet cookie reader: the StringBuilder receives the cookie data, and pcchCookieData
        /// passes in the buffer size and comes back with the size the call reports.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string pchURL, string pchCookieName, StringBuilder pchCookieData, ref uint pcchCookieData, int dwFlags, IntPtr lpReserved);
        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int InternetSetCookieEx(string lpszURL, string lpszCookieName, string lpszCookieData, int dwFlags, IntPtr dwReserved);

        /// <summary>
        /// The cached container. TryGetContainer returns it only while no cookies are stored in the
        /// array.
        /// </summary>
        private CookieContainer container = null;
        private string cookieString = "";//= cookie
        public string Url = "";//=url

        /// <summary>
        /// Only slots 0 to count-1 are live. Deletion shifts entries down without clearing the old
        /// last slot, so readers must stop at count.
        /// </summary>
        private Cookie[] cookies = new Cookie[50];
        private int count = 0;
        private bool isUpdated = false;//Cookieに変更があったか
        /// <summary>
        /// LoadFromContainer sets this to true only after its own copy has run, so that first copy
        /// still goes through SetCookie.
        /// </summary>
        public bool IsSynced = false;//trueのとき、SetCookieでの更新を行わない

        public CookieManager()
        {

        }

        public CookieManager(string cookie, string url)
        {
            // ParseCookieString returns null for an empty cookie or url, so container can stay
            // null here.
            container = ParseCookieString(cookie, url);
        }

        public CookieManager(CookieContainer cookie, Uri url)
        {
            container = LoadFromContainer(cookie, url);
        }

        /// <summary>内部目的で作られたメソッドです。Dispose時に使用してください。</summary>
        public void Release()
        {

            container = null;
            cookieString = null;
            Url = null;
            for (int i = 0; cookies != null && i < cookies.Length; i++)
                cookies[i] = null;
            cookies = null;
            count = 0;
        }

        /// <summary>Cookie文字列とUrlからCookieContainerを生成する。
        /// 
        /// （注1）処理の初端でCookie文字列を調整する。
        /// 
        /// （注2）ドメインとパスは、Urlから設定する。
        /// </summary>
        /// <param name="cookie">Cookie文字列</param>
        /// <param name="url">Url文字列</param>
        /// <returns>Cookie</returns>
        public CookieContainer ParseCookieString(string cookie, string url)
        {
            // Blank or null input on either side yields null and leaves Url, cookieString and the
            // array untouched.
            bool b = (cookie != null && cookie.Trim() != "" &&
                url != null && url.Trim() != "");
            if (!b) return null;

            this.Url = publicSub.analyseWebsiteBaseAddress(url);
            this.cookieString = cookie;
            CookieContainer cc = new CookieContainer();
            cc.PerDomainCapacity = 200;
            cc.MaxCookieSize = 8192;

            /////////////////注１
            //最後の項目の取りこぼしを調整(区切り文字「；」の後ろにスペースを入れないと、Expiresが落ちてくる)
            //cookie文字列に２種類以上Expiresが落ちてくる場合がある。最初にExpiresの項目を変質させておく
            string[] om = cookie.Split(";".ToCharArray());
            // c is the live length of om; the duplicate pass below shrinks it instead of resizing
            // the array.
            int c = om.Length;

            // For example, "a=1; b=2; a=3" gives om = ["a=1"," b=2"," a=3"]. At j=0, k=2 matches
            // "a", so om[0] becomes " a=3", the tail shifts, c becomes 2 and j is rechecked. The
            // result keeps a=3 in the first position. Segments without '=' are neither collapsed
            // nor compared.
            for (int j = 0; j < c; j++)
            {
                int i = om[j].IndexOf("=");
                if (i == -1) continue;

                //Expiresの次にExpiresが有るか
                for (int k = j + 1; k < c; k++)
                {
                    int k1 = om[k].IndexOf("=");
                    if (k1 == -1) continue;
                    // Names are matched trimmed and case-insensitively here, while AddCookie and
                    // SetCookie compare names exactly.
                    if (om[j].Substring(0, i).Trim().ToLower() != om[k].Substring(0, k1).Trim().ToLower()) continue;//二つ目のExpiresなら処理
                    om[j] = om[k];//最後のExpiresが有効なので置き換え
                    for (int k2 = k; k2 < c - 1; k2++) om[k2] = om[k2 + 1];//置き換え元は後退
                    c--;//置き換え元の消去に伴い減らす
                    j--;//位置変更があったので調整
                    break;
                }
            }

            // Resetting count reuses the existing array; old entries are overwritten as new ones
            // are added.
            this.count = 0;
            for (int i = 0; i < c; i++)
            {
                int l = om[i].IndexOf("=");
                string name = "", value = "";//×＝ないname := om[i];
                if (l == -1) name = om[i].Trim(); else
                {
                    name = om[i].Substring(0, l).Trim();
                    value = om[i].Substring(l + 1).Trim();//×＝有るのでvalue := Cookieの要素
                }
                // AddCookie returns -1 for an empty name, such as the empty segment after a
                // trailing ';', so that segment is skipped. For a name already stored, it returns
                // the existing index and keeps the earlier value.
                int k3 = AddCookie(name, value);
                if (k3 == -1)
                {
                    continue;
                }
                else cc.Add(new Uri(Url), cookies[k3]);
            }
            return cc;
        }

        public CookieContainer LoadFromContainer(CookieContainer cookie, Uri url)
        {
            // The caller's container itself is cached, not a copy. Only cookies that GetCookies
            // returns for url are copied into the array. If IsSynced is already true, SetCookies
            // adds nothing and count stays 0.
            container = cookie;
            this.Url = publicSub.analyseWebsiteBaseAddress(url.ToString());
            count = 0;
            SetCookies(cookie.GetCookies(url));
            IsSynced = true;
            return cookie;
        }

        public CookieContainer BuildContainer(bool createNew, Uri url)
        {
            // The url argument, not Url, is what each cookie is added under; Url only has to be
            // non-empty.
            if (cookies == null || cookies.Length == 0 || count <= 0) return null;
            if (this.Url == null || this.Url == "") return null;
            // true returns a detached container; false replaces the cached container field, which
            // TryGetContainer can later return. Both copy live slots in order.
            if (createNew)
            {
                CookieContainer cc = new CookieContainer();
                cc.PerDomainCapacity = 200;
                cc.MaxCookieSize = 8192;
                for (int i = 0; i < count; i++)
                {
                    if (cookies[i] == null) continue;
                    cc.Add(url, cookies[i]);
                }
                return cc;
            }
            else
            {
                container = new CookieContainer();
                container.PerDomainCapacity = 200;
                container.MaxCookieSize = 8192;
                for (int i = 0; i < count; i++)
                {
                    if (cookies[i] == null) continue;
                    container.Add(url, cookies[i]);
                }
                return container;
            }
        }

        public CookieContainer GetContainerByUrl(string url)
        {
            // new Uri throws on an address it cannot parse; TryGetContainerForUrl turns that into
            // null.
            url = publicSub.analyseWebsiteBaseAddress(url);
            Uri u = new Uri(url);
            return BuildContainer(true, u);
        }

        public CookieContainer GetStoredContainer()
        {
            // new Uri throws when Url is empty, relative or null (after Release), before
            // BuildContainer's own empty check runs. TryGetContainer catches this.
            Uri u = new Uri(this.Url);
            return BuildContainer(true, u);
        }

        //出力：添え字番号。名前が空なら、負の値
        private int AddCookie(string name, string value)
        {
            // Names are trimmed before both the lookup and storage; a null value is stored as an
            // empty one.
            if (name == null || (name = name.Trim()) == "") return -1;
            if (value == null) value = "";
            for (int i = 0; cookies != null && i < count; i++)
            {
                if (cookies[i].Name != name) continue;
                return i;
            }
            // The array grows by 50 once only one free slot would remain; after Release it is made
            // again.
            if (cookies == null || count + 1 >= cookies.Length)
            {
                Cookie[] oldCookies = cookies;
                cookies = new Cookie[(cookies == null ? 0 : cookies.Length) + 50];
                for (int i = 0; oldCookies != null && i < count; i++) cookies[i] = oldCookies[i];
            }

            ///////////////注３：クッキー文字列が区切り文字;でスプリットされているので、;をデコードすると誤作動する
            //単純可能性で','は%2Cされる
            value = value.Replace(",", "%2C");

            // Only name and value are kept; domain and path come later from the Uri given to
            // CookieContainer.Add. For example, "x,y" is stored as "x%2Cy".
            cookies[count] = new Cookie(name, value);
            count++;
            return count - 1;
        }

        //出力：添え字番号。Cookieがnullなら、負の値
        private int AddCookie(Cookie cookie)
        {
            // Unlike the string overload, this overload rewrites the caller's cookie.Value in
            // place.
            if (cookie == null) return -1;
            for (int i = 0; cookies != null && i < count; i++)
            {
                if (cookies[i].Name != cookie.Name) continue;
                return i;
            }
            if (cookies == null || count + 1 >= cookies.Length)
            {
                Cookie[] oldCookies = cookies;
                cookies = new Cookie[(cookies == null ? 0 : cookies.Length) + 50];
                for (int i = 0; oldCookies != null && i < count; i++) cookies[i] = oldCookies[i];
            }

            ///////////////注３：クッキー文字列が区切り文字;でスプリットされているので、;をデコードすると誤作動する
            //単純可能性で','は%2Cされる
            cookie.Value = cookie.Value.Replace(",", "%2C");//クッキーの区切りとなるのでエスケープに置き換え

            // Domain, Path, Expires, Secure and HttpOnly are dropped; only name and the escaped
            // value are stored.
            cookies[count] = new Cookie(cookie.Name, cookie.Value);
            count++;
            return count - 1;
        }

        public void SetCookie(Cookie cookie)
        {
            // Once synced from a container, incoming cookies are ignored entirely.
            if (IsSynced || cookie == null) return;

            // Ticks > 0 excludes an unset Expires (DateTime.MinValue), so session cookies are
            // never deleted here. A past date or the value "deleted" (any case) removes the stored
            // cookie. For example, with 3 cookies and "sid" at index 1, index 2 moves to 1 and
            // count becomes 2.
            if (cookie.Expires.Ticks > 0 && ((cookie.Expires < DateTime.Now) || (cookie.Value != null && cookie.Value.ToLower() == "deleted")))
            {
                //日付指定でクッキーの消去が行われたとき
                if (cookies == null || count == 0) return;
                for (int i = 0; i < count; i++)
                {
                    if (cookies[i].Name != cookie.Name) continue;
                    // Shifting instead of swapping keeps the remaining cookies in insertion order.
                    for (int j = i; j < count - 1; j++) cookies[j] = cookies[j + 1];
                    count--;
                    isUpdated = true;
                    return;
                }
                return;
            }

            if (cookies == null || count == 0)
            {
                AddCookie(cookie);
                this.isUpdated = true;
                return;
            }

            // An exact name match updates the value in place, with the same comma escaping as
            // AddCookie. An equal value changes nothing.
            for (int i = 0; i < count; i++)
            {
                if (cookies[i].Name != cookie.Name) continue;
                if (cookies[i].Value != cookie.Value)
                {
                    //名前が同じで内容が違うなら上書き
                    cookies[i].Value = cookie.Value.Replace(",", "%2C");
                    this.isUpdated = true;
                }
                return;
            }

            // A name not yet stored is appended.
            int k = AddCookie(cookie);
            if (k != -1) this.isUpdated = true;
        }


        /// <summary>直前のレスポンスまでで変更のあったCookieを収める</summary>
        public void SetHttpCookie(HttpCookie cookie)
        {
            // A null HttpCookie converts to null, which SetCookie ignores.
            SetCookie(ConvertCookie(cookie));
        }
        public void SetCookies(CookieCollection cookieCollection)
        {
            if (cookieCollection == null) return;
            // Cookies are applied in collection order, so a later cookie with the same name
            // overwrites an earlier one.
            for (int i = 0; i < cookieCollection.Count; i++) SetCookie(cookieCollection[i]);
        }
        public void SetHttpCookies(HttpCookieCollection cookieCollection)
        {
            if (cookieCollection == null) return;
            for (int i = 0; i < cookieCollection.Count; i++) SetHttpCookie(cookieCollection[i]);
        }


        /// <summary>クラスが変わる関係で、自作のCookieに変える</summary>
        public Cookie ConvertCookie(HttpCookie httpCookie)
        {
            if (httpCookie == null) return null;
            // Expires is copied so that SetCookie can detect deletions, even though the stored
            // cookie keeps only name and value.
            Cookie cookie = new Cookie(httpCookie.Name, httpCookie.Value);
            cookie.Domain = httpCookie.Domain;
            cookie.Expires = httpCookie.Expires;
            cookie.HttpOnly = httpCookie.HttpOnly;
            cookie.Path = httpCookie.Path;
            cookie.Secure = httpCookie.Secure;
            return cookie;
        }

        /// <summary>CookieContainerインスタンスの生成</summary>
        public CookieContainer TryGetContainer()
        {
            // When cookies are stored, a fresh container is always built from them, even after
            // LoadFromContainer. Any exception while building yields null.
            if (container != null && (cookies == null || count <= 0)) return container;
            try { return GetStoredContainer(); }
            catch { return null; }
        }

        /// <summary>CookieContainerインスタンスの生成</summary>
        public CookieContainer TryGetContainerForUrl(bool byUrl, string url)
        {
            // byUrl picks the normalized given url; otherwise Url is used. The cached-container
            // and null-on-exception rules match TryGetContainer.
            if (container != null && (cookies == null || count <= 0))
                return container;
            try
            {
                if (byUrl) return GetContainerByUrl(url);
                return GetStoredContainer();
            }
            catch { return null; }
        }



        public string ToCookieString()
        {
            // Produces, for example, "a=1;b=;" with a trailing ';'. Empty values still get '=',
            // unlike GetBrowserCookieString.
            StringBuilder sb = new StringBuilder(500);
            for (int i = 0; i < count; i++)
            {
                if (cookies[i] == null) continue;
                sb.Append(cookies[i].Name + "=" + cookies[i].Value + ";");
            }
            return sb.ToString();
        }

        //in
        // mode：0＝ブラウザ、1＝クライアント他、2＝ブラウザ＋クライアント他
        public string GetBrowserCookieString(WebBrowser browser, int mode)
        {
            if (browser == null) return "";//Browserがnullの場合、処理しない
            // Out-of-range modes fall back to merging both sources; for example, 5 becomes 2.
            if (mode < 0 || mode > 2) mode = 2;

            string clientCookie = "";
            // Client cookies are fetched only when the browser has a Url and the mode includes the
            // client side.
            if (browser.Url != null && mode != 0)
                clientCookie = publicSub.getCookieForSystem(browser.Url);//クライアント他
            if (clientCookie == null) clientCookie = "";

            string browserCookie = "";

            // Browser cookies are read only when the document exposes a cookie string and the mode
            // includes the browser side.
            if (browser.Document != null && browser.Document.Cookie != null && mode != 1)
            {
                GetWinInetCookie(browser.Url.ToString());
                browserCookie = browser.Document.Cookie;
            }

            //マージするとき、内部（クライアント他：clientCookie）が優先
            Dictionary<string, string> cookieDic = new Dictionary<string, string>();
            // Split always returns at least one element, so an empty source yields a single empty
            // entry, which the name check drops.
            string[] clientCookies = clientCookie.Split(";".ToCharArray());
            string[] browserCookies = browserCookie.Split(";".ToCharArray());
            // clientCookie entries go in first, and later duplicates never overwrite, so the client
            // side wins on a name clash.
            for (int i = 0; mode != 0 && clientCookies != null && i < clientCookies.Length; i++)
            {
                string strCookie = clientCookies[i].Trim();
                int pos = strCookie.IndexOf("=");
                string strName = "", strValue = "";//×＝ないvalue := om[i];
                if (pos == -1) strName = strCookie;
                else
                {
                    strName = strCookie.Substring(0, pos).Trim();
                    strValue = strCookie.Substring(pos + 1).Trim();//＝有るのでvalue := Cookieの要素
                }
                // An entry without '=' is kept with an empty value. For example, client "a=1; b"
                // and browser "a=9; c=3" in mode 2 give a=1, b with no value, and c=3.
                if (!cookieDic.ContainsKey(strName) && (strName = strName.Trim()) != "")cookieDic.Add(strName, strValue.Trim());
            }

            for (int i = 0; mode != 1 && browserCookies != null && i < browserCookies.Length; i++)
            {
                string strCookie = browserCookies[i].Trim();
                int pos = strCookie.IndexOf("=");
                string strName = "", strValue = "";//×＝ないvalue := om[i];
                if (pos == -1) strName = strCookie;
                else
                {
                    strName = strCookie.Substring(0, pos).Trim();
                    strValue = strCookie.Substring(pos + 1).Trim();//＝有るのでvalue := Cookieの要素
                }
                if (!cookieDic.ContainsKey(strName) && (strName = strName.Trim()) != "")cookieDic.Add(strName, strValue.Trim());
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder(1000);
            foreach (string key in cookieDic.Keys)
            {
                sb.Append(key);
                // An empty value writes the bare name, as in "a=1;b;c=3;".
                if (cookieDic[key] != "") sb.Append("=" + cookieDic[key]);
                sb.Append(";");
            }
            return sb.ToString();
        }

        private static string GetWinInetCookie(string url)
        {
            // The first attempt uses a 256-character buffer. On failure, one retry uses the size
            // the call reported back through datasize, and a second failure returns null.
            uint datasize = 256;
            StringBuilder cookieData = new StringBuilder((int)datasize);
            bool res = InternetGetCookieEx(url, null, cookieData, ref datasize, 0x2000, IntPtr.Zero);
            if (!res)
            {
                if (datasize < 0) return null;
                cookieData = new StringBuilder((int)datasize);
                res = InternetGetCookieEx(url, null, cookieData, ref datasize, 0x2000, IntPtr.Zero);
                if (!res) return null;
            }
            return cookieData.ToString();
        }
    }
}
