/*
 * Paging request for stored procedures by template, name and field text.
 */
namespace Renvevio.Request
{
    public class StoredProcedurePagingRequest : PagingRequestBase
    {
        public int TemplateId { get; set; }

        public string Name { get; set; }

        public string Fields { get; set; }
    }
}
