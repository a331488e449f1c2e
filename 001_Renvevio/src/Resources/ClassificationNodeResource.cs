/*
 * Carries one node of a classification: the table it reads from, its value and order fields by id
 * and name, and its position.
 */
namespace Renvevio.Resources
{
    public class ClassificationNodeResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int? ValueFieldId { get; set; }
        public int Seq { get; set; }
        /// <summary>
        /// RowState starts at 2, so a JSON body that omits it keeps 2.
        /// </summary>
        public int RowState { get; set; } = 2;
        public int? OrderFieldId { get; set; }
        public int SortOrder { get; set; }
        public int TableId { get; set; }
        public string TableName { get; set; }
        public string ValueFieldName { get; set; }
        public string OrderFieldName { get; set; }
    }
}
