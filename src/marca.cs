/*
 * Brand row stored by sqlite-net and keyed on id. GetMarca and GetMarcas keep only rows with
 * record_status "A" unless all is set.
 */
using System;
using SQLite;

namespace Telnevex
{
    public class marca
    {
        [PrimaryKey]
        public long id { get; set; }
        public string nombre { get; set; }
        public int orden { get; set; }
        public string img1 { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }
        public byte[] imagen { get; set; }
    }
}
