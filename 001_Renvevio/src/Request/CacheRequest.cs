namespace Renvevio.Request
{
    /// <summary>
    /// Cache check sent by the client; the server compares Hash and Stamp to decide whether to
    /// resend data.
    /// </summary>
    public class CacheRequest
    {
        //客户端已有缓存标识编号，值为-1表示请求最新的数据
        //客户端读取不到缓存并传值为-1表示无法连接远程服务器
        //本地也无法读取缓存，则不做更新，此时客户端能获取
        //到的应用值为空，需在客户端作特殊处理
        public int Id { get; set; }

        //客户端已有缓存数据校验值，此数据主要判断缓存数据
        //是否已缓存数据实际校验值始终不等，服务端采用byte数组byte相加
        //取绝对值后作为Hash参数，存取时注意先减去Stamp的值
        //在客户端保存Hash统一仅存取byte[0]
        public string Hash { get; set; }

        //数据修改戳，客户端已保持的数据更新时间戳，并在每次
        //请求时传递过来，此值也会存在于服务器缓存中，目的同
        //Hash，当客户端保持的数据比服务器数据要旧时，需要更
        //新数据
        public int Stamp { get; set; }
    }
}
