/*
 * Groups a list of DataSpecSummaryResource entries under one integer type code, using public
 * fields.
 */
using System;
using System.Collections.Generic;

namespace Renvevio.Resources
{
    public class DataFieldSpecSummaryResource
    {
        public int Type;

        public IList<DataSpecSummaryResource> List;
    }
}
