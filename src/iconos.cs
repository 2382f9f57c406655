/*
 * Stores an image as bytes under a SQLite primary key id; App creates its table.
 */
using SQLite;

namespace Telnevex
{
    public class iconos
    {
        [PrimaryKey]
        public int id { get; set; }
        public byte[] imagen { get; set; }
    }
}
