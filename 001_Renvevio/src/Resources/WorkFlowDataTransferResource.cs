/*
 * Maps one source field to one target field on a direction, with a short type code.
 */
namespace Renvevio.Resources
{
    public class WorkFlowDataTransferResource
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public int DirectionId { get; set; }

        public int SourceField { get; set; }

        public int TergetField { get; set; }

        public short Type { get; set; }
    }
}
