/*
 * Finds the machine's public IP address and a readable place description, using plain HTTP GET
 * requests that return null on any failure. GetPublicIpAddress tries several echo services in
 * order until one returns text that passes a loose address check. GetLocationDescription queries a
 * geolocation service for that address and joins country, region and city. The form's location
 * thread calls the two in that order.
 */
using System;

namespace CalbeVio
{
    /// Similar to HttpGetString in Util
    internal static class IpLocationHelper
    {
        // 一组公网 IP 服务，轮询使用
        private static readonly string[] IpServices = new string[]
        {
            "http://ipinfo.io/ip",        // 只返回 IP 文本
            "http://icanhazip.com", 
            "http://ipv4.icanhazip.com",
            "http://checkip.amazonaws.com",
            "https://api.ipify.org"
        };

        /// <summary>
        /// 获取公网 IP（轮询多个服务），失败返回 null
        /// </summary>
        public static string GetPublicIpAddress()
        {
            // Services are tried in list order, and the first valid reply wins. If every one times
            // out, the call can block for about 25 seconds.
            for (int i = 0; i < IpServices.Length; i++)
            {
                string raw = HttpGet(IpServices[i], 5);
                if (!string.IsNullOrEmpty(raw))
                {
                    string cleaned = raw.Trim();
                    cleaned = cleaned.Replace("\r", "").Replace("\n", "").Trim();

                    if (IsValidIp(cleaned))
                        return cleaned;

                    // 这台返回不对，稍微等一下再试下一个
                    System.Threading.Thread.Sleep(500);
                }
            }

            return null;
        }

        /// <summary>
        /// 用 ip-api.com 根据 IP 查地理位置，返回类似 "国家, 地区, 城市"
        /// 失败返回 null
        /// </summary>
        public static string GetLocationDescription(string ipAddress)
        {
            if (string.IsNullOrEmpty(ipAddress))
                return null;

            // 非商用 HTTP 接口，够用了
            string url = "http://ip-api.com/json/" + ipAddress;
            // Any JSON reply is accepted, and fields that are missing simply drop out of the
            // result.
            string json = HttpGet(url, 8);
            if (string.IsNullOrEmpty(json))
                return null;

            string country = SimpleJson.GetString(json, "country");
            string region  = SimpleJson.GetString(json, "regionName");
            string city    = SimpleJson.GetString(json, "city");

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(country))
                sb.Append(country);

            if (!string.IsNullOrEmpty(region))
            {
                // Separators are added only between present parts, so a country "A" and city "C"
                // with no region give "A, C".
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(region);
            }

            if (!string.IsNullOrEmpty(city))
            {
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(city);
            }

            string result = sb.ToString().Trim();
            if (result.Length == 0)
                return null;

            return result;
        }

        // 简单的 HTTP GET，失败返回 null
        internal static string HttpGet(string url, int timeoutSeconds)
        {
            try
            {
                System.Net.HttpWebRequest req =
                    (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = timeoutSeconds * 1000;
                // Both timeouts are in milliseconds, so 5 seconds becomes 5000.
                req.ReadWriteTimeout = timeoutSeconds * 1000;
                // A null proxy sends requests directly and ignores any system proxy.
                req.Proxy = null;
                req.UserAgent = "DORNEZA-IP-Location/1.0 (C#)";

                using (System.Net.WebResponse resp = req.GetResponse())
                using (System.IO.Stream stream = resp.GetResponseStream())
                using (System.IO.StreamReader sr =
                    new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            {
                // Non-success HTTP status codes make GetResponse throw, so they also end here as
                // null.
                return null;
            }
        }

        private static bool IsValidIp(string ip)
        {
            if (string.IsNullOrEmpty(ip))
                return false;

            if (ip.Length < 7 || ip.Length > 64)
                return false;

            if (ip.IndexOf('.') < 0)
                return false;

            return true;
        }
    }
}
