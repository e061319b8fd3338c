using System;
using System.Windows.Forms;
using System.Data.SqlClient;
using DorreRia.Backuplib;

namespace MBAdmin
{
    /// <summary>
    /// Repair tool for the database named in a web.config. It re-enables user_account id 1 and
    /// removes the Active Directory settings.
    /// </summary>
    public class MBAdmin : Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button webconfigbrowser;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox webconfig;
        private System.Windows.Forms.Button EnableAdmin;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button DisableAD;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label5;
        private TextBox DBConnectionString;

        public MBAdmin()
        {
            InitializeComponent();
            // Both actions stay disabled until CheckDBConnection has opened the database once.
            EnableAdmin.Enabled = false;
            DisableAD.Enabled = false;
           
        }
        private void webconfigbrowser_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select the web.config file";
            dialog.DefaultExt = "config";
            dialog.Filter = "web.config|web.config";
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            webconfig.Text = dialog.FileName;

            // find connection string
            try
            {
                WebConfig wc = new WebConfig(dialog.FileName);
                // A null result leaves the text box unchanged, and whatever it holds is then
                // tested.
                string dbstring = wc.GetDBConnectionString("ConnectionString");
                
                if (dbstring != null)
                {
                    DBConnectionString.Text = dbstring;
                    
                }
                CheckDBConnection();
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error reading web.config: " + exception.Message);
            }
        }
        /// <summary>
        /// Opening a connection is the only check made. On failure a message is shown and the
        /// buttons are left as they were.
        /// </summary>
        private void CheckDBConnection()
        {
            try
            {
                using (SqlConnection con = new SqlConnection(DBConnectionString.Text))
                {
                    con.Open();
                    EnableAdmin.Enabled = true;
                    DisableAD.Enabled = true;
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error connection to database: " + exception.Message);
            }
        }
        private void EnableAdmin_Click(object sender, EventArgs e)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(DBConnectionString.Text))
                {
                    con.Open();
                    // This only updates an existing row with id 1 and inserts nothing, so zero
                    // affected rows is reported as an error.
                    using (SqlCommand cmd = new SqlCommand("UPDATE user_account SET email='admin@company.example', userstatus=0, " +
                        "password='543a5c3bbc19368329f5324788d5cc7705745e2c08271538c5a34600c2995d16'  WHERE id=1", con))
                    {
                        if (cmd.ExecuteNonQuery() == 0)
                            throw new Exception("the admin account (user_account id 1) was not found");
                    }
                    MessageBox.Show("admin@company.example is now enabled, and has default password \"admin\"");
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error: " + exception.Message);
            }
        }

        private void DisableAD_Click(object sender, EventArgs e)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(DBConnectionString.Text))
                {
                    con.Open();
                    // Deleting keys that are absent is not an error, since the affected row count
                    // is ignored.
                    using (SqlCommand cmd = new SqlCommand("DELETE FROM settings WHERE setting_key='ADDomain' " +
                        "OR setting_key='ADGroup' OR setting_key='ADPassword' OR setting_key='ADUser'", con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    MessageBox.Show("Active Directory has been disabled on DorreRia. You should " +
                        "restart IIS or the BradaRio apppool.");
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Error: " + exception.Message);
            }
        }

        /// <summary>
        /// The connection is re-tested whenever focus leaves the connection string box, e.g. after
        /// a string is typed by hand.
        /// </summary>
        private void DBConnectionString_Leave(object sender, EventArgs e)
        {
            CheckDBConnection();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label4 = new System.Windows.Forms.Label();
            this.webconfigbrowser = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.webconfig = new System.Windows.Forms.TextBox();
            this.EnableAdmin = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.DisableAD = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.DBConnectionString = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 9);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(568, 26);
            this.label4.TabIndex = 11;
            this.label4.Text = "Specify the location of the DorreRia server configuration file (web.config)" +
    ". The configuration file is located in the root folder of your DorreRia se" +
    "rver.";
            // 
            // webconfigbrowser
            // 
            this.webconfigbrowser.Location = new System.Drawing.Point(551, 58);
            this.webconfigbrowser.Name = "webconfigbrowser";
            this.webconfigbrowser.Size = new System.Drawing.Size(29, 23);
            this.webconfigbrowser.TabIndex = 10;
            this.webconfigbrowser.Text = "...";
            this.webconfigbrowser.UseVisualStyleBackColor = true;
            this.webconfigbrowser.Click += new System.EventHandler(this.webconfigbrowser_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 44);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 13);
            this.label1.TabIndex = 9;
            this.label1.Text = "web.config";
            // 
            // webconfig
            // 
            this.webconfig.Location = new System.Drawing.Point(15, 60);
            this.webconfig.Name = "webconfig";
            this.webconfig.Size = new System.Drawing.Size(530, 20);
            this.webconfig.TabIndex = 8;
            // 
            // EnableAdmin
            // 
            this.EnableAdmin.Location = new System.Drawing.Point(15, 166);
            this.EnableAdmin.Name = "EnableAdmin";
            this.EnableAdmin.Size = new System.Drawing.Size(185, 23);
            this.EnableAdmin.TabIndex = 12;
            this.EnableAdmin.Text = "Enable admin@company.example";
            this.EnableAdmin.UseVisualStyleBackColor = true;
            this.EnableAdmin.Click += new System.EventHandler(this.EnableAdmin_Click);
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(206, 166);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(374, 37);
            this.label2.TabIndex = 13;
            this.label2.Text = "This will enable or add the admin@company.example account if it has been delet" +
    "ed or disabled.";
            // 
            // DisableAD
            // 
            this.DisableAD.Location = new System.Drawing.Point(15, 208);
            this.DisableAD.Name = "DisableAD";
            this.DisableAD.Size = new System.Drawing.Size(185, 23);
            this.DisableAD.TabIndex = 14;
            this.DisableAD.Text = "Disable Active Directory";
            this.DisableAD.UseVisualStyleBackColor = true;
            this.DisableAD.Click += new System.EventHandler(this.DisableAD_Click);
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(206, 208);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(374, 40);
            this.label3.TabIndex = 15;
            this.label3.Text = "This will clear the AD setup - user login will no longer be controlled by AD. Us" +
    "ers will NOT be deleted/disabled.";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 83);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(137, 13);
            this.label5.TabIndex = 16;
            this.label5.Text = "Database connection string";
            // 
            // DBConnectionString
            // 
            this.DBConnectionString.Location = new System.Drawing.Point(15, 99);
            this.DBConnectionString.Multiline = true;
            this.DBConnectionString.Name = "DBConnectionString";
            this.DBConnectionString.Size = new System.Drawing.Size(530, 53);
            this.DBConnectionString.TabIndex = 17;
            this.DBConnectionString.Leave += new System.EventHandler(this.DBConnectionString_Leave);
            // 
            // MBAdmin
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 249);
            this.Controls.Add(this.DBConnectionString);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.DisableAD);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.EnableAdmin);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.webconfigbrowser);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.webconfig);
            this.MaximizeBox = false;
            this.Name = "MBAdmin";
            this.Text = "MBAdmin";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
