/*
 * Holds shared constants: a compiled pattern, the multipart boundary marker for POST bodies, and a
 * list of domain suffixes.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;   // 正则表达式用


namespace pandaWebDown
{
    static class define
    {
        /// <summary>
        /// Matches runs of CJK ideographs, spaces and @ signs.
        /// </summary>
        public static Regex regex = new Regex(@"[一-龥 @]+", RegexOptions.Compiled); // 其他非无字母数字文字
        public static string pandaPostMake = "__432pandaCollectPost534__";
        
        public static string[] urlSuffix = "com,cn,net,org,gov,info,biz,cc,asia,tv,cd,ph,tel,hk,us,tw,idv,pro,museum,coop,aero,mil,中国,公司,网络,mobi,name,me".Split(",".ToCharArray());
    }
}
