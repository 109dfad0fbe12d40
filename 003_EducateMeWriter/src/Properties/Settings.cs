/*
 * Gives typed access to the Writer's settings through one shared instance. LoginServer and
 * LoginName are user-scoped, start empty and can be written back; Servers is application-scoped
 * and read-only here.
 */
namespace EducateMeWriter.Properties
{
    /// <summary>
    /// The Writer's settings. Servers holds "culture;display name;URL" entries for frmLogin; the
    /// default one points at the web service on this machine.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from several threads are
        /// serialised.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LoginServer
        {
            // The indexer returns the stored value or, before anything has been saved, the empty
            // default.
            get { return ((string)(this["LoginServer"])); }
            set { this["LoginServer"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LoginName
        {
            get { return ((string)(this["LoginName"])); }
            set { this["LoginName"] = value; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n<ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n  <string>en-US;This computer;http://127.0.0.1:8080/Service.asmx</string>\r\n</ArrayOfString>")]
        public global::System.Collections.Specialized.StringCollection Servers
        {
            // The default is an XML-serialised string list holding a single entry.
            get { return ((global::System.Collections.Specialized.StringCollection)(this["Servers"])); }
        }
    }
}
