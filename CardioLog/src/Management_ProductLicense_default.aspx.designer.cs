// The controls of Management/ProductLicense/default.aspx that Management_ProductLicense_default uses.
public partial class Management_ProductLicense_default
{
	protected global::System.Web.UI.WebControls.Label LblError;
	protected global::System.Web.UI.WebControls.FileUpload FU;
	protected global::System.Web.UI.WebControls.PlaceHolder phLite;
}
