namespace CalbeVio
{
    internal static class Util
    {
        // 简单的 HTTP GET（UTF-8 文本），失败返回 null
        public static string HttpGetString(string url, int timeoutSeconds)
        {
            return IpLocationHelper.HttpGet(url, timeoutSeconds);
        }
    }
}
