/*
 * Paging request for formulas by owner and timing value.
 */
namespace Renvevio.Request
{
    public class FormulaPagingRequest : PagingRequestBase
    {
        public int Owner { get; set; }

        public int Timing { get; set; }
    }
}
