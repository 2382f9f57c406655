/*
 * Three SQLite-net table row types for a three-level hierarchy. manuales_subcat rows refer to a
 * manuales_cat row through id_categoria, and manuales_detalle rows refer to a subcategory through
 * id_subcategoria. Each id carries [PrimaryKey], so no two rows in one table can share an id.
 */
using System;
using SQLite;

namespace Telnevex
{
    public class manuales_detalle
    {
        [PrimaryKey]
        public long id { get; set; }
        /// <summary>
        /// Holds the id of the owning manuales_subcat row; nothing in this class checks that such a
        /// row exists.
        /// </summary>
        public long id_subcategoria { get; set; }
        public string descripcion { get; set; }
        public string img1 { get; set; }
        public string img2 { get; set; }
        public string img3 { get; set; }
        public int orden { get; set; }
        public string color { get; set; }
        /// <summary>
        /// SQLite-net stores a byte array as a blob column, so this content lives inside the row
        /// itself.
        /// </summary>
        public byte[] url_b { get; set; }
        public int paginas { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }
    }

    public class manuales_cat
    {
        [PrimaryKey]
        public long id {get;set;}
        public string descripcion { get; set; }
        public string img1 { get; set; }
        public int orden { get; set; }
        public string color { get; set; }
        public byte[] logo_b { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }
    }

      public class manuales_subcat
      {
        [PrimaryKey]
        public long id { get; set; }
        /// <summary>
        /// Holds the id of the parent manuales_cat row, the same way detail rows point to their
        /// subcategory.
        /// </summary>
        public long id_categoria { get; set; }
        public string descripcion { get; set; }
        public string img1 { get; set; }
        public string img2 { get; set; }
        public string img3 { get; set; }
        public int orden { get; set; }
        public string color { get; set; }
        public byte[] url_b { get; set; }
        public int paginas { get; set; }
        public DateTime record_update { get; set; }
        public string record_status { get; set; }
    }
}
