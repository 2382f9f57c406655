/*
 * SQLite row with a manually assigned integer key, a name, an image string, status fields and raw
 * image bytes.
 */
using System;
using SQLite;

namespace Telnevex
{
    public class home
    {
        [PrimaryKey]
        public int id { get; set; }
        public string nombre { get; set; }
        public string img_app { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }

        public byte[] imagen { get; set; }
    }
}
