namespace Renvevio.DomainModels
{
    /// <summary>
    /// The Chinese id and value pairs (tb_sys_namevalue_zhcn).
    /// </summary>
    public class NameValuePair_zhcn : NameValuePair
    {
    }
}
