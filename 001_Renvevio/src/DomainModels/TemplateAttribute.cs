/*
 * Defines six short codes, UN, DN, FD, LMU, LMD and RID, that name built-in template attributes
 * such as the filler, dates and record key.
 */
namespace Renvevio.DomainModels
{
    public class TemplateAttribute
    {
        // 填写人	UN<FillUser>
        public const string FillUser = "UN";

        //填写部门DN<FillUserDepartment>
        public const string FillUserDepartment = "DN";

        //填写日期FD<FillDate>
        public const string FillDate = "FD";

        //最后修改人LMU<LastModifyUser>
        public const string LastModifyUser = "LMU";

        //最后修改日期LMD<LastModifyDate>
        public const string LastModifyDate = "LMD";

        //报表主键RID<RecordId>
        public const string RecordId = "RID";
    }
}
