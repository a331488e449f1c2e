/*
 * A named template label with Seq and on/off State, plus free-text Origin and Option strings.
 */
using Newtonsoft.Json;

namespace Renvevio.Resources
{
    public class TemplateLabelResource
    {
        public int Id { get; set; }
        public int Owner { get; set; }
        public int Seq { get; set; }
        public bool State { get; set; }
        public string Name { get; set; }
        public string Origin { get; set; }
        public string Option { get; set; }
    }
}
