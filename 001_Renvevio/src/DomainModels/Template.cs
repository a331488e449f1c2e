/*
 * Builds a template view from flat lists of data sheets and fields: the sheets the template owns,
 * each with its fields attached, and the first of those sheets as Main.
 */
namespace Renvevio.DomainModels
{
    using System.Collections.Generic;
    using System.Linq;

    public class Template : ITemplate
    {
        private readonly List<DataSheetEntity> _data;

        public Template(int id, IList<DataSheetEntity> sheets, IList<DataFieldEntity> fields)
        {
            _data = sheets
                .Where(e => e.Owner == id)
                .ToList();

            foreach (var sheet in _data)
            {
                // Takes only the first contiguous run of this sheet's fields, so fields must
                // arrive grouped by Owner: with owners 5,5,7,5, sheet 5 gets two fields, and a
                // sheet with no fields gets an empty list.
                sheet.Children = fields
                    .SkipWhile(e => e.Owner != sheet.Id)
                    .TakeWhile(e => e.Owner == sheet.Id)
                    .ToList();
            }

            Id = id;
            // Main is the first owned sheet in input order; this constructor throws if there is
            // none.
            Main = _data.FirstOrDefault();
            if (Main == null)
            {
                throw new System.NullReferenceException($"Main datasheet missing of template {id}");
            }
        }

        public Template(int id, IList<DataSheetEntity> sheets)
        {
            _data = sheets
                .Where(e => e.Owner == id)
                .ToList();

            Id = id;
            // Fields are not attached here, and Main may be null.
            Main = _data.FirstOrDefault();
        }

        public int Id { get; }
        public DataSheetEntity Main { get; }
        public IReadOnlyList<DataSheetEntity> DataSheets => _data;
    }
}
