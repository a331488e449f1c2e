namespace Renvevio.DomainModels
{
    /// <summary>
    /// Source part of a "source_field" output-mapping pair of a list or tree specification that
    /// stands for the combo value itself rather than a column.
    /// </summary>
    public enum DataSpecToTableType
    {
        // inferred: no stored data shows the value; column ids are positive, so the combo takes 0
        Combo = 0
    }
}
