/*
 * Computes the current server time as whole milliseconds since the Unix epoch in UTC and exposes
 * it in serverTime for the page markup.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

public class test : System.Web.UI.Page
{
    public double serverTime = 0;

    protected void Page_Load(object sender, EventArgs e)
    {
        // The epoch and the UTC now are compared by raw ticks, which are 100-nanosecond units, so
        // TotalMilliseconds divides the difference by 10,000 and Math.Round drops the fraction.
        DateTime zuluStart = new DateTime(1970, 1, 1);
        DateTime zuluEnd = DateTime.Now;
        zuluEnd = zuluEnd.ToUniversalTime();
        TimeSpan ztotal = new TimeSpan(zuluEnd.Ticks - zuluStart.Ticks);

        serverTime = Math.Round(ztotal.TotalMilliseconds);
    }

    protected global::System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            return ((global::System.Web.Profile.DefaultProfile)(this.Context.Profile));
        }
    }

    protected global::System.Web.HttpApplication ApplicationInstance
    {
        get
        {
            return this.Context.ApplicationInstance;
        }
    }

    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
}
