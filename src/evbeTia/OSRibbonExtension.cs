/*
 * Adds a ribbon tab to the host application that links a company account to an online company-data
 * service through the shared OSLib instance. The activation state is kept in an encrypted license
 * file: the first line is the company key and the optional second line is the API token.
 * GetOSActivation reads this file, resets the keys and the user info, and decides which commands
 * are shown and enabled. Every action that changes a key first writes the file with
 * SetOSActivation(0) and then calls GetOSActivation, so the ribbon always reflects what was just
 * stored. The import, compare and blacklist commands re-check the token through CheckUserInfo
 * first, and the blacklist command moves matched address IDs into the host's query table through
 * helper SQL tables.
 */
using Cobra.Common.Commands.Extern.Classes;
using Cobra.Common.Commands.Extern.Interfaces;
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using OSUtilityLibraries;

namespace evbeTia
{
    /// <summary>
    /// Exported through MEF as an IExternalModule, so the host composes one instance and builds its
    /// ribbon from Tabs; all add-in state lives in the fields of that instance.
    /// </summary>
    [Export(typeof(IExternalModule))]
    public class OSRibbonExtension : IExternalModule
    {
        /// <summary>
        /// Kept so that ExecDataImport can bring an import window that is still open to the front
        /// instead of opening a second one.
        /// </summary>
        public FormOSDataImport cOSDataImport;
        /// <summary>
        /// The most recent compare dialog; after it closes, ExecDataCompare reads ListName,
        /// GetOSSettings and ListType from it.
        /// </summary>
        public FormOSDataExport cExp;
        public OptiServerLib OSLib;
        public string sOSerror;
        public string sOSopen;
        public string sOSclose;
        public IList<OSCompSimpleData> oscomp;

        /// <summary>
        /// A one-shot timer (20 s, AutoReset false) whose handler reloads the activation state; it
        /// is created disabled.
        /// </summary>
        public System.Timers.Timer ExportTimer;
        /// <summary>
        /// Once enabled, this timer fires every second until OnBlockTimedEvent finds the address
        /// data source and switches it off.
        /// </summary>
        public System.Timers.Timer BlockTimer;
        /// <summary>
        /// Null whenever the stored token is missing or refused. GetOSActivation sets it, and
        /// ExecOptiUser uses it to choose between personalizing the account and disconnecting it.
        /// </summary>
        UserInfo OptiUserInfo;

        #region interface-implementation
        public string Name => "Exten1";
        /// <summary>
        /// Set once in the constructor to a list holding the single tab with both groups.
        /// </summary>
        public List<RibbonTab> Tabs { get; private set; }
        #endregion
        #region Allgemeine Tabs, Groups, Commands definieren.

        public RibbonTab tab;
        public RibbonGroup OSGroup1;
        public RibbonGroup OSGroup2;
        private ExternalCommand RegCommand;
        private ExternalCommand ActCommand;
        private ExternalCommand OSCommand;
        private ExternalCommand OSImport;
        private ExternalCommand OSExport;
        private ExternalCommand OSBlacklist;
        private readonly ExternalCommand OSProdInfo;
        private readonly ExternalCommand OSProdHelp;
        #endregion

        private System.IO.StreamWriter sw_log;

