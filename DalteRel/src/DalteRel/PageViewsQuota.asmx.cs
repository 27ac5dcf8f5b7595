/*
 * Reports the licensed monthly page-view quota and how recent months' page views compare with it.
 * The constructor does all the loading. It fills pageViewsByMonth, either from the application
 * cache while the cached day stamp matches today or from a SQL count over the event log. It then
 * reads the quota from the product licence and takes this month's count. The web methods only
 * compare these fields, so each request builds a new instance and may run the query.
 */
namespace DalteRel
{
  using System;
  using System.Collections;
  using System.Data;
  using System.Data.SqlClient;
  using System.Web;
  using System.Web.Caching;
  using System.Web.Services;
  using System.Web.Services.Protocols;
  using CardioLog.API;

  [WebService(Namespace="http://tempuri.org/")]
  [WebServiceBinding(ConformsTo=WsiProfiles.BasicProfile1_1)] 
  public class PageViewsQuota : System.Web.Services.WebService
  {    
    private int quota;
    private int pageViewsThisMonth;

    /// <summary>
    /// Keys are the year followed by a two-digit month, as "yyyyMM" (month 2 becomes "02"); values
    /// are boxed int counts.
    /// </summary>
    private Hashtable pageViewsByMonth = new Hashtable();

    public PageViewsQuota()
    {
      try
      {
        getPageViewsByMonth();
        quota = CardioLog.API.ProductLicense.ProductFeatures.PageViewsQuota;   
        // The SQL adds a zero row for the current month when it has no events, so this key is
        // present after a query; if it were absent, unboxing null would throw.
        pageViewsThisMonth = (int) pageViewsByMonth[getYearMonth(DateTime.Now)];
      }
      catch (Exception ex)
      {
        throw ex;
      }           
    }
    
    [WebMethod]
    public int GetPageViewsThisMonth()
    {
      return pageViewsThisMonth; 
    }

    [WebMethod]
    public int GetQuota()
    {
      return quota;
    }

    [WebMethod]
    public bool IsQuotaExceededForThreeMonths()
    {
      return isQuotaExceededForThreeMonths();
    }

    [WebMethod]
    public bool IsQuotaExceededThisMonth()
    {
      if (quota < pageViewsThisMonth)
      {
        return true;
      }

      return false;
    }

    [WebMethod]
    public bool IsQuotaExceededIn30PercentThisMonth()
    {
      // Compares the quota with 130% of this month's count. With a quota of 1000, a count of 770
      // gives 1001, which is above 1000, so the method returns true; a count of 769 gives 999.7,
      // so it returns false.
      if (quota < pageViewsThisMonth * 1.3)
      {
        return true;
      }

      return false;
    }

    private void getPageViewsByMonth()
    {
      // The cache is reused only on the same calendar day. The day stamp is stored encrypted as
      // yyyyMMdd and compared after decryption, so the first request of a new day runs the query
      // again.
      if (Context.Cache["PageViewsByMonth"] != null && Context.Cache["DateNow"] != null)
      {
        string today = Crypto.Decrypt(Context.Cache["DateNow"].ToString());
        if (today == getYearMonth(DateTime.Now) + convertToDoubleDigit(DateTime.Now.Day.ToString()))
        {
          pageViewsByMonth = (Hashtable) Context.Cache["PageViewsByMonth"];
          return;
        }
      }
        
      DataSet authenticationView = null;
      // Counts navigation events (eventtype 0) with a splocation of at least one character from
      // the last two months up to now, grouped by year and month. This yields at most three
      // months, including the current one.
      string sql = @"
                    if object_id('tempdb..#PV') IS NOT NULL
	                    begin
	                       drop table #PV
	                    end

                    select datepart(year,timestamp) _year, datepart(month,timestamp) _month, count(1) _count into #PV
                    from tab_event_log
                    where 
                        timestamp > dateadd(month,-2,getdate())
                        and eventtype=0
                        and splocation like '_%'
                    group by datepart(year,timestamp), datepart(month,timestamp)

                    if not exists (select * from #PV where _month = datepart(month, getdate()))
                    begin
	                    insert into #PV values (datepart(year,getdate()), datepart(month,getdate()), 0)
                    end

                    select * from #PV
                    ";

      try
      {
        authenticationView = Util.ExecuteDataSet(new SqlConnection(Util.ConnectionString), CommandType.Text, sql);
      }
      catch (Exception ex)
      {        
        throw ex;
      }

      foreach (DataRow row in authenticationView.Tables[0].Rows)
      {
        // Hashtable.Add throws on a duplicate key; the GROUP BY gives each year and month once.
        pageViewsByMonth.Add(row["_year"].ToString() + convertToDoubleDigit(row["_month"].ToString()), int.Parse(row["_count"].ToString()));
      }

      Context.Cache["PageViewsByMonth"] = pageViewsByMonth;
      Context.Cache["DateNow"] = Crypto.Encrypt(getYearMonth(DateTime.Now) + convertToDoubleDigit(DateTime.Now.Day.ToString()));
    }

    /// <summary>
    /// Returns true only when every stored month is above the quota; with no keys the loop is
    /// skipped and the method also returns true. It checks whatever months the query returned, the
    /// current month included.
    /// </summary>
    private bool isQuotaExceededForThreeMonths()
    {
      foreach (string key in pageViewsByMonth.Keys)
      {
        if ((int) pageViewsByMonth[key] <= quota)
        {          
          return false;
        }        
      }
      return true;
    }

    private string getYearMonth(DateTime dt)
    {
      return dt.Year.ToString() + convertToDoubleDigit(dt.Month.ToString());
    }

    /// <summary>
    /// Pads a one-character string with a leading zero: "7" becomes "07", "12" stays as it is, and
    /// an empty string becomes "0".
    /// </summary>
    private string convertToDoubleDigit(string num)
    {
      if (num.Length >= 2)
        return num;

      return "0" + num;
    }
  }
}
