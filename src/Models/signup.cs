/*
 * Holds a boolean status and a message string.
 */
namespace Telnevex.Models
{
    public class signup
    {
        public bool status { get; set; }
        public string msg { get; set; }
    }
}
