namespace Renvevio.Resources
{
    /// <summary>
    /// A credential request: Type names a CredentialType, Target the locked object (0: none).
    /// </summary>
    public class CredentialResource
    {
        public string Type { get; set; }
        public int Target { get; set; }
    }
}
