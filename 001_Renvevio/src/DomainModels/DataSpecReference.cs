/*
 * Plain record of one place a specification is used, giving the spec, table and field names with
 * their ids and a message.
 */
namespace Renvevio.DomainModels
{
    public class DataSpecReference
    {
        public int Id { get; set; }
        public string SpecName { get; set; }
        public string Name { get; set; }
        public string TableName { get; set; }
        public int TableId { get; set; }
        public string FiledName { get; set; }
        public int FieldId { get; set; }
        public string Message { get; set; }
    }
}
