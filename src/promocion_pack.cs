/*
 * Data class stored through sqlite-net. Its id property is the primary key, so each id must be
 * unique.
 */
using SQLite;

namespace Telnevex
{
	public class promocion_pack
	{
		[PrimaryKey]
		public long id
		{
			get; set;
		}

		public string nombre
		{
			get; set;
		}

		public string negocio
		{
			get; set;
		}

		public string canal
		{
			get; set;
		}

		public string link_descarga
		{
			get; set;
		}
	}
}
