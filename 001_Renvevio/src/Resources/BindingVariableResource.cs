using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// A variable of a binding environment: where its value comes from and which parameter it
    /// fills.
    /// </summary>
    public class BindingVariableResource
    {
        public long Id { get; set; }
        public long Owner { get; set; }
        public int Seq { get; set; }
        public string Name { get; set; }
        public int? FromField { get; set; }
        public string Expression { get; set; }
        public long? DestParam { get; set; }
        public string DestName { get; set; }
        public string Value { get; set; }
        public DateTime? ExpireDate { get; set; }
    }
}
