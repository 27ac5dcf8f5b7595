/*
 * Holds the settings of a dashboard control as plain properties, plus a preferences XML document
 * with a lookup table built over it. SetPreferences parses the given XML, or the subclass's
 * default if that fails, and refills the table from the children of the prefs root. GetNode and
 * GetValue read that table, and GetPreferences serializes the document. SetPreferences has to run
 * before the other three, because both the document and the table start out null.
 * MeterWrapperClass is a subclass that supplies a four-element default.
 */
using System;
using System.Web;
using System.Xml;
using System.Collections;
using CardioLog.API;

namespace CardioLog.Controls.ServerSide
{
    /// <summary>
    /// Base for dashboard controls. It holds meta properties and a preferences document whose child
    /// elements under &lt;prefs&gt; are indexed by element name.
    /// </summary>
    public class ServerControlClass
    {
        private int m_Id;
        private string m_StylesPath;
        private string m_ImagesPath;
        private string m_Call;
        private int m_Freq;
        private string m_Title;
        private string m_Description;
        /// <summary>
        /// These three start as empty strings, so their getters return "" rather than null until
        /// set. The other string fields start as null.
        /// </summary>
        private string m_ControlType = string.Empty;
        private string m_ControlProvider = string.Empty;
        private string m_Data = string.Empty;
        private int m_State;
        private bool m_Liquid;

        private string m_UserName;
        private string m_EntityId;


        // Preferences
        private XmlDocument m_PreferencesXml;
        /// <summary>
        /// Maps each element name to its node inside m_PreferencesXml. The values are references
        /// into that document, so editing a returned node changes what GetPreferences outputs.
        /// </summary>
        private Hashtable m_Preferences;

        #region Meta-Properties
        public string EntityId
        {
            get { return m_EntityId; }
            set { m_EntityId = value; }
        }

        public string UserName
        {
            get { return m_UserName; }
            set { m_UserName = value; }
        }

        public int Id
        {
            get { return m_Id; }
            set { m_Id = value; }
        }
        public string ImagesPath
        {
            get { return m_ImagesPath; }
            set { m_ImagesPath = value; }
        }
        public string StylesPath
        {
            get { return m_StylesPath; }
            set { m_StylesPath = value; }
        }
        public string Call
        {
            get { return m_Call; }
            set { m_Call = value; }
        }
        public int Freq
        {
            get { return m_Freq; }
            set { m_Freq = value; }
        }
        public string Title
        {
            get { return m_Title; }
            set { m_Title = value; }
        }
        /// <summary>
        /// Subtitle is stored in m_Description.
        /// </summary>
        public string Subtitle
        {
            get { return m_Description; }
            set { m_Description = value; }
        }
        public int State
        {
            get { return m_State; }
            set { m_State = value; }
        }
        public bool Liquid
        {
            get { return m_Liquid; }
            set { m_Liquid = value; }
        }
        public string Data
        {
            get { return m_Data; }
            set { m_Data = value; }
        }
        public string ControlType
        {
            get { return m_ControlType; }
            set { m_ControlType = value; }
        }
        public string ControlProvider
        {
            get { return m_ControlProvider; }
            set { m_ControlProvider = value; }
        }
        /// <summary>
        /// Replacing the table does not touch m_PreferencesXml. After a set, GetNode and GetValue
        /// read the new table while GetPreferences still serializes the old document.
        /// </summary>
        public Hashtable Preferences
        {
            get { return m_Preferences; }
            set { m_Preferences = value; }
        }
        #endregion

        public string GetPreferences()
        {
            return m_PreferencesXml.OuterXml;
        }
        /// <summary>
        /// The base default is an empty prefs root, so invalid input leaves an empty table and
        /// every GetValue call returns its default.
        /// </summary>
        public virtual string GetDefaultPreferences()
        {
            return "<prefs/>";
        }
        /// <summary>
        /// Invalid XML falls back to GetDefaultPreferences(). The document must have a root named
        /// prefs, otherwise SelectSingleNode returns null and the loop throws. If element names
        /// repeat, the last one wins.
        /// </summary>
        public void SetPreferences(string xmlString)
        {
            m_PreferencesXml = new XmlDocument();
            try
            {
                m_PreferencesXml.LoadXml(xmlString);
            }
            catch (Exception)
            {
                // An override that returns invalid XML makes this second LoadXml throw out of
                // SetPreferences.
                m_PreferencesXml.LoadXml(GetDefaultPreferences());
            }

            m_Preferences = new Hashtable();
            // ChildNodes includes text and comment nodes, not only elements. For example,
            // "<prefs><title>A</title>x</prefs>" gives the keys "title" and "#text".
            XmlNodeList children = m_PreferencesXml.SelectSingleNode("prefs").ChildNodes;
            for (int i = 0; i < children.Count; i++)
            {
                m_Preferences[children[i].Name] = children[i];
            }

        }
        /// <summary>
        /// Returns null when the name is absent. This and GetValue require SetPreferences to have
        /// been called first, since m_Preferences starts out null.
        /// </summary>
        public XmlNode GetNode(string name)
        {
            if (m_Preferences.ContainsKey(name))
            {
                return (XmlNode)m_Preferences[name];
            }
            return null;
        }
        public string GetValue(string name, string defaultValue)
        {
            if (m_Preferences.ContainsKey(name))
            {
                // InnerText joins all descendant text. A present but empty element such as
                // <subtitle/> gives "", not defaultValue.
                return ((XmlNode)m_Preferences[name]).InnerText;
            }
            return defaultValue;
        }

        /// <summary>
        /// Subclasses must override Init and Draw. The base versions always throw.
        /// </summary>
        public virtual void Init()
        {
            throw new Exception("Missing init");
        }
        public virtual string Draw()
        {
            throw new Exception("Missing init");
        }
    }

    public class MeterWrapperClass : ServerControlClass
    {
        public bool showFailed;
        public string period = string.Empty;
        public string type = string.Empty;

        public MeterWrapperClass()
        { }

        public override void Init()
        { }

        public override
        string Draw()
        {
            return "hello?";
        }

        public override
        string GetDefaultPreferences()
        {
            // Every key here exists once loaded. For instance, GetValue("title", "Meter") returns
            // "", because the default's title element is present but empty.
            return "<prefs><title></title><subtitle/><type></type><animation></animation></prefs>";
        }
    }
}
