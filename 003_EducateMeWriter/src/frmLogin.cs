/*
 * A modal login dialog that offers servers read from the application settings, takes a username
 * and password, and returns them together with the chosen server's URL. Each server entry holds
 * semicolon-separated fields: a culture name, the display name shown in the list, and the URL. The
 * constructor preselects the server saved from the last login, or else the one matching the
 * current culture. On OK the credentials and URL are stored in properties, the choice is saved to
 * settings and the dialog closes with DialogResult.OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MemoryGuardian;
using System.Security;
using System.Globalization;

namespace EducateMeWriter
{
    public class frmLogin : Form
    {
        private IContainer components;
        private ComboBox cmbServer;
        private TextBox txtUsername;
        private TextBox txtPassword;
        private Button button1;
        private Button button2;
        private Label lblserver;
        private Label lblusr;
        private Label lblpass;

        public frmLogin()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the controls it receives already exist.
            EducateMeCommon.Language.Localise(this);
            string tempCulture = CultureInfo.CurrentCulture.Name;
            string defaultServer = Properties.Settings.Default.LoginServer;
            foreach (string s in Properties.Settings.Default.Servers)
            {
                string[] temp = s.Split(';');
                cmbServer.Items.Add(temp[1]);
                // With no saved server, the first field is matched against the culture name;
                // otherwise the display name must equal the saved one. When several entries match,
                // the last one stays selected, and when none matches, nothing is selected.
                if (defaultServer == null || defaultServer.Length == 0)
                {
                    if (temp[0] == tempCulture)
                    {
                        cmbServer.SelectedIndex = cmbServer.Items.Count - 1;
                    }
                }
                else
                {
                    if (defaultServer == temp[1])
                    {
                        cmbServer.SelectedIndex = cmbServer.Items.Count - 1;
                    }
                }
            }
            // Prefills the name saved by the last successful login.
            txtUsername.Text = Properties.Settings.Default.LoginName;
        }

        /// <summary>
        /// Set only by a successful OK click; the text box values are assigned to it through
        /// implicit conversions from string.
        /// </summary>
        public StringGuardian Username { get; set; }
        public StringGuardian Password { get; set; }
        public string URL { get; set; }

        private void button1_Click(object sender, EventArgs e)
        {
            if (cmbServer.SelectedIndex > -1)
            {
                // Both fields must be non-empty; the combo box is a DropDownList, so its Text is
                // always one of the listed display names.
                if (txtUsername.Text.Length > 0 && txtPassword.Text.Length > 0)
                {
                    Username = txtUsername.Text;
                    Password = txtPassword.Text;

                    //Clear these immediately, otherwise they might get serialized with the form!
                    txtUsername.Text = "";
                    txtPassword.Text = "";

                    //Get the server
                    foreach (string s in EducateMeWriter.Properties.Settings.Default.Servers)
                    {
                        // Copies the third field of the entry whose display name was chosen; if
                        // several share that name, the last one wins.
                        string[] temp = s.Split(';');
                        if (temp[1] == cmbServer.Text)
                        {
                            this.URL = temp[2];
                        }
                    }

                    //Save some data
                    EducateMeWriter.Properties.Settings.Default.LoginName = Username;
                    // Saved so the next dialog preselects this server and prefills the username.
                    EducateMeWriter.Properties.Settings.Default.LoginServer = cmbServer.Text;
                    EducateMeWriter.Properties.Settings.Default.Save();
                    // Setting DialogResult closes the modal dialog and returns OK to the caller of
                    // ShowDialog.
                    this.DialogResult = DialogResult.OK;
                }
                else
                {
                    MessageBox.Show("Please enter your username and password");
                }
            }
            else
            {
                MessageBox.Show("Please select a server");
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // button2 also has DialogResult.Cancel set in the designer and is the form's
            // CancelButton, so Escape closes the dialog the same way.
            this.DialogResult = DialogResult.Cancel;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.cmbServer = new System.Windows.Forms.ComboBox();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.lblserver = new System.Windows.Forms.Label();
            this.lblusr = new System.Windows.Forms.Label();
            this.lblpass = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // cmbServer
            // 
            this.cmbServer.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbServer.FormattingEnabled = true;
            this.cmbServer.Location = new System.Drawing.Point(141, 31);
            this.cmbServer.Name = "cmbServer";
            this.cmbServer.Size = new System.Drawing.Size(243, 21);
            this.cmbServer.TabIndex = 4;
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(141, 68);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(243, 20);
            this.txtUsername.TabIndex = 0;
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(141, 102);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new System.Drawing.Size(243, 20);
            this.txtPassword.TabIndex = 1;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(309, 142);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(228, 142);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // lblserver
            // 
            this.lblserver.AutoSize = true;
            this.lblserver.Location = new System.Drawing.Point(12, 34);
            this.lblserver.Name = "lblserver";
            this.lblserver.Size = new System.Drawing.Size(122, 13);
            this.lblserver.TabIndex = 5;
            this.lblserver.Text = "Server (Country/Region)";
            // 
            // lblusr
            // 
            this.lblusr.AutoSize = true;
            this.lblusr.Location = new System.Drawing.Point(12, 71);
            this.lblusr.Name = "lblusr";
            this.lblusr.Size = new System.Drawing.Size(55, 13);
            this.lblusr.TabIndex = 6;
            this.lblusr.Text = "Username";
            // 
            // lblpass
            // 
            this.lblpass.AutoSize = true;
            this.lblpass.Location = new System.Drawing.Point(12, 105);
            this.lblpass.Name = "lblpass";
            this.lblpass.Size = new System.Drawing.Size(53, 13);
            this.lblpass.TabIndex = 7;
            this.lblpass.Text = "Password";
            // 
            // frmLogin
            // 
            this.AcceptButton = this.button1;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.button2;
            this.ClientSize = new System.Drawing.Size(396, 187);
            this.Controls.Add(this.lblpass);
            this.Controls.Add(this.lblusr);
            this.Controls.Add(this.lblserver);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.cmbServer);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmLogin";
            this.Text = "Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
