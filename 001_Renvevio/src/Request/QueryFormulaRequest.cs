namespace Renvevio.Request
{
    /// <summary>
    /// Formula query scope; TemplateId carries a scope code rather than an id, and App values look
    /// like bit flags.
    /// </summary>
    public class QueryFormulaRequest
    {
        //模板层次，0：全部 1：本模板及关联模板 2：本模板
        public int TemplateId { get; set; }
        //对象类型限制，0：全部 1：工作流 2：子应用 4：独立应用
        public int App { get; set; }

        public int ActivityId { get; set; }
    }
}
