/*
 * Category row stored by sqlite-net and keyed on id. LocalDB reads rows by record_status "A"
 * unless asked for all, and the byte-array fields are stored as BLOB columns.
 */
using System;
using SQLite;
using Newtonsoft.Json;

namespace Telnevex
{
    public class categoria
    {
        [PrimaryKey]
        public long id { get; set; }
        public string nombre { get; set; }
        public int orden { get; set; }
        public string color { get; set; }
        public string img1 { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }
        public byte[] imagen { get; set; }

        public byte[] infaltable { get; set; }
        public byte[] lanzamiento { get; set; }
    }
}
