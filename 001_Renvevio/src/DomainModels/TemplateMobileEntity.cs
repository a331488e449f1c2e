/*
 * Extends TemplateEntity with unmapped mobile style data: a single History style and a list of
 * Reports styles.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Renvevio.DomainModels
{
    public class TemplateMobileEntity : TemplateEntity
    {
        [NotMapped]
        public TemplateMobileStyleEntity History { get; set; }

        [NotMapped]
        public List<TemplateMobileStyleEntity> Reports { get; set; }
    }
}
