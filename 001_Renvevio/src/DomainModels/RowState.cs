namespace Renvevio.DomainModels
{
    /// <summary>
    /// Values of the in-memory int RowState of sheets and fields, matching System.Data.DataRowState.
    /// </summary>
    public static class RowState
    {
        public const int Unchanged = 2;
        public const int Added = 4;
        public const int Deleted = 8;
        public const int Modified = 16;
    }
}
