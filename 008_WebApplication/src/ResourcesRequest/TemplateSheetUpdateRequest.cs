/*
 * Holds the list of data sheet resources sent for one update.
 */
using System.Collections.Generic;
using Renvevio.Resources;

namespace WebApplication.ResourcesRequest
{
    public class TemplateSheetUpdateRequest
    {
        public IList<DataSheetResource> Sheets { get; set; }
    }
}