        /// <summary>
        /// Handed to the next import window that ExecDataImport creates and then cleared, so each
        /// value is used only once.
        /// </summary>
        public string sExportID = "";
        public OSRibbonExtension()
        {
            #region Timer
            // The handler reloads the activation state after 20 seconds, but only if something
            // enables the timer; it is created disabled.
            ExportTimer = new System.Timers.Timer(20000);
            ExportTimer.Elapsed += OnTimedEvent;
            ExportTimer.AutoReset = false;
            ExportTimer.Enabled = false;
            #endregion

            OSLib = new OptiServerLib() {
                                          HttpHost = "https://portal.example",
                                          ApiHost = "https://portal.example",
                                          LicDat = "OptiServer.lic",
                                          LogDat = "OptiServer.log",
                                         };
            // When this variable is set, it replaces all three hosts. TrimEnd removes every
            // trailing slash, so a value ending in "//" loses both slashes and later
            // concatenations such as HttpHost + "/login" produce a single slash.
            string serviceUrl = Environment.GetEnvironmentVariable("OS_SERVICE_URL");
            if (!string.IsNullOrEmpty(serviceUrl))
                OSLib.HttpHost = OSLib.ApiHost = OSLib.UpdateHost = serviceUrl.TrimEnd('/');
            // The major version has to be known before the commands are built, because the
            // OSExport caption and tooltip mention the blocking list only from version 19 on.
            Cobra.Common.SystemInfo.ICobraSystemInfo si = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.SystemInfo.ICobraSystemInfo>();
            OSLib.CobraVersion = si.VersionMajor;

            tab = new RibbonTab("OptiServer");
            OSGroup1 = new RibbonGroup("OptiServer - Firmendaten für cobra");
            OSGroup2 = new RibbonGroup("Informationen");

            #region Commands werden erstellt.
            // Each command is bound to its Exec method here; visibility, enabled state and the
            // ActCommand caption are set later by GetOSActivation, which needs all of these
            // objects to exist first.
            RegCommand = new ExternalCommand("RegCommand", "OptiServer freischalten", null, ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.os_unregister32.svg"), RibbonCommandStyle.Large, ExecOptiReg);
            ActCommand = new ExternalCommand("ActCommand", "OptiServer ist aktiviert", null, ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.os_register32.svg"), RibbonCommandStyle.Large, ExecOptiUser);
            OSCommand = new ExternalCommand("OSCommand", "Firmendaten selektieren", "Startet den OptiServer - Firmendaten für cobra", ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.os_select32.svg"), RibbonCommandStyle.Large, ExecOptiFind);
            OSImport = new ExternalCommand("OSImport", "Firmendaten importieren", "Startet den Import-Assistenten", ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.os_download32.svg"), RibbonCommandStyle.Large, ExecDataImport);
            OSExport = new ExternalCommand("OSExport", OSLib.CobraVersion >= 19?"Eigenliste/Sperrliste abgleichen": "Eigenliste abgleichen", OSLib.CobraVersion >= 19 ? "Startet den Eigenlisten/Sperrlisten-Abgleich": "Startet den Eigenlisten-Abgleich", ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.os_upload32.svg"), RibbonCommandStyle.Large, ExecDataCompare);
            OSBlacklist = new ExternalCommand("OSBlacklist", "OptiServer Werbeverweigerer", "OptiServer-Werbeverweigerer in cobra recherchieren", ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.stornieren32.svg"), RibbonCommandStyle.Large, ExecBlacklist);
            OSProdInfo = new ExternalCommand("OSProdInfo", "Produktinfo", "Produktinformation zum OptiServer - Firmendaten für cobra", ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.info32.svg"), RibbonCommandStyle.Large, ExecProduktInfo);
            OSProdHelp = new ExternalCommand("OSProdHelp", "Hilfe", "Hilfe OptiServer - Firmendaten für cobra", ResourceHelper.ReadEmbeddedResourceBytes("evbeTia.Resources.help32.svg"), RibbonCommandStyle.Large, ExecProduktHelp);
            #endregion
            #region Group-Collections werden gefüllt.
            OSGroup1.Commands.Add(RegCommand);
            OSGroup1.Commands.Add(ActCommand);
            OSGroup1.Commands.Add(OSCommand);
            OSGroup1.Commands.Add(OSImport);
            OSGroup1.Commands.Add(OSExport);
            OSGroup1.Commands.Add(OSBlacklist);

            OSGroup2.Commands.Add(OSProdInfo);
            OSGroup2.Commands.Add(OSProdHelp);
            #endregion
            #region Tab-Collections werden gefüllt.
            tab.Groups.Add(OSGroup1);
            tab.Groups.Add(OSGroup2);
            #endregion
            #region Tab-Collection
            Tabs = new List<RibbonTab>() { tab };
            #endregion
            #region StreamWriter für das Logging

            // The log path is built by plain string concatenation, with no separator added between
            // UserDirctory and the user's short name. The writer is opened in append mode, so
            // earlier entries are kept.
            Cobra.Common.Settings.Interfaces.ISettings isettings = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Settings.Interfaces.ISettings>();
            Cobra.Common.UserManagement.IUserManagement iUserManagement = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.UserManagement.IUserManagement>();
            sw_log = new System.IO.StreamWriter(isettings.UserDirctory + iUserManagement.CurrentUser.Shortname + @"\" + OSLib.LogDat, true);
            #endregion

            // This call loads CompanyKey and ApiToken from the license file and already clears a
            // refused token. CheckUserInfo therefore runs only when a verified token survived, and
            // it queries the user info a second time.
            GetOSActivation();
            if (OSLib.ApiToken != "")
                CheckUserInfo();

            // temporäre Zielauswahl im Dev-Mode
            if (OSLib.CompanyKey == "DEV_COMPANY_KEY_PLACEHOLDER")
                if (MessageBox.Show("Soll die Dev-Umgebung gestartet werden?", "Auswahl OptiServer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    // The switch happens only when the loaded CompanyKey equals this literal and
                    // the user answers Yes. Because it runs after the activation load, the first
                    // user lookup above still went to the earlier hosts.
                    OSLib.HttpHost = "https://dev.portal.example";
                    OSLib.ApiHost = "https://dev.ws.portal.example";
                    OSLib.WSHost = "wss://dev.ws.portal.example";
                }

            // ClientKey is emptied on every start; ExecOptiReg also empties it whenever the
            // company key changes.
            OSLib.ClientKey = "";

            #region Timer zur Prüfung ob Datenbank existiert und Achswerten etc.
            // Created disabled. While it is enabled, AutoReset keeps it firing every second until
            // OnBlockTimedEvent turns it off.
            BlockTimer = new System.Timers.Timer(1000);
            BlockTimer.Elapsed += OnBlockTimedEvent;
            BlockTimer.AutoReset = true;
            BlockTimer.Enabled = false;
            #endregion

            // Runs last, after the hosts have taken their final values from the defaults, the
            // environment variable or the dev choice.
            OSLib.OptiUpdateCheck();
        }
        /// <summary>
        /// Returns the ExternalID claim from the payload of a dot-separated token. It returns "-1"
        /// for a null or empty token, and "-2" when the token does not have exactly three parts or
        /// when decoding or parsing fails. ExecOptiUser compares the result with CompanyKey.
        /// </summary>
        private string GetJWTUser(string token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                string[] parts = token.Split('.');
                if (parts.Length == 3)
                {
                    try
                    {
                        string payload = parts[1];
                        // Converts base64url to standard base64 ('_' becomes '/', '-' becomes '+')
                        // and pads to a multiple of four. A payload of length 10 gets (4 − 2) % 4
                        // = 2 '=' signs; length 12 gets (4 − 0) % 4 = 0, because the outer modulo
                        // turns 4 into 0.
                        string payloadJson = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(payload.Replace("_", "/").Replace("-", "+") + new string('=', (4 - payload.Length % 4) % 4)));
                        byte[] payloadBytes = System.Convert.FromBase64String(payload.Replace("_", "/").Replace("-", "+") + new string('=', (4 - payload.Length % 4) % 4));

                        JWTInfo oJWTInfo = OSLib.GetJWTInfo(payloadJson);

                        return oJWTInfo.ExternalID;
                    }
                    catch (Exception)
                    {
                        return "-2";
                    }
                }
                else return "-2";
            }
            else return "-1";
        }
        /// <summary>
        /// Keeps a command's Enabled flag in step with the host's lock state: a command is disabled
        /// while the new state carries the Locked flag. Senders that are not CobraCommand are
        /// ignored.
        /// </summary>
        private void StateChangedHandler(object sender, Cobra.Common.Commands.Classes.CobraCommand.CobraChangedEvent e)
        {
            Cobra.Common.Commands.Classes.CobraCommand command = sender as Cobra.Common.Commands.Classes.CobraCommand;

            if (command != null)
            {
                command.Enabled = !e.NewState.HasFlag(Cobra.Common.Commands.Classes.CommandStates.Locked);
            }
        }

        /// <summary>
        /// Builds the portal login URL from HttpHost and the AppToken that GenerateToken produces,
        /// then passes it to Process.Start.
        /// </summary>
        public void ExecOptiFind()
        {
            Cursor.Current = Cursors.WaitCursor;

            OSLib.GenerateToken();

            string website;

            // Without an API token the URL carries only the connector parameter; with a token, a
            // one-time password from GetOTP is appended as the otp parameter.
            if (OSLib.ApiToken == "")
            {
                website = OSLib.HttpHost + "/login?connector=" + OSLib.AppToken;
            }
            else
            {
                website = OSLib.HttpHost + "/login?connector=" + OSLib.AppToken + "&otp=" + OSLib.GetOTP();
            }

            System.Diagnostics.Process.Start(website);
        }
        /// <summary>
        /// Overwrites the license file in the user's folder (StreamWriter without append). Line one
        /// is the encrypted CompanyKey; line two is the encrypted ApiToken, written only when type
        /// is 0 and the token is not empty, so any other type stores the key alone. Every caller
        /// here follows this with GetOSActivation, which reads the lines back in the same order.
        /// </summary>
        private void SetOSActivation(int type)
        {
            Cobra.Common.Settings.Interfaces.ISettings isettings = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Settings.Interfaces.ISettings>();
            Cobra.Common.UserManagement.IUserManagement iUserManagement = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.UserManagement.IUserManagement>();
            string csyspath = isettings.SystemDirectory;
            string cuserpath = isettings.UserDirctory + iUserManagement.CurrentUser.Shortname;

            try
            {
                // The file always goes to the user folder, even if it was first read from the
                // system folder. Because GetOSActivation prefers the user file, the system copy is
                // no longer read for this user after the first write.
                System.IO.StreamWriter file = new System.IO.StreamWriter(cuserpath + @"\" + OSLib.LicDat);
                file.WriteLine(Encrypt.EncryptString(OSLib.CompanyKey, "LICENCE_KEY_PLACEHOLDER"));
                if (type == 0)
                    if (!string.IsNullOrEmpty(OSLib.ApiToken))
                        file.WriteLine(Encrypt.EncryptString(OSLib.ApiToken, "LICENCE_KEY_PLACEHOLDER"));
                file.Close();
            }
            catch (Exception e_schreiben)
            {
                // On a write failure, the file keeps whatever was written before the exception,
                // and the following GetOSActivation loads that state.
                MessageBox.Show("Firmendaten-Zugang-Lizenzdsatei kann nicht geschrieben werden! (" + e_schreiben.Message + ")");
            }
        }
        /// <summary>
        /// Rebuilds the activation state from the license file. With 0 lines, only RegCommand is
        /// shown. With 1 line, OSCommand is shown and ActCommand reads "nicht personalisiert". With
        /// 2 or more lines, import, compare and blacklist are shown, but they are enabled only when
        /// GetUserInfo accepts the stored token.
        /// </summary>
        public List<string> GetOSActivation()
        {
            // wird genutzt um bei funktionen des Addns sicherzustellen dass die Keys vorhanden sind
            Cobra.Common.Settings.Interfaces.ISettings isettings = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Settings.Interfaces.ISettings>();
            Cobra.Common.UserManagement.IUserManagement iUserManagement = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.UserManagement.IUserManagement>();
            string csyspath = isettings.SystemDirectory;
            string cuserpath = isettings.UserDirctory + iUserManagement.CurrentUser.Shortname;
            string line;
            List<string> iReturn = new List<string>();
            System.IO.StreamReader file;

            #region Prüfung auf User/System-Verzeichnis
            // The user-folder file wins over the system-folder file. Read errors are swallowed:
            // lines read before a failure are kept, and a file missing in both places yields an
            // empty list, which means the unregistered state.
            try
            {
                if (System.IO.File.Exists(cuserpath + @"\" + OSLib.LicDat))
                    file = new System.IO.StreamReader(cuserpath + @"\" + OSLib.LicDat);
                else
                    file = new System.IO.StreamReader(csyspath + @"\" + OSLib.LicDat);

                while ((line = file.ReadLine()) != null)
                {
                    iReturn.Add(Encrypt.DecryptString(line, "LICENCE_KEY_PLACEHOLDER"));
                }
                file.Close();
            }
            catch (Exception e)
            {
                string cEx = e.Message;
            }
            #endregion
            #region Keys prüfen
            // Cleared before the lines are evaluated, so values from an earlier load never carry
            // over into the new state.
            OSLib.CompanyKey = "";
            OSLib.ApiToken = "";
            OptiUserInfo = null;
            if (iReturn.Count == 0)
            {
                /* => Standard Anzeigen*/
                RegCommand.Visible = RegCommand.OptiReg = RegCommand.Active = true;
                ActCommand.Visible = ActCommand.OptiReg = ActCommand.Active = false;
                OSCommand.Visible = OSCommand.OptiReg = OSCommand.Active = OSCommand.Enabled = false;
                OSImport.Visible = OSImport.OptiReg = OSImport.Active = false;
                OSExport.Visible = OSExport.OptiReg = OSExport.Active = false;
                OSBlacklist.Visible = OSBlacklist.OptiReg = OSBlacklist.Active = false;
            }
            else
            {
                RegCommand.Visible = RegCommand.OptiReg = RegCommand.Active = false;
                ActCommand.Visible = ActCommand.OptiReg = ActCommand.Active = false;
                OSCommand.Visible = OSCommand.OptiReg = OSCommand.Active = OSCommand.Enabled = true;
                OSImport.Visible = OSImport.OptiReg = OSImport.Active = false;
                OSExport.Visible = OSExport.OptiReg = OSExport.Active = false;
                OSBlacklist.Visible = OSBlacklist.OptiReg = OSBlacklist.Active = false;

                // The first decrypted line is the company key; any non-empty file therefore counts
                // as registered.
                OSLib.CompanyKey = iReturn[0];
                if (iReturn.Count > 1)
                {
                    OSImport.Visible = OSImport.OptiReg = true;
                    OSImport.Enabled = OSImport.Active = false;

                    OSExport.Visible = OSExport.OptiReg = true;
                    OSExport.Enabled = OSExport.Active = false;

                    OSBlacklist.Visible = OSBlacklist.OptiReg = true;
                    OSBlacklist.Enabled = OSBlacklist.Active = false;

                    // ApiToken is assigned before GetUserInfo runs. If the lookup returns null,
                    // the token is cleared again, so a refused token leaves ApiToken empty,
                    // LicType "Test" and the three data commands visible but disabled.
                    OSLib.ApiToken = iReturn[1];
                    OptiUserInfo = OSLib.GetUserInfo();
                    OSLib.LicType = "Test";
                    if (OptiUserInfo != null)
                    {
                        OSLib.LicType = "Standard";
                        OSBlacklist.Enabled = OSBlacklist.Active = true;
                        OSExport.Enabled = OSExport.Active = true;
                        OSImport.Enabled = OSImport.Active = true;
                        ActCommand.Caption = "Zugang aktiviert (" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + ")";
                    }
                    else
                    {
                        ActCommand.Caption = "Zugang aktiviert (nicht personalisiert)";
                        OSLib.ApiToken = "";
                    }
                }
                else
                    ActCommand.Caption = "Zugang aktiviert (nicht personalisiert)";

                // ActCommand is shown for every registered state, whether or not the account is
                // personalized.
                ActCommand.Visible = ActCommand.OptiReg = ActCommand.Active = ActCommand.Enabled = true;
            }
            #endregion
            // The list holds every decrypted line, including any lines beyond the second.
            return iReturn;
        }
        /// <summary>
        /// Reads the blocked entries from the service and matches them against the addresses. After
        /// the user confirms, it fills the host's query table with the matching address IDs and
        /// switches the query view on.
        /// </summary>
        public void ExecBlacklist()
        {
            if (!CheckUserInfo())
                return;
            Cursor.Current = Cursors.WaitCursor;
            // The mapping must be set because InsertOptiBlocks joins ADDRESSES on the column named
            // by CobraOSID.
            if (string.IsNullOrEmpty(OSLib.CobraOSID))
                OSLib.SetCobraOSIDMapping();

            System.Data.DataTable dtALL = new System.Data.DataTable();
            System.Data.DataTable dtNEW = new System.Data.DataTable();
            int CountALL = 0;
            int CountNEW = 0;
            // After this call, CountALL is the number of distinct matched entries, or -1 if an
            // error was already reported.
            InsertOptiBlocks(OSLib.GetBlock(), ref dtALL, ref dtNEW, ref CountALL, ref CountNEW);
            if (CountALL > 0)
            {
                FormOSBlock frm = new FormOSBlock();
                frm.Header = "Sie haben Werbeverweigerer in ihrem Bestand!";
                frm.CountAll = CountALL;
                frm.CountNew = CountNEW;
                DialogResult iDlg = frm.ShowDialog();
                // Yes writes all matched IDs; any other result except Cancel writes only the IDs
                // not yet marked as checked.
                if (iDlg != DialogResult.Cancel)
                {
                    Cobra.Common.Database.Interfaces.Data.IQueryInfo queryInfo = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.Data.IQueryInfo>();
                    string connectionString = Cobra.Common.CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString;

                    using (System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connectionString))
                    {
                        conn.Open();
                        using (System.Data.SqlClient.SqlBulkCopy bulkcopy = new System.Data.SqlClient.SqlBulkCopy(conn))
                        {
                            // The truncate runs before the try block. If the bulk copy then fails,
                            // the query table is left empty. The table name is bracket-quoted by
                            // QuoteIdentifier.
                            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("truncate table dbo." + QuoteIdentifier(queryInfo.QueryTableName), conn);
                            cmd.ExecuteNonQuery();

                            // No column mappings are set, so the single ID column is copied into
                            // the query table's first column by position.
                            bulkcopy.DestinationTableName = "dbo." + QuoteIdentifier(queryInfo.QueryTableName);
                            try
                            {
                                if (iDlg == DialogResult.Yes)
                                    bulkcopy.WriteToServer(dtALL);
                                else
                                    bulkcopy.WriteToServer(dtNEW);

                                // Marks every stored entry as checked, so the next run's CountNEW
                                // counts only entries that arrive later with osc_check 0.
                                cmd.CommandText = "update dbo.OptiServerChange set osc_check = 1";
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                                MessageBox.Show("Fehler bei der Recherche der Werbeverweigerer!", "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                        conn.Close();
                        try
                        {
                            Cobra.Common.Database.Interfaces.Data.IQueryInfo instance = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Database.Interfaces.Data.IQueryInfo>();
                            // Resetting the count and turning the query on makes the host show the
                            // freshly filled query table.
                            instance.QueryManager.ResetCount();
                            instance.QueryManager.TurnQueryOn(Cobra.Common.Database.Interfaces.QueryViewFlags.Default);
                        }
                        catch (Exception e)
                        {
                            Cursor.Current = Cursors.Default;
                            MessageBox.Show("Fehler beim Einschalten der Recherche\n" + e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
            else if (CountALL == 0)
                MessageBox.Show("Sie haben aktuell keinen Werbeverweigerer in ihrem Bestand!", "OptiServer - Recherche Werbeverweigerer", MessageBoxButtons.OK, MessageBoxIcon.Information);

            Cursor.Current = Cursors.Default;
        }
        /// <summary>
        /// Shows the product info dialog; a Yes result from that dialog goes straight to the
        /// registration dialog.
        /// </summary>
        public void ExecProduktInfo()
        {
            FormProduktInfo frm = new FormProduktInfo();
            frm.CompanyKey = OSLib.CompanyKey;
            frm.OSLib = OSLib;
            DialogResult dlgResult = frm.ShowDialog();

            // Registrierungsdialog ggf. aufrufen
            if (dlgResult == DialogResult.Yes)
                ExecOptiReg();
        }
        /// <summary>
        /// The compiled help file, in the add-in's folder below the host's folder. The forms open
        /// their HelpConstants topics in it.
        /// </summary>
        public static string HelpFile => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Module\Extension\AddIns\OptiServer\OptiServer - Firmendaten für cobra.chm");
        /// <summary>
        /// Opens HelpFile with the host's main form as the parent window.
        /// </summary>
        public void ExecProduktHelp()
        {
            Help.ShowHelp(Cobra.Common.CobraMain.MainForm, HelpFile);
        }
        /// <summary>
        /// Works in two modes. Without user info, it tries to personalize the account with a
        /// connector key taken from the clipboard. With user info, it offers to disconnect by
        /// storing an empty token.
        /// </summary>
        public void ExecOptiUser()
        {
            if (OptiUserInfo == null)
            {
                // The key's ExternalID claim must equal CompanyKey. A result of "-2" (the
                // clipboard text is not a three-part token, or it fails to decode) skips the
                // mismatch error and leads to the not-personalized note. Any other differing
                // value, such as another company's ID, shows the error and returns.
                if (!string.IsNullOrEmpty(Clipboard.GetText()))
                {
                    string p_user = GetJWTUser(Clipboard.GetText());
                    if (p_user == OSLib.CompanyKey)
                    {
                        // The token is kept only in memory at this point. If GetUserInfo returns
                        // null, OptiUserInfo stays null and the not-personalized message follows.
                        OSLib.ApiToken = Clipboard.GetText();
                        OptiUserInfo = OSLib.GetUserInfo();
                    }
                    else
                    {
                        if (p_user != "-2")
                        {
                            MessageBox.Show("Der OptiServer-Zugang gehört nicht zu dem in cobra registriertem Unternehmen!\n\nBitte wenden sie sich an den cobra-Support!", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                }

                // This branch is also reached when the clipboard is empty or holds an unusable
                // token.
                if (OptiUserInfo == null || string.IsNullOrEmpty(Clipboard.GetText()))
                    MessageBox.Show("Der OptiServer - Zugang ist noch nicht personalisiert!\n\nBitte kopieren Sie den im OptiServer DataCenter generierten Konnektor-Schlüssel in die Zwischenablage und versuchen sie es erneut!", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                {
                    // The token is persisted first; the reload then checks it again through
                    // GetUserInfo and refreshes the captions.
                    SetOSActivation(0);
                    GetOSActivation();
                    // The reload gives no user when the file could not be written or the token is refused.
                    if (OptiUserInfo != null)
                        MessageBox.Show("Der OptiServer-Zugang ist jetzt auf '" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + "' personalisiert!", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else
                if (MessageBox.Show("Der OptiServer-Zugang ist aktuell auf '" + OptiUserInfo.Firstname + " " + OptiUserInfo.Lastname + "' personalisiert!\n\nWollen Sie die Verbindung zum OptiServer aufheben?", "OptiServer - Firmendaten für cobra - User-Information", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // With an empty token, SetOSActivation writes only the company key. The reload
                // then shows "nicht personalisiert" and hides the data commands.
                OSLib.ApiToken = "";
                SetOSActivation(0);
                GetOSActivation();
            }
        }
        /// <summary>
        /// An empty ReturnUserID means the dialog produced no key, and nothing changes. Otherwise
        /// the new key is written together with the current ApiToken, if there is one, and the
        /// reload checks that token again.
        /// </summary>
        public void ExecOptiReg()
        {
            FormOSRegister frm = new FormOSRegister();
            frm.ShowDialog();
            if (frm.ReturnUserID != "")
            {
                Cursor.Current = Cursors.WaitCursor;
                OSLib.CompanyKey = frm.ReturnUserID;
                OSLib.ClientKey = "";
                SetOSActivation(0);
                GetOSActivation();
                Cursor.Current = Cursors.Default;
            }
        }
        /// <summary>
        /// Uploads the current query, or from version 19 the blocking list as well, as a named
        /// list. The upload needs at least one address in the query or one blocking-list entry.
        /// </summary>
        public void ExecDataCompare()
        {
            if (!CheckUserInfo())
                return;

            Cobra.Common.ParkedQueries.Interfaces.IQueryController iQC = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.ParkedQueries.Interfaces.IQueryController>();
            int iAdrCount = iQC.GetQueryAddressCount();
            int iSpr = 0;
            // Before version 19 the blocking list is never counted, so iSpr stays 0 and only the
            // address count decides.
            if (OSLib.CobraVersion >= 19)
                iSpr = OSLib.GetAnzBlacklist();
            if (iAdrCount > 0 || iSpr > 0)
            {
                Cursor.Current = Cursors.WaitCursor;
                cExp = new FormOSDataExport();
                cExp.OSLib = OSLib;
                DialogResult dlgResult = cExp.ShowDialog();
                // OK and Yes both start the upload; any other result closes without uploading.
                if (dlgResult == DialogResult.OK || dlgResult == DialogResult.Yes)
                {
                    Cursor.Current = Cursors.WaitCursor;
                    int iUpload = OSLib.SetUpload(cExp.ListName, cExp.GetOSSettings, cExp.ListType);
                    System.Windows.Forms.Cursor.Current = Cursors.Default;
                    // A return of 1 means the list name is already taken; every other value is
                    // reported as success.
                    if (iUpload == 1)
                        MessageBox.Show("Der Name der Eigenliste ist im OptiServer bereits vergeben!\nBitte führen sie den Abgleich mit einem anderen Namen erneut durch!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                    {
                        // A ListType of "Eigen" gets the own-list message; any other value gets
                        // the blocking-list message.
                        if (cExp.ListType == "Eigen")
                            MessageBox.Show("Die cobra-Eigenliste wurde erfolgreich im OptiServer abgeglichen und steht nun dort zur Verfügung!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        else
                            MessageBox.Show("Die cobra-Sperrliste wurde erfolgreich im OptiServer abgeglichen und steht nun dort zur Verfügung!", "OptiServer - Firmendaten für cobra - Sperrliste abgleichen", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            else
            {
                if (OSLib.CobraVersion >= 19)
                    MessageBox.Show("Es befinden sich aktuell keine Adressen in der Recherche bzw. in der cobra-Sperrliste!", "OptiServer - Firmendaten für cobra - Eigenliste/Sperrliste abgleichen");
                else
                    MessageBox.Show("Es befinden sich aktuell keine Adressen in der Recherche!", "OptiServer - Firmendaten für cobra - Eigenliste abgleichen");
            }
        }
        /// <summary>
        /// Opens the import window next to the ribbon, or reuses it if it is still open.
        /// </summary>
        public void ExecDataImport()
        {
            if (!CheckUserInfo())
                return;
                Cursor.Current = Cursors.WaitCursor;
            // A window that was closed no longer has a handle, so a new form is created instead of
            // reusing the old object.
            if (cOSDataImport == null || !cOSDataImport.IsHandleCreated)
            {
                cOSDataImport = new FormOSDataImport();
                cOSDataImport.OSLib = OSLib;
                cOSDataImport.ExportID = sExportID;
                cOSDataImport.WindowState = FormWindowState.Normal;
                // The form takes the main form's width and is placed below the ribbon area. For
                // example, a 1200×900 main form at Top 50 gives a 1200×720 window at Top 204.
                cOSDataImport.Width = Cobra.Common.CobraMain.MainForm.Width;
                cOSDataImport.Height = Cobra.Common.CobraMain.MainForm.Height - 180;
                cOSDataImport.Top = Cobra.Common.CobraMain.MainForm.Top + 154;
                cOSDataImport.Left = Cobra.Common.CobraMain.MainForm.Left;
                cOSDataImport.Show();
                sExportID = "";
            }
            else
            {
                cOSDataImport.BringToFront();
            }
        }
        /// <summary>
        /// Wraps a name in square brackets and doubles any ']' inside it, so "a]b" becomes "[a]]b]"
        /// and null becomes "[]".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }
        /// <summary>
        /// Merges the rows of dtOSB into OptiServerChange through a temporary table. It then
        /// returns, through the ref parameters, the counts and ID lists of addresses whose
        /// CobraOSID column matches a stored entry.
        /// </summary>
        void InsertOptiBlocks(System.Data.DataTable dtOSB, ref System.Data.DataTable dtALL, ref System.Data.DataTable dtNEW, ref int CountALL, ref int CountNEW)
        {
            string connectionString = Cobra.Common.CobraMain.UnitOfWorkProvider.DefaultUnitOfWork.SQLConnectionString;
            using (System.Data.SqlClient.SqlConnection srcConn = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                srcConn.Open();
                using (System.Data.SqlClient.SqlBulkCopy bulkcopy = new System.Data.SqlClient.SqlBulkCopy(srcConn))
                {
                    // Created only if it is missing; rows in this table persist across runs and
                    // carry their osc_check flag between them.
                    System.Data.SqlClient.SqlCommand command = new System.Data.SqlClient.SqlCommand(@"if not exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'OptiServerChange' AND TABLE_SCHEMA = 'dbo') 
                           CREATE TABLE[dbo].[OptiServerChange] ( 
                           [osc_osid][int] NOT NULL PRIMARY KEY, 
                           [osc_change][nvarchar](255) NOT NULL,
                           [osc_check][int] NOT NULL,
                           [osc_create_date][date] NOT NULL
                           ) ON[PRIMARY]", srcConn);

                    command.ExecuteNonQuery();

                    // The temporary table is dropped and recreated on every call, so it holds only
                    // the rows of this call.
                    command.CommandText = @"if exists(select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'OptiServerChangeTemp' AND TABLE_SCHEMA = 'dbo') drop table dbo.OptiServerChangeTemp";
                    command.ExecuteNonQuery();

                    command.CommandText = @"CREATE TABLE[dbo].[OptiServerChangeTemp] ( 
                                        [osc_osid][int] NULL, 
                                        [osc_change][nvarchar](255) NULL,
                                        [osc_check][int] NULL,
                                        [osc_create_date][date] NULL) ON[PRIMARY]";
                    command.ExecuteNonQuery();

                    // Without column mappings, columns are copied by position, so dtOSB must list
                    // osid, change, check and create date in that order.
                    bulkcopy.DestinationTableName = "dbo.OptiServerChangeTemp";
                    try
                    {
                        bulkcopy.WriteToServer(dtOSB);
                        // Only osids not already stored are inserted, so existing rows keep their
                        // osc_check value. A duplicate new osid inside dtOSB violates the primary
                        // key and lands in the catch block.
                        command.CommandText = @"INSERT INTO [dbo].[OptiServerChange]
                                            SELECT a.* from [dbo].[OptiServerChangeTemp] a
                                            LEFT OUTER JOIN [dbo].[OptiServerChange] b on a.osc_osid = b.osc_osid
                                            where b.osc_osid is null";
                        command.ExecuteNonQuery();

                        // Counts distinct osids that match at least one address. If osid 5 matches
                        // addresses 10 and 11, the count is 1, while dtALL below receives two
                        // rows.
                        command.CommandText = @"select count(*) from (SELECT distinct a.osc_osid from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + ") x";
                        CountALL = (int)command.ExecuteScalar();

                        command.CommandText = @"select count(*) from (SELECT distinct a.osc_osid from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + " where a.osc_check = 0) x";
                        CountNEW = (int)command.ExecuteScalar();

                        // These ID lists are not made distinct, so each matching address
                        // contributes one row.
                        command.CommandText = @"SELECT b.ID from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + " where a.osc_check = 0";
                        System.Data.SqlClient.SqlDataAdapter sda = new System.Data.SqlClient.SqlDataAdapter(command);
                        sda.Fill(dtNEW);

                        command.CommandText = @"SELECT b.ID from [dbo].[OptiServerChange] a
                                            INNER JOIN [dbo].[ADDRESSES] b on a.osc_osid = b." + QuoteIdentifier(OSLib.CobraOSID) + "";
                        sda = new System.Data.SqlClient.SqlDataAdapter(command);
                        sda.Fill(dtALL);
                    }
                    catch (Exception e)
                    {
                        // CountALL -1 keeps ExecBlacklist from reporting that there are none.
                        CountALL = -1;
                        MessageBox.Show("Fehler bei der Recherche der Werbeverweigerer!\n" + e.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Reloads the activation state when ExportTimer elapses; this runs on a timer thread, not
        /// the UI thread.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            GetOSActivation();
        }
        /// <summary>
        /// Asks the service for the user info. On failure, it clears the token, rewrites the
        /// license file with the key alone and reloads, which hides the data commands. It then
        /// returns false, so the calling command stops.
        /// </summary>
        private bool CheckUserInfo()
        {
            if (OSLib.GetUserInfo() == null)
            {
                OSLib.ApiToken = "";
                SetOSActivation(0);
                GetOSActivation();
                return false;
            }
            else
                return true;
        }
        /// <summary>
        /// Waits until a database is open, a ribbon context exists and the ADDRESSES data source is
        /// available. Then it stops the timer and sets the CobraOSID mapping if that is still
        /// empty.
        /// </summary>
        private void OnBlockTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (Cobra.Common.CobraMain.CobraStatusInfo.DatabaseOpen)
            {
                Cobra.Common.Commands.Interfaces.IRibbonContextController iContext = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.Commands.Interfaces.IRibbonContextController>();
                if (iContext.Current != null)
                {
                    Cobra.Common.GridControls.Interfaces.IGridController iGC = Cobra.Common.CobraMain.Container.ResolveType<Cobra.Common.GridControls.Interfaces.IGridController>();
                    Cobra.Common.GridControls.Classes.DataSourceInfo iDSI = iGC.GetDefaultDataSourceInfo("ADDRESSES");
                    if (iDSI != null)
                    {
                        BlockTimer.Enabled = false;
                        if (string.IsNullOrEmpty(OSLib.CobraOSID))
                            OSLib.SetCobraOSIDMapping();
                    }
                }
            }
        }
        /// <summary>
        /// Builds a small modal prompt with one text box; value supplies the initial text and
        /// receives the edited text.
        /// </summary>
        public static DialogResult InputBox(string title, string promptText, ref string value)
        {
            Form form = new Form();
            Label label = new Label();
            TextBox textBox = new TextBox();
            Button buttonOk = new Button();
            Button buttonCancel = new Button();

            form.Text = title;
            label.Text = promptText;
            textBox.Text = value;

            buttonOk.Text = "OK";
            buttonCancel.Text = "Cancel";
            buttonOk.DialogResult = DialogResult.OK;
            buttonCancel.DialogResult = DialogResult.Cancel;

            label.SetBounds(9, 20, 372, 13);
            textBox.SetBounds(12, 36, 372, 20);
            buttonOk.SetBounds(228, 72, 75, 23);
            buttonCancel.SetBounds(309, 72, 75, 23);

            label.AutoSize = true;
            textBox.Anchor = textBox.Anchor | AnchorStyles.Right;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            form.ClientSize = new Size(396, 107);
            form.Controls.AddRange(new Control[] { label, textBox, buttonOk, buttonCancel });
            // The width grows with the label: a label ending at x = 450 gives a client width of
            // 460, while a shorter label keeps the 300 minimum.
            form.ClientSize = new Size(Math.Max(300, label.Right + 10), form.ClientSize.Height);
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.MinimizeBox = false;
            form.MaximizeBox = false;
            form.AcceptButton = buttonOk;
            form.CancelButton = buttonCancel;

            DialogResult dialogResult = form.ShowDialog();
            // The text is copied back for every dialog result, so callers must check the returned
            // DialogResult before using value.
            value = textBox.Text;
            return dialogResult;
        }
    }
}
