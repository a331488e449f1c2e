/*
 * Paging request for small files by id, type, owner and file type; Type starts at -1.
 */
namespace Renvevio.Request
{
    public class SmallFilePagingRequest : PagingRequestBase
    {
        public int Id { get; set; }
        public int Type { get; set; } = -1;
        public int Owner { get; set; }

        public string FileType { get; set; }
        
    }
}
