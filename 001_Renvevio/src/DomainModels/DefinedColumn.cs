namespace Renvevio.DomainModels
{
    /// <summary>
    /// 数据单元内置几列
    /// </summary>
    public enum DefinedColumn
    {
        /// <summary>
        /// Fixed column numbers from 1; keep them stable.
        /// </summary>
        Id = 1,
        Index = 2,
        RIndex = 3,
        CIndex = 4,
        FillUid = 5,
        FillOid = 6,
        FiilDate = 7,
        ModUid = 8,
        ModOid = 9,
        ModDate = 10,
        Workflow = 11,
        Lock = 12,
        State = 13,
        Tag = 14,
        StringTag = 15,
        // 16+ inferred from callers: tree columns of context sheets; the write-formula link column is
        // the object index (OBYID) the record executors match on beside RID
        Depth = 16,
        Seq = 17,
        LinkId = Index
    }
}
