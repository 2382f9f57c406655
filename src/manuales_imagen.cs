/*
 * SQLite row with an auto-incremented key that ties raw image bytes to two parent ids.
 */
using SQLite;

namespace Telnevex
{
    public class manuales_imagen
    {
        [PrimaryKey, AutoIncrement]
        public long id { get; set; }
        public long id_subcategoria { get; set; }
        public long id_detalle { get; set; }
        public byte[] imagen { get; set; }
    }
}
