/*
 * Form flags with None at 0 and two single-bit formula exception markers.
 */
namespace Renvevio.DomainModels
{
    public enum FormFlag
    {
        None=0,
        UpdateFormulaException = 0x1,
        InsertFormulaException = 0x2,

    }
}
