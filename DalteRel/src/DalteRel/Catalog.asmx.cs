/*
 * Exposes the report catalog as SOAP web methods that turn their parameters into calls on the
 * CardioLog.API data layer, aliased DataLayer. Each returns the data layer's objects, flattened
 * copies of them, or a Status result. Folders, controls and rules are read, created, updated,
 * moved, attached and deleted here. Batch methods take comma-separated id strings and handle them
 * in order, stopping at the first failure. Delete, attach, detach and move methods catch
 * exceptions and return Status(-1, message), with 0 meaning success; read, create and update
 * methods let exceptions reach the caller. Due scheduled reports are run by calling a configured
 * URL once per report.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Data;
using CardioLog.API;
using System.Net;
using System.IO;
using System.Configuration;
using DataLayer = CardioLog.API;

namespace DalteRel
{
   /// <summary>
   /// Holds no state of its own apart from the designer container; every web method works only
   /// through its arguments and the data layer.
   /// </summary>
   public class Catalog : System.Web.Services.WebService
   {
      /// <summary>
      /// Designer container released in Dispose; it stays null because InitializeComponent adds
      /// nothing to it.
      /// </summary>
      private System.ComponentModel.IContainer components = null;

      public Catalog()
      {
         InitializeComponent();
      }

      private void InitializeComponent()
      {
      }

      /// <summary>
      /// Disposes the container only on an explicit dispose with a non-null container, then lets
      /// the base web service release its own resources.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && components != null)
         {
            components.Dispose();
         }
         base.Dispose(disposing);      
      }

      /// <summary>
      /// Asks the data layer for the ids of reports due under "CARDIOLOG_REPORTS", requests each
      /// one over HTTP and joins the response bodies into one log, one line per report. The first
      /// failing report ends the run, and only that report's message and stack trace are returned;
      /// output already gathered for earlier reports is not returned.
      /// </summary>
      [WebMethod]
      public string GenerateScheduledReports()
      {
         string log = "";

         Guid[] reportIds = CLReport.DueReportItems("CARDIOLOG_REPORTS");
         if (reportIds.Length == 0)
            return "No scheduled reports to run.";

         foreach (Guid id in reportIds)
         {
             try
             {
                 // The appSettings value "executeReportsUrl" must be a URL without a query string,
                 // because "?reportId=" is appended directly. For example, a value of U and a
                 // report id G produce U?reportId=G&auto=1.
                 HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationSettings.AppSettings["executeReportsUrl"] + "?reportId=" + id.ToString() + "&auto=1");
                 request.Method = "GET";
                 request.UserAgent = "Java1.2.2";
                 HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                 StreamReader sr = new StreamReader(response.GetResponseStream());
                 string report = sr.ReadToEnd();
                 response.Close();
                 log += "Report ID: " + id.ToString() + ": " + report + Environment.NewLine;
             }
             catch (Exception err)
             {
                 return "Exception catched on report " + id.ToString() + " : " + err.Message + ", Stack Trace: " + err.StackTrace;
             }
             
         }
         return log;
      }


      [WebMethod]
      public DataSet GetDirectory()
      {
         return DataLayer.Catalog.Dataset();
      }


      /// <summary>
      /// Builds a single Control from its id alone; no error handling, so a failing lookup reaches
      /// the caller as a SOAP fault.
      /// </summary>
      [WebMethod]
      public Control GetControl(int id)
      {
         return new Control(id);
      }
      
      /// <summary>
      /// Copies each data-layer event type into a FlatEventType with only its id and description,
      /// keeping the same order and length; an empty source gives an empty array.
      /// </summary>
      [WebMethod]
      public FlatEventType[] GetEventTypes()
      {
         EventType[] eventTypes = DataLayer.EventType.GetTypes();
         FlatEventType[] fevt = new FlatEventType[eventTypes.Length];
         for (int j = 0; j < eventTypes.Length ; j++)
             fevt[j] = new FlatEventType(eventTypes[j].Id, eventTypes[j].Description);
         
         return fevt;
      }

      /// <summary>
      /// Returns a fixed list of three rule types. The labels shown to callers are not the enum
      /// names: ExtendedRule is shown as "Average" and BasicRule as "Sum".
      /// </summary>
      [WebMethod]
      public FlatEventType[] GetRuleTypes()
      {
         FlatEventType[] fevt = new FlatEventType[3];
         fevt[0] = new FlatEventType((int)DataLayer.Rule.RuleTypes.ExtendedRule, "Average");
         fevt[1] = new FlatEventType((int)DataLayer.Rule.RuleTypes.BasicRule, "Sum");
         fevt[2] = new FlatEventType((int)DataLayer.Rule.RuleTypes.SpecialReport, "Special Report");
         
         return fevt;
      }


      /// <summary>
      /// Produces one FlatSpecialReport per special report, in the data layer's order, holding its
      /// id and description; with no special reports the array is empty.
      /// </summary>
      [WebMethod]
      public FlatSpecialReport[] GetSpecialReports()
      {
         SpecialReports[] srepTypes = SpecialReports.GetAllSpecialReports();
         FlatSpecialReport[] sreps = new FlatSpecialReport[srepTypes.Length];
         if (srepTypes.Length > 0)
            sreps[0] = new FlatSpecialReport(0, srepTypes.Length.ToString());
         for (int j = 0; j < srepTypes.Length; j++)
             sreps[j] = new FlatSpecialReport(srepTypes[j].Id, srepTypes[j].Description);

         return sreps;
      }

      /// <summary>
      /// Turns each row of the catalog's first table into a Control. Rows whose type column reads
      /// "1" are built with their controlId as an integer, so a row with type "1" and controlId
      /// "42" gives Control(42, row). Any other type, including a DBNull that ToString turns into
      /// "", uses the row-only constructor.
      /// </summary>
      [WebMethod]
      public Control[] GetFullDirectory()
      {
         DataSet ds = DataLayer.Catalog.Dataset();
         DataRow[] drs = ds.Tables[0].Select();
         Control[] cs = new Control[drs.Length];
         for (int i = 0; i < drs.Length; i++)
         {
             Control cc = null;
             if (drs[i]["type"].ToString() == "1")
                 cc = new Control(Convert.ToInt32(drs[i]["controlId"].ToString()), drs[i]);
             else
                cc = new Control(drs[i]);
             cs[i] = cc;
         }

         return cs;
      }

      
      /// <summary>
      /// Deletes one folder, passing deleteInstances through to the data layer, and reports success
      /// as Status(0, "") or the exception message as Status(-1, message).
      /// </summary>
      [WebMethod]
      public Status DeleteDirectory(int id, bool deleteInstances)
      {
         try
         {
            DataLayer.Catalog.DeleteFolder(id, deleteInstances);
            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }


      /// <summary>
      /// Deletes each folder in a comma-separated list, in order. For "3,7", folder 3 is deleted
      /// first, then folder 7. A bad entry, including the single "" that an empty string splits
      /// into, makes Convert.ToInt32 throw. The loop then stops with Status(-1), and this method
      /// does not undo deletions already made.
      /// </summary>
      [WebMethod]
      public Status DeleteDirectories(string ids, bool deleteInstances)
      {
         try
         {
            string[] t = ids.Split(",".ToCharArray());
            foreach (string ti in t)
            {               
               DataLayer.Catalog.DeleteFolder(Convert.ToInt32(ti), deleteInstances);
            }               
            
            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }
      
      /// <summary>
      /// Single-control counterpart of DeleteDirectory, with the same Status convention.
      /// </summary>
      [WebMethod]
      public Status DeleteControl(int id, bool deleteInstances)
      {
         try
         {
            DataLayer.Catalog.DeleteControl(id, deleteInstances);
            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }

      /// <summary>
      /// Same comma-list handling as DeleteDirectories, applied to controls: entries are deleted in
      /// order and the first failure ends the loop with Status(-1).
      /// </summary>
      [WebMethod]
      public Status DeleteControls(string ids, bool deleteInstances)
      {
         try
         {
            string[] t = ids.Split(",".ToCharArray());
            foreach (string ti in t)
            {
               DataLayer.Catalog.DeleteControl(Convert.ToInt32(ti), deleteInstances);
            }

            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }

      /// <summary>
      /// Calls the DeleteRule web method directly for each id and turns its -1 status back into an
      /// exception. The loop therefore stops at the first failed rule and returns that rule's
      /// reason.
      /// </summary>
      [WebMethod]
      public Status DeleteRules(string id)
      {
          try
          {
              string[] ids = id.Split(",".ToCharArray());
              for (int j = 0; j < ids.Length; j++)
              {
                  Status s = DeleteRule(Convert.ToInt32(ids[j]));
                  if (s.ErrorCode == -1)
                  {
                      throw new Exception(s.Reason);
                  }
              }
              return new Status(0, string.Empty);
          }
          catch (Exception e)
          {
              return new Status(-1, e.Message);
          }
      }


      /// <summary>
      /// Loads the rule by id and deletes it; a missing rule or a failed delete comes back as
      /// Status(-1, message).
      /// </summary>
      [WebMethod]
      public Status DeleteRule(int id)
      {
         try
         {
            DataLayer.CatalogRule c = new DataLayer.CatalogRule(id);
            c.Delete();
            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }

      /// <summary>
      /// Attaches each listed rule to one control, giving consecutive positions from the starting
      /// order. With order 5 and id "4,9", rule 4 is attached at 5 and rule 9 at 6. Rules attached
      /// before a failing entry stay attached.
      /// </summary>
      [WebMethod]
      public Status AttachRule(int controlId, string id, int order)
      {
          try
          {
              string[] ids = id.Split(",".ToCharArray());
              for (int j = 0; j < ids.Length; j++)
              {
                  DataLayer.CatalogRule c = new DataLayer.CatalogRule(Convert.ToInt32(ids[j]));
                  // Attach all rules. For each rule increse the order with 1.
                  c.AttachToParent(controlId, order + j);
              }
              return new Status(0, string.Empty);
          }
          catch (Exception e)
          {
              return new Status(-1, e.Message);
          }
      }

      /// <summary>
      /// Wraps every row of the rules data set's first table in a CatalogRule, in row order.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogRule[] GetRules()
      {
         DataRow[] drs = DataLayer.CatalogRule.DataSet().Tables[0].Select();
         DataLayer.CatalogRule[] crs = new DataLayer.CatalogRule[drs.Length];
         for (int i = 0; i < drs.Length; i++)
         {
            crs[i] = new DataLayer.CatalogRule(drs[i]);
         }

         return crs;
      }

      /// <summary>
      /// Pairs the two comma lists by position: with controlId "10,11" and id "4,9", rule 4 is
      /// detached from control 10 and rule 9 from control 11. Extra control ids are ignored. Fewer
      /// control ids than rule ids throws IndexOutOfRangeException, which is returned as
      /// Status(-1).
      /// </summary>
      [WebMethod]
      public Status DetachRules(string controlId, string id)
      {
          try
          {               
              string[] ids = id.Split(",".ToCharArray());
              string[] controlIds = controlId.Split(",".ToCharArray());
              for (int j = 0; j < ids.Length; j++)
              {
                  // Each paired entry is a single id here, so DetachRule's own comma split yields
                  // just that one control.
                  Status s = DetachRule(controlIds[j], Convert.ToInt32(ids[j]));
                  if (s.ErrorCode == -1)
                  {
                      throw new Exception(s.Reason);
                  }
              }
              return new Status(0, string.Empty);
          }
          catch (Exception e)
          {
              return new Status(-1, e.Message);
          }
      }

      /// <summary>
      /// Detaches one rule from every control in a comma list: controlId "10,11" with id 4 removes
      /// rule 4 from both controls. Earlier detachments stay in place if a later one fails.
      /// </summary>
      [WebMethod]
      public Status DetachRule(string controlId, int id)
      {
         try
         {
            DataLayer.CatalogRule c = new DataLayer.CatalogRule(id);
            string[] controlIds = controlId.Split(",".ToCharArray());
            for (int j = 0; j < controlIds.Length; j++)
            {
                c.DetachFromParent(Convert.ToInt32(controlIds[j]));
            }
            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }

      /// <summary>
      /// Moves each listed item into directoryId. Each item's origin folder is taken from the same
      /// position in orgDirectoryId, and all items get the same order. For ids "3,5" and origins
      /// "1,2", item 3 moves from 1 and item 5 moves from 2. A shorter origin list throws inside
      /// the loop and returns Status(-1).
      /// </summary>
      [WebMethod]
      public Status MoveToDirectory(string ids, int directoryId, string orgDirectoryId, int order)
      {
         try
         {
            string[] t = ids.Split(",".ToCharArray());
            string[] orgIds = orgDirectoryId.Split(",".ToCharArray());

            // GetLength(0) on a one-dimensional array equals its Length.
            int tlen = t.GetLength(0);

            for (int j = 0; j < tlen; j++)
            {
                    DataLayer.Catalog.MoveToFolder(Convert.ToInt32(t[j]), directoryId, Convert.ToInt32(orgIds[j]), order);
            }

            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }


      /// <summary>
      /// Overwrites name, order and parent on the loaded folder, then persists. The updated object
      /// is returned, and exceptions are not caught here.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogDirectory UpdateDirectory(int id, string title, int order, int parentId)
      {
         DataLayer.CatalogDirectory d = new DataLayer.CatalogDirectory(id);
         d.Name = title;
         d.Order = order;
         d.ParentId = parentId;
         d.Update();
         return d;
      }

      [WebMethod]
      public DataLayer.CatalogDirectory CreateDirectory(string title, int order, int parentId, bool hide)
      {
         return DataLayer.CatalogDirectory.New(title, order, parentId, hide);
      }


      /// <summary>
      /// Loads the control by id together with its original parent, replaces every editable field
      /// and saves it. Only prefs and reportPrefs are URL-decoded, so callers must URL-encode those
      /// two: a literal '+' in them would otherwise turn into a space. Other strings are stored
      /// exactly as sent.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogControl UpdateControl(int id, int orgParentId, string title, int order, int parentId, string type, string viewerType, string description, string prefs, string reportPrefs, bool hide)
      {
         DataLayer.CatalogControl c = new DataLayer.CatalogControl(id, orgParentId);
         c.Name = title;
         c.Order = order;
         c.ParentId = parentId;
         c.Type = type;
         c.ViewerType = viewerType;
         c.Description = description;
         c.Prefs = HttpUtility.UrlDecode(prefs);
         c.ReportPrefs = HttpUtility.UrlDecode(reportPrefs);
         c.Hide = hide;
         c.Update();
         return c;
      }

      /// <summary>
      /// Replaces every editable field of the loaded rule and saves it. As with controls, only
      /// prefs is URL-decoded; entityInfo is stored unchanged.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogRule UpdateRule(int id, string title, int type, int eventType, int userLogMethod, int entityLogMethod, string entityInfo, string prefs)
      {
         DataLayer.CatalogRule c = new DataLayer.CatalogRule(id);
         c.Name = title;
         c.Type = type;
         c.EventType = eventType;
         c.UserLogMethod = userLogMethod;
         c.EntityLogMethod = entityLogMethod;
         c.EntityInfo = entityInfo;
         c.Prefs = HttpUtility.UrlDecode(prefs);
         c.Update();
         return c;
      }

      /// <summary>
      /// Passes the caller's id through to the data layer's Add. CreateRule below has no id but
      /// takes a custom flag; note that parentId and order swap places when forwarded.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogRule AddRule(int id, int parentId, string title, int order, int type, int eventType, int userLogMethod, int entityLogMethod, string entityInfo, string prefs)
      {
         return DataLayer.CatalogRule.Add(id, title, order, parentId, type, eventType, userLogMethod, entityLogMethod, entityInfo, HttpUtility.UrlDecode(prefs));
      }


      [WebMethod]
      public DataLayer.CatalogRule CreateRule(int parentId, string title, int order, int type, int eventType, int userLogMethod, int entityLogMethod, string entityInfo, string prefs, bool custom)
      {
         return DataLayer.CatalogRule.New(title, order, parentId, type, eventType, userLogMethod, entityLogMethod, entityInfo, HttpUtility.UrlDecode(prefs), custom);
      }

      /// <summary>
      /// Returns the controls the rule reports through GetControls, built from the first table's
      /// rows in order.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogControl[] GetControlsByRuleId(int id)
      {
         DataLayer.CatalogRule c = new DataLayer.CatalogRule(id);
         DataSet ds = c.GetControls();
         DataRow[] drs = ds.Tables[0].Select();
         DataLayer.CatalogControl[] cc = new DataLayer.CatalogControl[drs.Length];
         for (int i = 0; i < drs.Length; i++)
         {
            cc[i] = new DataLayer.CatalogControl(drs[i]);
         }
         return cc;
      }

      /// <summary>
      /// Creates a control under parentId. prefs and reportPrefs are URL-decoded as in
      /// UpdateControl, and the remaining values are forwarded unchanged.
      /// </summary>
      [WebMethod]
      public DataLayer.CatalogControl CreateControl(int parentId, string title, int order, string type, string viewerType, 
                                                    string description, string prefs, string reportPrefs, bool hide, 
                                                    bool custom)
      {
         return DataLayer.CatalogControl.New(title, order, parentId, type, viewerType, 
                                                                   description, HttpUtility.UrlDecode(prefs), 
                                                                   HttpUtility.UrlDecode(reportPrefs),
                                                                   hide, custom);
      }

      [WebMethod]
      public Status UploadControls(string controls, int directoryId)
      {
         try
         {
             controls.Split("**CONTROL_SEPARATOR**".ToCharArray());
            return new Status(0, string.Empty);
         }
         catch (Exception e)
         {
            return new Status(-1, e.Message);
         }
      }

      /// <summary>
      /// Reuses GetFullDirectory and keeps every control whose ValidatePrefs returns false, in
      /// directory order. The result is empty when all controls pass.
      /// </summary>
      [WebMethod]
      public ArrayList ValidateControls()
      {
        ArrayList invalidControls = new ArrayList(); 
        Control[] controls = GetFullDirectory();
        for (int i = 0; i < controls.Length; i++)
        {
            if (!controls[i].ValidatePrefs())
            {
                invalidControls.Add(controls[i]);
            }
        }

        return invalidControls;

      }
   }
}
