namespace Renvevio.Resources
{
    /// <summary>
    /// A parameter of an API call; Location tells where in the request it goes.
    /// </summary>
    public class ApiCallParameterResource
    {
        public long Id { get; set; }
        public long Owner { get; set; }
        public bool State { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public string KeyName { get; set; }
        public int Type { get; set; }
        public int Location { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
    }
}
