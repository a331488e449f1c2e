namespace Renvevio.Repository
{
    /// <summary>
    /// Message formats of the data specification reference checks (texts inferred from their names and callers).
    /// </summary>
    internal static class GlobalConstant
    {
        // {0}: how many specifications were checked
        public const string EMPTY_HAS_LINE = "所选{0}项中有未设置节点的项";
        // {0}: the serial's name
        public const string SERIAL_UNUSE = "流水号[{0}]已停用";
        // {0}: the combination's name, {1}: the serials' names
        public const string NODE_CHILD_ERROR = "[{0}]的节点与流水号{1}不一致";
    }
}
