namespace Renvevio.Resources
{
    /// <summary>
    /// An API server. When UseToken is set, ApiToken is the call (Type 1) that fetches the
    /// token.
    /// </summary>
    public class ApiServerResource
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public bool State { get; set; }
        public bool UseToken { get; set; }
        public long BindingEnvId { get; set; }
        public BindingEnvironmentResource BindingEnv { get; set; }
        public ApiCallResource ApiToken { get; set; }
    }
}
