/*
 * Two kinds of API call: Normal is 0 and Token is 1.
 */
namespace Renvevio.DomainModels
{
    public enum ApiCallType
    {
        Normal,
        Token
    }
}
