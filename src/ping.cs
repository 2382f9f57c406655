/*
 * Data class with two string properties, echo and source.
 */
namespace Telnevex
{
    public class ping
	{
		public string echo
		{
			get; set;
		}

		public string source
		{
			get; set;
		}
	}
}
