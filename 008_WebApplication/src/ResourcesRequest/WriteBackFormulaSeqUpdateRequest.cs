/*
 * Carries an id, a type and a new sequence number.
 */
namespace WebApplication.ResourcesRequest
{
    public class WriteBackFormulaSeqUpdateRequest
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public int Seq { get; set; }
    }
}
