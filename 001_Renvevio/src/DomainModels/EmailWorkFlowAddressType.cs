/*
 * Which workflow neighbour an email addresses: none, previous, next or head.
 */
namespace Renvevio.DomainModels
{
    public enum EmailWorkFlowAddressType
    {
        None,
        Prev,
        Next,
        Head
    }
}
