/*
 * Drives the final wizard step: one web application URL is chosen, and the SharePoint solution
 * with a fixed id is deployed, upgraded or retracted there, or a license file is imported through
 * the repurposed Cancel button. Selecting an entry runs CheckDeployStatus, which enables only the
 * buttons that fit the state it finds. Deploy and Retract run synchronously on the UI thread,
 * report progress through addMsg to the text box and Installation.log, and end by recycling the
 * application pool with appcmd.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Telvanor.WebPart.Setup
{
    public partial class frm07Install : frmMaster2
    {
        /// <summary>
        /// Repurposes the inherited wizard buttons: Next becomes Exit, and Cancel becomes Import
        /// License, whose click handler is the override below. Deploy, Retract and Import License
        /// all start disabled; only CheckDeployStatus, run on a selection change, enables them.
        /// </summary>
        public frm07Install()
        {
            InitializeComponent();

            lblStepTitle.Text = "Deploy, Import license or Retract solution...";
            btnNext.Text = "Exit";
            btnNext.Click += new EventHandler(btnNext_Click);
            btnPrevious.Click += new EventHandler(btnPrevious_Click);
            btnDeploy.Click += new EventHandler(btnDeploy_Click);
            btnRetract.Click += new EventHandler(btnRetract_Click);
            this.Load += new EventHandler(frm07Install_Load);

            // Moving the button 25 pixels left and widening it to 100 makes room for the longer
            // caption.
            btnCancel.Left -= 25;
            btnCancel.Width = 100;
            btnCancel.Text = "Import License";

            this.lblMsgs.Text = "";

            btnDeploy.Enabled = false;
            btnRetract.Enabled = false;
            btnCancel.Enabled = false;

            this.LoadSiteCollections();
        }

        /// <summary>
        /// Reads the whole chosen .lic file as text and passes it, with the port of the selected
        /// URL, to ManageWebConfig.InstallLicenseKey. An empty file or a cancelled dialog installs
        /// nothing and shows no message. Errors are shown but, unlike in the other handlers, not
        /// logged.
        /// </summary>
        protected override void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                
                openFileDialog1.Filter = "License files|*.lic";
                openFileDialog1.Title = "Select license file...";
                openFileDialog1.FileName = "";

                DialogResult dr = openFileDialog1.ShowDialog();

                if (dr == System.Windows.Forms.DialogResult.OK)
                {
                    this.Cursor = Cursors.WaitCursor;

                    String license = String.Empty;
                    using (Stream fs = openFileDialog1.OpenFile())
                    {
                        using (StreamReader sr = new StreamReader(fs))
                        {
                            license = sr.ReadToEnd();
                            sr.Close();
                        }
                        fs.Close();
                    }

                    if (!string.IsNullOrEmpty(license))
                    {
                        ManageWebConfig.InstallLicenseKey(license, PortNumber);
                        MessageBox.Show("License key successfully imported!", "Licensing", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }

                }
            }
            catch (Exception err)
            {
                MessageBox.Show(err.Message, "Licensing", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// On any failure both Deploy and Retract are disabled, and they come back only when a
        /// later selection change reruns CheckDeployStatus; Import License keeps its state.
        /// </summary>
        void btnRetract_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                this.Retract();
            }
            catch (Exception ex)
            {
                btnDeploy.Enabled = false;
                btnRetract.Enabled = false;
                SetupLog.Log(ex.Message);
                MessageBox.Show(ex.Message, "Retracting", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        void btnDeploy_Click(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                this.Deploy();
            }
            catch (Exception ex)
            {
                btnDeploy.Enabled = false;
                btnRetract.Enabled = false;
                SetupLog.Log(ex.Message);
                MessageBox.Show(ex.Message, "Deploying", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Runs on every selection change, including a switch back to the placeholder, which
        /// CheckDeployStatus treats as no selection.
        /// </summary>
        private void ddlSiteCollections_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                this.Cursor = Cursors.WaitCursor;
                this.CheckDeployStatus();
            }
            catch (Exception ex)
            {
                btnDeploy.Enabled = false;
                btnRetract.Enabled = false;
                SetupLog.Log(ex.Message);
                MessageBox.Show(ex.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Lists one URL per non-central-administration web application, taken from its first site
        /// collection, after a "-" placeholder; a web application without site collections is left out.
        /// </summary>
        void LoadSiteCollections()
        {
            try
            {
                // Deploy, Retract and CheckDeployStatus all skip their farm work while this
                // placeholder is the combo box text.
                ddlSiteCollections.Items.Add("-");
                foreach (SPWebApplication waa in SPWebService.ContentService.WebApplications)
                {
                    if (!waa.IsAdministrationWebApplication && waa.Sites.Count > 0)
                    {
                        SPSite sp = waa.Sites[0];
                        ddlSiteCollections.Items.Add(sp.Url);
                        sp.Dispose();
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure part way through keeps the entries already added and leaves out the
                // rest.
                SetupLog.Log(ex.Message);
                MessageBox.Show(ex.Message, "Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void btnPrevious_Click(object sender, EventArgs e)
        {
            // Set before Close so that frm07Install_FormClosing lets this form close instead of
            // cancelling and handing off to RootForm.Close.
            preventCloseMessage = true;
            RootForm.MovePrevious(this);
            this.Close();
        }

        void frm07Install_Load(object sender, EventArgs e)
        {

        }

        void btnNext_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Each message goes on its own line prefixed with a dash, so after resetMsg the box starts
        /// with an empty line. DoEvents lets the box repaint between the long SharePoint calls.
        /// </summary>
        void addMsg(String msg)
        {
            lblMsgs.Text += Environment.NewLine + "- " + msg;
            SetupLog.Log(msg);
            Application.DoEvents();
        }

        void resetMsg()
        {            
            lblMsgs.Text = string.Empty;
            Application.DoEvents();
        }

        /// <summary>
        /// Works in this order: make sure the solution is in the farm store, deploy it to the
        /// selected URL's web application, upgrade it if it was already stored, activate the site
        /// collection feature, apply the two web.config steps, then recycle the pool. Any exception
        /// except one from feature activation stops the sequence and reaches btnDeploy_Click.
        /// </summary>
        void Deploy()
        {
            this.resetMsg();

            if (ddlSiteCollections.Text != "-" && !string.IsNullOrEmpty(ddlSiteCollections.Text))
            {
                this.addMsg("Deploying on " + ddlSiteCollections.Text + "...");

                // The match compares against Guid.ToString(), which yields lowercase hyphenated
                // digits like the literal.
                var solution = (from s in SPFarm.Local.Solutions 
                                       where s.SolutionId.ToString() == "278a14a6-594c-4092-911a-9a643302df63" 
                                       select s);

                SPSolution sol = null;
                Boolean isUpgrade = false;

                if (solution.Count() > 0)
                {
                    this.addMsg("Deployed in solution store. Please, wait...");
                    sol = solution.First();
                    isUpgrade = true;
                }
                else
                {
                    this.addMsg("Not deployed in solution store.");
                    this.addMsg("Start deployment in solution store...");
                    sol = SPFarm.Local.Solutions.Add("TelvanorOLAPCharts.wsp");
                    this.addMsg("Deployed in solution store. Please, wait...");
                }               
                                
                SPSite ss = new SPSite(ddlSiteCollections.Text);
                SPWebApplication waa = ss.WebApplication;

                Collection<SPWebApplication> wss = new Collection<SPWebApplication>();
                wss.Add(waa);

                // Deploys to the selected web application only, with force set. The call schedules
                // a timer job rather than waiting for it, so the fixed 20-second sleep below is
                // the only wait before the upgrade and the feature check.
                sol.Deploy(DateTime.Now, true, wss, true);
                
                System.Threading.Thread.Sleep(20000);

                if (isUpgrade)
                {
                    sol.Upgrade("TelvanorOLAPCharts.wsp");
                }
                
                this.addMsg("Deployed in site collection successfully.");

                // ss.Features lists only features activated on the site collection, so a match
                // means the feature is already active.
                var feature = (from SPFeature feat in ss.Features
                               where feat.DefinitionId.ToString() == "017a2dce-736b-49cf-9e99-3733325053a1"
                               select feat);

                if (feature.Count() > 0)
                {
                    this.addMsg("Feature activated on site collection.");
                }
                else
                {
                    try
                    {
                        SPFeatureCollection features = ss.Features;
                        // The second argument forces activation. A failure here becomes only a
                        // message, and deployment carries on to DONE.
                        features.Add(new Guid("017a2dce-736b-49cf-9e99-3733325053a1"), true);                        
                        this.addMsg("Feature activated on site collection.");
                    }
                    catch
                    {
                        this.addMsg("Feature still not activated. Manually activate feature on site collection.");
                    }
                }

                //Step 1
                Boolean upd = ManageWebConfig.InstallWebConfig1(waa);
                System.Threading.Thread.Sleep(5000); //5 seconds
                
                // The web application is read again from the still-open site before the site is
                // disposed, and that object goes to the second step.
                waa = ss.WebApplication;
                ss.Dispose();
                // Only this second return value picks the message below; the first step's result
                // is overwritten.
                upd = ManageWebConfig.InstallWebConfig2(waa);

                if (upd == false)
                {
                    this.addMsg("Web.config ok");
                }
                else
                {
                    this.addMsg("Web.config updated");
                }

                // recycleAppPool throws on a nonzero appcmd exit code, so the two messages after
                // it are written only when the recycle worked.
                this.recycleAppPool(waa.ApplicationPool.Name);                
                this.addMsg("App pool recycled");
                this.addMsg("DONE!");
            }

            btnDeploy.Enabled = false;
            btnRetract.Enabled = true;
            btnCancel.Enabled = true;

            MessageBox.Show("Deploy successfull!", "Setup", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

        }

        /// <summary>
        /// Removes the feature from the site collection first, then retracts the solution from the
        /// selected web application on this server and recycles the pool. Button states change only
        /// when the whole sequence succeeds.
        /// </summary>
        void Retract()
        {
            this.resetMsg();

            if (ddlSiteCollections.Text != "-" && !string.IsNullOrEmpty(ddlSiteCollections.Text))
            {
                this.addMsg("Retracting on " + ddlSiteCollections.Text + "...");

                SPSite ss = new SPSite(ddlSiteCollections.Text);
                SPWebApplication waa = ss.WebApplication;

                ss.Features.Remove(new Guid("017a2dce-736b-49cf-9e99-3733325053a1"));
                this.addMsg("Feature deactivated.");
                
                var solution = (from s in SPFarm.Local.Solutions 
                                where s.Id.ToString() == "278a14a6-594c-4092-911a-9a643302df63"
                                       select s);

                // Returning here leaves the buttons unchanged, although the feature was already
                // removed.
                if (solution.Count() == 0)
                {
                    this.addMsg("Solution was not found.");
                    this.addMsg("Abort.");
                    ss.Dispose();
                    return;
                }

                Collection<SPWebApplication> wss = new Collection<SPWebApplication>();
                wss.Add(waa);

                // Single throws if more than one solution matches; the check above already rules
                // out zero.
                SPSolution sol = solution.Single();

                // Retracts on the local server for the chosen web application only; no pause
                // follows, unlike in Deploy.
                sol.RetractLocal(wss);
                this.addMsg("Solution retracted.");
                
                ss.Dispose();

                this.recycleAppPool(waa.ApplicationPool.Name);
                this.addMsg("App pool recycled");
                this.addMsg("DONE!");

                btnDeploy.Enabled = true;
                btnRetract.Enabled = false;
                btnCancel.Enabled = false;

                MessageBox.Show("Retract successfull!", "Setup", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

            }
            
        }

        /// <summary>
        /// Runs three checks and stops at the first that fails: whether the solution is in the farm
        /// store, whether it is deployed to the selected URL's web application, and then which
        /// feature and license state to report. Deploy and Retract are disabled first; Deploy is
        /// re-enabled when something is missing, and Retract and Import License when the solution
        /// is deployed there.
        /// </summary>
        void CheckDeployStatus()
        {
            this.resetMsg();
            this.addMsg("Checking for deployment status on " + ddlSiteCollections.Text + "...");
            btnDeploy.Enabled = false;
            btnRetract.Enabled = false;

            if (ddlSiteCollections.Text != "-" && !string.IsNullOrEmpty(ddlSiteCollections.Text))
            {
                var solution = from s in SPFarm.Local.Solutions 
                                where s.SolutionId.ToString() == "278a14a6-594c-4092-911a-9a643302df63" 
                               select s;

                if (solution.Count() > 0)
                    this.addMsg("Deployed in solution store.");
                else
                {
                    this.addMsg("Not deployed in solution store.");
                    btnDeploy.Enabled = true;
                    return;
                }

                SPSite ss = new SPSite(ddlSiteCollections.Text);
                SPWebApplication waa = ss.WebApplication;

                SPSolution sol = solution.First();
                // The web application is matched by Id, so any site collection URL inside it gives
                // the same answer.
                var solutions = sol.DeployedWebApplications.Where(w => w.Id == waa.Id);

                if (solutions.Count() > 0)
                {
                    btnRetract.Enabled = true;                    
                    this.addMsg("Deployed to site collection.");
                    
                    var features = from SPFeature feat in ss.Features
                                   where feat.DefinitionId.ToString() == "017a2dce-736b-49cf-9e99-3733325053a1"
                                   select feat;

                    if (features.Count() > 0)
                    {
                        this.addMsg("Feature activated on site.");
                    }
                    else
                    {
                        this.addMsg("Feature not activated on site.");
                    }

                    if (ManageWebConfig.isLicensed(PortNumber))
                    {
                        this.addMsg("License key imported.");
                    }
                    else
                    {
                        this.addMsg("License key not imported.");
                    }

                    btnCancel.Enabled = true;
                }
                else
                {
                    btnDeploy.Enabled = true;
                    btnCancel.Enabled = false;
                    this.addMsg("Not deployed to site collection");
                }

                ss.Dispose();
            }
        }

        String PortNumber
        {
            get
            {
                if (ddlSiteCollections.Text.IndexOf(':') == -1)
                    return string.Empty;

                String[] portAndIp = ddlSiteCollections.Text.Split(':');

                String port = "80";
                if (portAndIp.Length == 3)
                {
                    port = portAndIp[2];
                }
                return port;
            }
        }

        /// <summary>
        /// Runs appcmd.exe from the inetsrv folder under the system directory and waits for it to
        /// exit, so the UI stays frozen for the whole recycle.
        /// </summary>
        void recycleAppPool(string poolName) 
        {
            System.Diagnostics.Process appcmd = new System.Diagnostics.Process();
            appcmd.StartInfo.FileName = Environment.SystemDirectory + "\\inetsrv\\appcmd.exe";
            // Double quotes are stripped so the name cannot end the quoted argument early, and
            // null becomes an empty name; a pool called My "Pool" is passed as /apppool.name:"My
            // Pool".
            appcmd.StartInfo.Arguments = "recycle apppool /apppool.name:\"" + (poolName ?? string.Empty).Replace("\"", string.Empty) + "\"";    
            appcmd.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            appcmd.Start();
            appcmd.WaitForExit();
            // A failed recycle is raised, so that it is not reported as done.
            int result = appcmd.ExitCode;        
            appcmd.Close();        
            if (result != 0)
            {
                throw new Exception("Recycling the application pool " + poolName + " failed (appcmd exit code " + result + ").");
            }
        }

        /// <summary>
        /// Unless a step change set preventCloseMessage, closing this form is cancelled and the
        /// close is routed to RootForm instead.
        /// </summary>
        private void frm07Install_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!preventCloseMessage)
            {
                e.Cancel = true;
                RootForm.Close();
            }
        }
    }
}
