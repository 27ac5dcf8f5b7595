/*
 * Serves a fixed tree of users and their category name/value pairs as XML from a SOAP web service.
 * The one web method builds the markup by string concatenation, parses it into an XmlDocument and
 * returns the whole document, so callers receive the root tree element with one item per user. It
 * reads no database and no request input. The component container and Dispose override follow the
 * designer pattern and hold nothing, since InitializeComponent is empty.
 */
namespace DalteRel
{
    using System.ComponentModel;
    using System.Web;
    using System.Web.Services;
    using System.Xml;

	public class Categories : System.Web.Services.WebService
    {
		/// <summary>
		/// Stays null because InitializeComponent adds nothing, so the branch in Dispose below
		/// never runs as the class stands.
		/// </summary>
		private IContainer components = null;

		public Categories()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        [WebMethod]
        public XmlNode GetEmployees()
        {            
                
			// Each item holds a userName and a categories element; each categoryValue child there
			// wraps a categoryName and a nested categoryValue. The tabs and spaces between tags
			// are whitespace-only text, which XmlDocument's default PreserveWhitespace of false
			// does not keep as nodes.
			string xmlString =  "<tree><item>\t"+   
				                  "<userName>CORP\\jdoe</userName>\t"+                      
                                      "<categories>\t\t"+ 
                                        "<categoryValue>\t\t\t" +
                                            "<categoryName>âéìàéí</categoryName>\t\t\t"+
                                            "<categoryValue>20-29</categoryValue>\t\t"+
                                        "</categoryValue>\t\t"+
                                        "<categoryValue>\t\t\t"+
                                            "<categoryName>îé÷åîéí</categoryName>\t\t\t"+
                                            "<categoryValue>àéøåôä</categoryValue>\t\t"+
                                        "</categoryValue>\t"+
                                    "</categories>"+
                                "</item>\t"+
                            "<item>\t\t"+
								   "<userName>CORP\\asmith</userName> \t\t"+
									  "<categories> \t\t\t"+
										  "<categoryValue> \t\t\t\t"+
											  "<categoryName>âéìàéí</categoryName> \t\t\t\t"+
											  "<categoryValue>30-39</categoryValue> \t\t\t"+
										  "</categoryValue> \t\t\t"+
										  "<categoryValue> \t\t\t\t"+
											  "<categoryName>îé÷åîéí</categoryName> \t\t\t\t"+
											  "<categoryValue>àéøåôä</categoryValue> \t\t\t"+
										  "</categoryValue> \t\t\t"+
										  "<categoryValue> \t\t\t\t"+
											  "<categoryName>îçì÷åú</categoryName> \t\t\t\t"+
											  "<categoryValue>îëéøåú</categoryValue> \t\t\t"+
										  "</categoryValue> \t\t"+
									  "</categories> \t"+
								  "</item> \t"+
								  "<item> \t\t"+
									  "<userName>bwhite</userName> \t\t"+
									  "<categories> \t\t\t"+
										  "<categoryValue>\t\t\t\t"+
											  "<categoryName>âéìàéí</categoryName>\t\t\t\t"+
											  "<categoryValue>20-29</categoryValue>\t\t\t"+
										  "</categoryValue>\t\t\t"+
										   "<categoryValue>\t\t\t\t" +
											 "<categoryName>îé÷åîéí</categoryName>\t\t\t\t"+
											 "<categoryValue>àéøåôä</categoryValue> \t\t\t"+
										  "</categoryValue> \t\t"+
									  "</categories> \t"+
								  "</item> "+
								"</tree>";

			XmlDocument xml = new XmlDocument();
			// LoadXml throws XmlException if the concatenation ever yields malformed markup, so
			// edits to the string must keep every tag balanced and nested.
			xml.LoadXml(xmlString);
                    
			// Returning the XmlDocument itself, which is an XmlNode, lets the service serialize
			// the full tree into the response.
			return xml;
        }
    }
}
