/*
 * Paging request for large files by id, owner and file type.
 */
namespace Renvevio.Request
{
    public class LargeFilePagingRequest : PagingRequestBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string FileType { get; set; }
    }
}
