/*
 * Row holding a sync timestamp under an auto-incremented key, read by GetUltimaSync.
 */
using System;
using SQLite;

namespace Telnevex
{
    public class catalogo_sync
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public DateTime fecha { get; set; }
    }
}
