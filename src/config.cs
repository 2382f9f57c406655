/*
 * Plain pair of an integer id and a string value.
 */
namespace Telnevex
{
    public class config
    {
        public int id { get; set; }
        public string valor { get; set; }
    }
}
