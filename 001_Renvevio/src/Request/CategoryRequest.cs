/*
 * Paging request for categories; Type and Activity start at -1, while Cid starts at 0.
 */
namespace Renvevio.Request
{
    public class CategoryRequest: PagingRequestBase
    {
        public int Cid { get; set; }

        public int Type { get; set; } = -1;
        //操作限制判断，客户端发起操作请求时，如果用户已选择列表中的节点，则优先尝试该节点的操作权限
        //如果操作失败，再以当前位置节点为限制尝试一次
        public int Activity { get; set; } = -1;
    }
}
