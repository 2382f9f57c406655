/*
 * Holds an EAN-13 code, a competitor name and a price difference, all as strings.
 */
namespace Telnevex
{
    public class producto_competencia
    {
        public string ean13 { get; set; }
        public string nombre_competencia { get; set; }
        public string precio_dif { get; set; }
    }
}
