namespace Renvevio.DomainModels
{
    /// <summary>
    /// Serialized form of a trigger of a custom type.
    /// </summary>
    public class QuartzBlobTrigger
    {
        public string SchedName { get; set; }
        public string TriggerName { get; set; }
        public string TriggerGroup { get; set; }
        public byte[] BlobData { get; set; }
    }
}
