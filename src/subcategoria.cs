/*
 * Subcategory row keyed on id. A null JSON orden is skipped on deserialization, so orden stays at
 * 0.
 */
using SQLite;
using Newtonsoft.Json;

namespace Telnevex
{
    public class subcategoria
    {
        [PrimaryKey]
        public long id { get; set; }
        public string nombre { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int orden { get; set; }
    }
}
