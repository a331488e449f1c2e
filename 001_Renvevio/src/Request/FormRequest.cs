namespace Renvevio.Request
{
    /// <summary>
    /// Form query that adds the user and export mode.
    /// </summary>
    public class FormRequest : FormPagingRequest
    {
        public int UserId { get; set; }

        //是否导出 0：不导出 1：导出当前视图全部数 2：导出所有
        public int Export { get; set; }
    }
}
