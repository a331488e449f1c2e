/*
 * Request carrying a user id, a level, an id-name filter list and a free-form profile object.
 */
using System.Collections.Generic;
using Renvevio.Resources;

namespace Renvevio.Request
{
    public class ClassificationRequest
    {
        public int Uid { get; set; }

        public int Level { get; set; }

        public IList<IdNameUnitResource> Filter { get; set; }
        
        public object Profile { get; set; }
    }
}
