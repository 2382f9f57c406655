/*
 * Plain data class with two strings, codigo and nombre.
 */
namespace Telnevex.Models
{
    public class pais
    {
        public string codigo { get; set; }
        public string nombre { get; set; }
    }
}
