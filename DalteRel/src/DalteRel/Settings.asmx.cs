/*
 * Provides a web service that creates or updates template records from posted XML, plus a Rule
 * data holder filled from a DataRow. LoadSharePointTemplates walks each sharepointtemplate element
 * and reads three integer keys and a name from it. It then tries to load and rename the matching
 * SharepointTemplates record, and if that throws it creates the record instead. Any failure ends
 * the whole call and returns the exception message, while records handled before the failure stay
 * saved. Rule shares no state with the service and only copies row columns into fields.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.Services;
using System.Xml;

using CardioLog.API;

namespace DalteRel
{
    /// <summary>
    /// Summary description for Settings
    /// </summary>
    public class Settings : System.Web.Services.WebService
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public Settings()
        {
            //CODEGEN: This call is required by the ASP.NET Web Services Designer
            InitializeComponent();
        }

        #region Component Designer generated code
        
        //Required by the Web Services Designer 
        private IContainer components = null;
                
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            //CODEGEN: This method call is required by the ASP.NET Web Services Designer
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // components is never assigned in the shown code, so this branch is skipped and only
            // the base disposal runs.
            if(disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);        
        }
        
        #endregion

        /// <summary>
        /// Load Sharepoint team services templates
        /// </summary>
        [WebMethod]
        public string LoadSharePointTemplates(XmlNode xml) {
            // The outer try turns any failure into the returned message string, for example a
            // missing child element (SelectSingleNode yields null) or non-numeric text rejected by
            // Convert.ToInt32.
            try {
                // The .// path matches sharepointtemplate elements at any depth under the posted
                // node. With no match the loop is skipped and "OK" is returned.
                XmlNodeList nodes = xml.SelectNodes(".//sharepointtemplate");
                for (int i = 0; i < nodes.Count; i++) {
                    // Each child lookup also searches all descendants of the current element and
                    // takes the first match in document order.
                    int language = Convert.ToInt32(nodes[i].SelectSingleNode(".//language").InnerText);
                    int configuration = Convert.ToInt32(nodes[i].SelectSingleNode(".//configuration").InnerText);
                    int template = Convert.ToInt32(nodes[i].SelectSingleNode(".//template").InnerText);
                    string name = nodes[i].SelectSingleNode(".//name").InnerText;
                    SharepointTemplates temp;
                    // Any exception from loading or updating the existing record sends it down the
                    // create path. A failure in New or its Update then reaches the outer catch.
                    try {
                        temp = new SharepointTemplates(template, configuration, language);
                        temp.Name = name;
                        temp.Update();
                    } catch (Exception) {
                        // The constructor and New take the same key order (template,
                        // configuration, language), and New receives the name directly. Update is
                        // still called afterwards to store the record.
                        temp = SharepointTemplates.New(template, configuration, language, name);
                        temp.Update();
                    }
                }
                // "OK" is returned only after every matched element has been written.
                return "OK";
            } catch (Exception ex) {
                return ex.Message;
            }
        }
    }

    /// <summary>
    /// Holds one rule row; each field mirrors a column read by the DataRow constructor.
    /// </summary>
    public class Rule {
        private int id;
        private int order;
        private int deleted;
        private int type;
        private int eventType;
        private int userLogMethod;
        private int entityLogMethod;
        private string entityInfo;
        private string prefs;
        private string title;

        public Rule() { }

        /// <summary>
        /// A missing column makes the DataRow indexer throw. Integer columns go through ToString,
        /// so a DBNull in any of them except order gives "" and Convert.ToInt32 throws
        /// FormatException.
        /// </summary>
        public Rule(DataRow row) {
            this.id = Convert.ToInt32(row["ruleId"].ToString());  
            // order is the only integer column that accepts DBNull, which it maps to 0.
            this.order = row["order"] == DBNull.Value?0:Convert.ToInt32(row["order"].ToString());
            this.deleted = Convert.ToInt32(row["deleted"].ToString());
            this.type = Convert.ToInt32(row["ruleType"].ToString());
            this.eventType = Convert.ToInt32(row["eventType"].ToString());
            this.userLogMethod = Convert.ToInt32(row["userLogMethod"].ToString());
            this.entityLogMethod = Convert.ToInt32(row["entityLogMethod"].ToString());
            // DBNull in the string columns becomes an empty string through ToString.
            this.entityInfo = row["entityInfo"].ToString();
            this.prefs = row["prefs"].ToString();
            this.title = row["title"].ToString();  
        }

        public int Id {
            get { return this.id; }
            set { this.id = value; }
        }
        public int Order {
            get { return this.order; }
            set { this.order = value; }
        }
        public int Deleted {
            get { return this.deleted; }
            set { this.deleted = value; }
        }
        public int EventType {
            get { return this.eventType; }
            set { this.eventType = value; }
        }
        public int Type {
            get { return this.type; }
            set { this.type = value; }
        }
        public int UserLogMethod {
            get { return this.userLogMethod; }
            set { this.userLogMethod = value; }
        }
        public int EntityLogMethod {
            get { return this.entityLogMethod; }
            set { this.entityLogMethod = value; }
        }
        public string EntityInfo {
            get { return this.entityInfo; }
            set { this.entityInfo = value; }
        }
        public string Prefs {
            get { return this.prefs; }
            set { this.prefs = value; }
        }
        public string Title {
            get { return this.title; }
            set { this.title = value; }
        }
    }
}
