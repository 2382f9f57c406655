/*
 * Holds a name, a size and a last-modified value as plain properties.
 */
namespace Telnevex
{
    public class entity
    {
        public string name { get; set; }
        public long size { get; set; }
        public long last_modified { get; set; }
    }
}
