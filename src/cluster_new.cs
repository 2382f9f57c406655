/*
 * Plain data row with a code, colour, EAN, image, name, sort order, record status and update time;
 * App creates a local table for it.
 */
using System;

namespace Telnevex
{
    public class cluster_new
    {
        public string codigo { get; set; }
        public string color { get; set; }
        public string ean { get; set; }
        public int id { get; set; }
        public string img1 { get; set; }
        public string nombre { get; set; }
        public int orden { get; set; }
        public string record_status { get; set; }
        public DateTime record_update { get; set; }
    }
}
