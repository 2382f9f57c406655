/*
 * A SQLite-net table row describing a display stand, with copied top-level category fields and
 * insert/update timestamps; the members marked Ignore live only in memory.
 */
using System;
using System.Collections.Generic;

using SQLite;


namespace Telnevex
{
    public class exhibidor
    {
        /// <summary>
        /// Without AutoIncrement, callers must supply id themselves, and inserting a row whose id
        /// already exists fails on the key constraint.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }

        public long nivel1_id { get; set; }
        public string nivel1_nombre { get; set; }
        public string nivel1_color1 { get; set; }
        public string nivel1_img1 { get; set; }
        public int nivel1_orden { get; set; }

        public string ean { get; set; } // codigo referencia
        public long jerarquia_id { get; set; }
        public string nombre { get; set; }
        public string descripcion { get; set; }
        public string medidas { get; set; }         
        public string cubicaje_valor { get; set; }
        public string cubicaje_unidades { get; set; }

        public DateTime record_insert { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }

        /// <summary>
        /// Ignore keeps these three members out of the table, so rows read back from the database
        /// have them empty until code fills them again.
        /// </summary>
        [Ignore]
        public List<producto_imagen_exhib> files { get; set; }

        [Ignore]
        public byte[] imagen { get; set; }
        [Ignore]
        public int id_imagen { get; set; }
    }
}
