/*
 * Describes a form import. ImportMain is true when Type is 0, and ImportOneTime is true when
 * Import is 0. Uid and DeptId have private setters, so With is the only way to set them.
 */
namespace Renvevio.Request
{
    public class FormImportRequest
    {
        public int Uid { get; private set; }

        public int DeptId { get; private set; }

        public int Type { get; set; }

        public int Import { get; set; }

        public bool ImportMain()
        {
            return Type == 0;
        }

        public bool ImportOneTime()
        {
            return Import == 0;
        }

        public void With(int uid,int org)
        {
            Uid = uid;
            DeptId = org;
        }
    }
}
