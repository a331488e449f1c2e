namespace Renvevio.DomainModels
{
    /// <summary>
    /// Where a parameter of an API call is put in the request (the codes of ApiParamPart).
    /// </summary>
    public enum ParamLocationType
    {
        Path = 1,
        Header = 2,
        Querystring = 3,
        Content = 4,
    }
}
