/*
 * Paging request for sheets by type, owner and limit id lists, child type and a detail flag.
 */
namespace Renvevio.Request
{
    public class SheetPagingRequest: PagingRequestBase
    {
        public int Type { get; set; } = -1;

        public int[] Owner { get; set; }

        public int[] Limit { get; set; }

        public int ChildType { get; set; }

        public bool Detail { get; set; }
    }
}
