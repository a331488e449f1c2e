/*
 * Lists a control in brief: id, owner, name, order and state, its workflow and activities as an id
 * plus name and id-list strings, and its timing name and code.
 */
namespace Renvevio.Resources
{
    public class ShortControlResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public string Name { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public bool ApplyWorkFlow { get; set; }

        public int? WorkFlowId { get; set; }
        public string WorkFlowName { get; set; }
        public string ActivityIdList { get; set; }
        public string ActivityNameList { get; set; }
        public string TimingName { get; set; }
        public int ApplyTime { get; set; }
    }
}
