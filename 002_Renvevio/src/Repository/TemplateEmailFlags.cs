namespace Renvevio.Repository
{
    /// <summary>
    /// Bits of TemplateEmailEntity.ApplyTime that change who the mail goes to.
    /// </summary>
    [System.Flags]
    public enum UserCtrlType
    {
        /// <summary>Address holds WorkflowUserType codes instead of user ids.</summary>
        WorkflowUser = 0x100,
    }

    /// <summary>
    /// Parts of a template email to decompress (bits of the "part" argument).
    /// </summary>
    [System.Flags]
    public enum ExpressionPartFlag
    {
        QueryObject = 0x1,
        FilterObject = 0x2,
        SubjectObject = 0x4,
        BodyObject = 0x8,
    }

    /// <summary>
    /// Grammar rule ids for ISqlAbstractSyntaxParser.Parse.
    /// </summary>
    public static class ExpressionContextMode
    {
        public const int Boolean = (int)ParserRuleType.SearchCondition;
    }
}
