/*
 * Carries one field placed in a mobile layout: which field it shows, how its title and content are
 * drawn, and its Seq and display width. ShortTemplateMobileLayoutResource holds a list of these in
 * Fields, and DataType alone may be null.
 */
namespace Renvevio.Resources
{
    public class ShortTemplateMobileFieldResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int FieldId { get; set; }
        public string FieldName { get; set; }
        public string Content { get; set; }
        public bool TitleHide { get; set; }
        public string TitlePosition { get; set; }
        public int TitleIcon { get; set; }
        public int ContentIcon { get; set; }
        public string Align { get; set; }
        public string Style { get; set; }
        public string Tip { get; set; }
        public int Seq { get; set; }
        public int DisplayWidth { get; set; }
        public int BaseType { get; set; }
        public int? DataType { get; set; }
    }
}
