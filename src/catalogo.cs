/*
 * Defines the product row stored by sqlite-net with ean as its key, plus productos_new, which
 * inherits every column and maps to its own table named after the class. The category, brand and
 * subcategory ids are mirrored: each *_id setter also writes the matching plain field, while
 * setting the plain field leaves the *_id value alone.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Telnevex
{
#pragma warning disable IDE1006 // Naming Styles
    public class productos_new : productos
    {
    }
    public class productos
    {
        /// <summary>
        /// Backing fields shared by the paired properties below; all start at 0.
        /// </summary>
        private long _categoria = 0;
        private long _subcategoria = 0;
        private long _marca = 0;
        private long _categoria_id = 0;
        private long _subcategoria_id = 0;
        private long _marca_id = 0;

        public int id { get; set; }
        public long categoria { get { return _categoria; } set { _categoria = value; } }
        public long marca { get { return _marca; } set { _marca = value; } }
        public long subcategoria { get { return _subcategoria; } set { _subcategoria = value; } }

        /// <summary>
        /// The order of assignment decides the result. Setting categoria_id to 7 and then categoria
        /// to 5 leaves categoria_id at 7 and categoria at 5, while the reverse order leaves both at
        /// 7.
        /// </summary>
        public long categoria_id { get { return _categoria_id; } set { _categoria_id = value;  _categoria = value; } }
        public long marca_id { get { return _marca_id; } set { _marca_id = value; _marca = value; } }
        public long subcategoria_id { get { return _subcategoria_id; } set { _subcategoria_id = value; _subcategoria = value; } }
        /// <summary>
        /// Primary key: SaveItem rejects a second row with the same ean, and SaveOrReplaceItem
        /// overwrites it. id carries no key attribute.
        /// </summary>
        [PrimaryKey]
        public string ean { get; set; }
        public string ean_viejo { get; set; }
        public string ean_display { get; set; }
        public string ean_caja { get; set; }
        public string sku { get; set; }
        public string fert { get; set; }
        public string fert_viejo { get; set; }
        public string nombre { get; set; }
        public string upb { get; set; }
        public string dun { get; set; }
        public string descripcion { get; set; }
        public string gramaje { get; set; }
        public string unidades { get; set; }
        public string precio { get; set; }
        public string precio_iva { get; set; }
        public string azucar { get; set; }
        public string tacc { get; set; }
        public string cluster { get; set; }
        public string sap { get; set; }
        public string erp { get; set; }
        public string record_status { get; set; }
        public string record_pub { get; set; }
        public string cant { get; set; }
        public int orden { get; set; }
        public string ecomm_titulo { get; set; }
        public string ecomm_keywords { get; set; }
        public string ecomm_descripcion { get; set; }
        public string ecomm_info_nutri { get; set; }
        public DateTime record_update { get; set; }
        public DateTime record_insert { get; set; }
        public DateTime? record_activation { get; set; }

        /// <summary>
        /// sqlite-net ignores these two properties, so their values are never persisted.
        /// </summary>
        [Ignore]
        public List<cluster> clusters { get; set; }
        [Ignore]
        public int id_imagen { get; set; }

        /// <summary>
        /// New instances start as "NO" until assigned.
        /// </summary>
        public string infaltable { get; set; } = "NO";
    }
    #pragma warning restore IDE1006 // Naming Styles
}
