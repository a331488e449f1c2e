namespace Renvevio.DomainModels
{
    /// <summary>
    /// Base types a field's default value is chosen by. The field's BaseType holds DataFieldType
    /// codes, so the shared kinds take those codes.
    /// </summary>
    public enum TemplateFiledType
    {
        Text = (int)DataFieldType.Text,
        Integer = (int)DataFieldType.Integer,
        Decimal = (int)DataFieldType.Numeric,
        Timestamp = (int)DataFieldType.Datetime,
        // inferred: no stored base type code exists for these, so they take codes no DataFieldType uses
        Char = 101,
        Symbol = 102
    }
}
