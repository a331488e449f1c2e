using System;

namespace Renvevio.Resources
{
    /// <summary>
    /// One entry of the system log: who did what to which object, when and from where.
    /// </summary>
    public class LogResource
    {
        public string Id { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public DateTime LogDateTime { get; set; }
        public string Address { get; set; }
        public string Operation { get; set; }
        public string Description { get; set; }
        public int ObjectType { get; set; }
        public int ObjectId { get; set; }
        public string ObjectName { get; set; }
    }
}
