/*
 * Holds a special report as a plain id and title pair, with a parameterless constructor and public
 * get/set properties, the shape XML serialization needs.
 */
namespace DalteRel
{
	public class FlatSpecialReport
	{
		private int id;
		private string title;

		public FlatSpecialReport()
		{
		}

		public FlatSpecialReport(int id, string title)
		{
			this.id = id;
			this.title = title;
		}

		public int Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}

		public string Title
		{
			get
			{
				return title;
			}
			set
			{
				title = value;
			}
		}
	}
}
