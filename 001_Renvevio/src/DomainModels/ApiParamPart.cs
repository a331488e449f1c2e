/*
 * Where an API parameter is placed; values start at 1, so 0 matches none.
 */
namespace Renvevio.DomainModels
{
    public enum ApiParamPart
    {
        Path = 1,
        Header = 2,
        Quey = 3,
        Body = 4,
    }
}
