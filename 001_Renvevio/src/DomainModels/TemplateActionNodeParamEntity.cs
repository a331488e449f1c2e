/*
 * Holds one named parameter of an action node: its type and length as strings, and its expression
 * in both Expression and RawExpression form.
 */
namespace Renvevio.DomainModels
{
    //执行动作业务的节点参数
    public class TemplateActionNodeParamEntity : NotificationEntityBase
    {
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Length { get; set; }

        public int Seq { get; set; }

        public string Expression { get; set; }

        public string RawExpression { get; set; }
    }
}
