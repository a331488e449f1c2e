/*
 * One link in a simple workflow chart, with owner, text, key, and from and to values.
 */
namespace Renvevio.Resources
{
    public class SimpleWorkFlowDirectionResource
    { 
        public int Id { get; set; }

        public int Owner { get; set; }

        public string Text { get; set; }

        public int Key { get; set; }

        public int From { get; set; }

        public int To { get; set; }
    }
}
