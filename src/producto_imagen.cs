/*
 * Maps an image row to SQLite, keyed by id, with an EAN, raw bytes, three image strings, a type,
 * an order and a status; producto_imagen_exhib adds nothing, so it gives a second table with the
 * same columns.
 */
using System;
using SQLite;

namespace Telnevex
{
    public class producto_imagen_exhib : producto_imagen
    {
    }
    public class producto_imagen
    {
        [PrimaryKey]
        public int id { get; set; }
        public string ean { get; set; }
        public byte[] imagen { get; set; }
        public string img_baja { get; set; }
        public string img_media { get; set; }
        public string img_alta { get; set; }
        public string tipo { get; set; }
        public int orden { get; set; }
        public string record_status { get; set; }
        public DateTime record_update { get; set; }
    }
}
