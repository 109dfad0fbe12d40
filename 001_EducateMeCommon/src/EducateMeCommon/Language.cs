/*
 * Translates Windows Forms text through a resource table named LanguageText in this assembly,
 * looked up for the current culture. GetString resolves one key and falls back to the key itself.
 * Localise walks a control tree: it tries the control's current text as a key, then a
 * "FormName.ControlName" key. It also translates tab pages, combo box items and list view column
 * headers, and recurses into tab pages and panels. The Form overloads optionally set the icon,
 * then localise the form and each of its direct children.
 */
using System.Text;
using System.Resources;
using System.Windows.Forms;

namespace EducateMeCommon
{
    public static class Language
    {
        /// <summary>
        /// The account-type words, shown in lists and stored in the users table.
        /// </summary>
        public const string AccountType_Child = "Child";
        public const string AccountType_Adult = "Adult";
        public const string AccountType_Blocked = "Blocked";
        public const string AccountType_Guest = "Guest";
        public const string AccountType_Orphan = "Missing";

        /// <summary>
        /// Every lookup in this class goes through this single manager and passes
        /// CultureInfo.CurrentCulture, so the UI culture in force at call time picks the language.
        /// </summary>
        static ResourceManager rm = new ResourceManager("EducateMeCommon.Languages.LanguageText",
            System.Reflection.Assembly.GetExecutingAssembly());

        public static string GetString(string key)
        {
            try
            {
                string str = rm.GetString(key, System.Globalization.CultureInfo.CurrentCulture);
                // ResourceManager.GetString returns null for an absent key, so the key itself is
                // shown instead; the catch below does the same when the lookup throws.
                if (str == null) return key;
                return str;
            }
            catch
            {
                return key;
            }
        }

        public static void Localise(Control control)
        {
            string txt = null;
            try
            {
                // The control's current designer text is tried as a key first, so identical
                // captions such as a shared button label can use one resource entry.
                txt = rm.GetString(control.Text, System.Globalization.CultureInfo.CurrentCulture);
            }
            catch { }
            if (txt == null)
            {
                string key = control.Name;
                // A form uses its own name as the key; any other control walks up its parents to
                // the nearest Form and is keyed "FormName.ControlName", for example
                // "frmMain.btnOk".
                if (!(control is Form))
                {
                    Control con = control;
                    while (!(con is Form)) con = con.Parent;
                    key = con.Name + "." + control.Name;
                }
                try
                {
                    txt = rm.GetString(key, System.Globalization.CultureInfo.CurrentCulture);
                }
                catch { }
            }
            if (txt != null)
                control.Text = txt;

            if (control is TabControl)
            {
                TabControl tab = (TabControl)control;
                foreach (TabPage page in tab.TabPages)
                {
                    // Tab pages try "ParentName.TabControlName.PageName" before the page text. The
                    // prefix is the tab control's immediate parent, which is the form only when
                    // the tab control sits directly on it.
                    txt = rm.GetString(control.Parent.Name
                        + "." + control.Name + "." + page.Name, System.Globalization.CultureInfo.CurrentCulture);
                    if (txt == null)
                        txt = rm.GetString(page.Text, System.Globalization.CultureInfo.CurrentCulture);
                    if (txt != null)
                        page.Text = txt;

                    foreach (Control con in page.Controls)
                        Localise(con);
                }
            }
            else if (control is ComboBox)
            {
                ComboBox box = (ComboBox)control;
                // Each item is treated as a key, and GetString hands back the item unchanged when
                // no entry exists.
                for (int i = 0; i < box.Items.Count; i++)
                    box.Items[i] = GetString((string)box.Items[i]);
            }
            else if (control is ListView)
            {
                ListView view = (ListView)control;
                foreach (ColumnHeader head in view.Columns)
                {
                    txt = rm.GetString(control.Parent.Name
                        + "." + control.Name + "." + head.Name, System.Globalization.CultureInfo.CurrentCulture);
                    if (txt == null)
                        txt = rm.GetString(head.Text, System.Globalization.CultureInfo.CurrentCulture);
                    if (txt != null)
                        head.Text = txt;
                }
            }
            else if ((control is Panel))
            {
                // Only panels and tab pages are recursed into, so controls inside other
                // containers, such as group boxes, are left untranslated.
                foreach (Control con in control.Controls)
                    Localise(con);
            }
        }
        public static void Localise(Form frm)
        {
            Localise(frm, true);
        }
        public static void Localise(Form frm, bool addIcon)
        {
            if (addIcon) frm.Icon = EducateMeCommon.Properties.Resources.edume;
            // Localise(Control) on a Form matches none of the container branches, so the loop
            // below is what reaches the form's children.
            Localise((Control)frm);
            foreach (Control con in frm.Controls)
                Localise(con);
        }

    }
}
