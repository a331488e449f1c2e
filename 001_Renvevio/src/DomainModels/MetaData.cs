/*
 * Names of three system tables, kept as constants so every caller shares one spelling.
 */
namespace Renvevio.DomainModels
{
    public static class MetaData
    {
        public const string TableSequence = "tb_sys_sequence";
        public const string TableToken = "tb_sys_token";
        public const string TableTemporary = "tb_sys_temporary";
    }
}
