/*
 * Installs a TDL add-on into a user-chosen Tally folder and switches it on in tally.ini. Main
 * waits until no tally process runs and asks for confirmation. It picks a .tcp file and helper exe
 * from the first argument: e-way bill by default, XLS for Excel export, EInv for e-invoice. It
 * copies them, with overwrite, from this program's folder into the folder of the selected
 * tally.exe. It then moves the TDL-related lines of tally.ini to the end, makes sure User TDL is
 * Yes and the add-on has a TDL= line, and rewrites the file. The small static classes only supply
 * the fixed file names that Main joins to Application.StartupPath.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace Ewaybilltally
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {          
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string tallypath = "";
            string gstr1filename = "GSTR1.xls";
            string gstr2filename = "GSTR2.xls";
            string einvoicefilename = getTdlfilename.getTdlfilenameEInvoice();            
            string excelfilename = getTdlfilenameXLS.getTdlfilenameXLSop();
            string tdlfilename = getTdlfilename.getTdlfilenameEwayBill();
            string ewayfilenameonlineexe = getOnlineExepath.getOnlineExepathEway();
            string einvoicefilenameonlineexe = getOnlineExepath.getQRCodeExePath();
            bool xlsop = false;
            
            // Loops as long as any process named "tally" is running, because the files below are
            // overwritten and tally.ini is rewritten. Retry waits two seconds and checks again.
            // Cancel returns before anything is touched.
            while (Process.GetProcessesByName("tally").Length>0)
            {
                DialogResult i = MessageBox.Show("Plase close tally and click retry", "RenlarelGst", System.Windows.Forms.MessageBoxButtons.RetryCancel);
                if(i==DialogResult.Retry)
                {
                    System.Threading.Thread.Sleep(2000);
                }
                else
                {
                    return;
                }
            }

            // Cancel here quits with no files changed. Only OK goes on to the folder selection.
            DialogResult res = MessageBox.Show("If you have Tally ERP9 version or above, select \"OK\" and select the location of \"Tally.exe\"" + Environment.NewLine + Environment.NewLine +
                                               "Otherwise click \"Cancel\".", "RenlarelGST", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            string destpath = "";
            if (res == DialogResult.Cancel)
            {
                Application.Exit();
                return;
            }
            
            string tdlfilepath = Application.StartupPath + "\\" + tdlfilename; 
            string onlineexepath = Application.StartupPath + "\\" + ewayfilenameonlineexe;
            string excelsourcepath = Application.StartupPath + "\\Excel\\" + gstr1filename;
            string excelsourcepath2 = Application.StartupPath + "\\Excel\\" + gstr2filename;
            
            xlsop = false;            
            // Only args[0] is read, trimmed and compared without case: "ewaybill", "xls" or
            // "einv". No argument or any other value keeps the e-way bill defaults set just above.
            if (args.Length != 0)
            {
                if (args[0].Trim().ToLower() == "ewaybill".ToLower())
                {
                    tdlfilepath = Application.StartupPath + "\\" + tdlfilename;
                    onlineexepath = Application.StartupPath + "\\" + ewayfilenameonlineexe;                    
                    xlsop = false;
                }
                if (args[0].Trim().ToLower() == "XLS".ToLower())
                {                    
                    tdlfilename = excelfilename;
                    tdlfilepath = Application.StartupPath + "\\" + tdlfilename;
                    // Export to Excel installs no helper exe. An empty onlineexepath skips the copy
                    // below.
                    onlineexepath = "";                    
                    xlsop = true;
                }
                if (args[0].Trim().ToLower() == "EInv".ToLower())
                {                    
                    tdlfilename = einvoicefilename;
                    tdlfilepath = Application.StartupPath + "\\" + tdlfilename;
                    onlineexepath = Application.StartupPath + "\\" + einvoicefilenameonlineexe;                                        
                    xlsop = false;
                }
            }
            OpenFileDialog fd = new OpenFileDialog();
            fd.Title = "Select Tally.exe ";
            // The dialog result is not checked. Cancelling leaves FileName empty, so the whole
            // install is skipped and the program exits.
            fd.ShowDialog();
            if (fd.FileName.Trim() != "")
            {
                // Only the folder of the chosen file matters. The install goes ahead only when
                // that folder holds both tally.ini and tally.exe.
                tallypath = System.IO.Path.GetDirectoryName(fd.FileName);
                string tallyiniFileName = System.IO.Path.Combine(tallypath, "tally.ini");
                string tallyExe = System.IO.Path.Combine(tallypath, "tally.exe");
                if (System.IO.File.Exists(tallyiniFileName) && System.IO.File.Exists(tallyExe))
                {
                    if (args.Length != 0 && args[0].Trim().ToLower() == "EInv".ToLower())
                    {
                        // In e-invoice mode the .tcp name depends on tally.exe's file version.
                        // When it equals the string tested here, the alternative e-invoice file
                        // name is used. In either case the path is rebuilt so the copy and the
                        // TDL= line below use the chosen name.
                        var fileVersion = FileVersionInfo.GetVersionInfo(tallyExe).FileVersion;
                        if (fileVersion == "1.1.3.0")
                        {
                            einvoicefilename = "eInvoice_Tdl 3.0.tcp";
                        }
                        tdlfilename = einvoicefilename;
                        tdlfilepath = Application.StartupPath + "\\" + tdlfilename;
                    }
                    // If the .tcp file is missing next to this program, nothing is copied.
                    // tally.ini is still given a TDL= line for that name further down.
                    if (System.IO.File.Exists(tdlfilepath))
                    {
                        destpath = Path.Combine(tallypath, tdlfilename);
                        System.IO.File.Copy(tdlfilepath, destpath, true);

                        // Copies the helper for the current mode, co_einv.exe for EInv and the
                        // e-way exe otherwise. The name is kept and the file is overwritten.
                        if (!string.IsNullOrEmpty(onlineexepath) && System.IO.File.Exists(onlineexepath))
                        {
                            System.IO.File.Copy(onlineexepath, System.IO.Path.Combine(tallypath, Path.GetFileName(onlineexepath)), true);
                        }
                        // This is reset to the e-way bill helper whichever mode is running. In
                        // e-invoice mode the check below can therefore also copy
                        // RenlarelGST_Online.exe if it sits next to this program.
                        onlineexepath = Path.Combine(Application.StartupPath, ewayfilenameonlineexe);
                    }
                    // In XLS mode onlineexepath starts empty, but it is reset above whenever the
                    // .tcp file exists. The xlsop check is what stops a helper exe from being
                    // copied for Excel export.
                    if (System.IO.File.Exists(onlineexepath) && xlsop == false)
                    {
                        destpath = Path.Combine(tallypath, Path.GetFileName(onlineexepath));
                        System.IO.File.Copy(onlineexepath, destpath, true);
                    }


                    // The two Excel workbooks are copied only in XLS mode and only when both exist
                    // under this program's Excel folder. They go to an Excel subfolder of the
                    // Tally folder, which is created if absent.
                    if (System.IO.File.Exists(excelsourcepath) && System.IO.File.Exists(excelsourcepath2))
                    {

                        if (xlsop == true)
                        {

                            destpath = Path.Combine(tallypath, "Excel");

                            if (!System.IO.Directory.Exists(destpath))
                            {
                                System.IO.Directory.CreateDirectory(destpath);
                            }

                            destpath = Path.Combine(destpath, gstr1filename);
                            System.IO.File.Copy(excelsourcepath, destpath, true);

                            destpath = Path.Combine(tallypath, "Excel\\" + gstr2filename);
                            System.IO.File.Copy(excelsourcepath2, destpath, true);

                        }

                    }
                    // Splits the ini into two groups. Lines naming TDL settings are joined with
                    // "~" as separators, and each keeps a trailing "~", so the later split ends in
                    // an empty item. All other lines are kept in order in initext.
                    string[] readText = File.ReadAllLines(tallyiniFileName);
                    int i = 0;
                    string initext = "";
                    string tdlLneItms = "";
                    for (i = 0; i < readText.Length; i++)
                    {
                        if (readText[i].Trim().ToLower().Contains("Specify list of TDL files".ToLower()) ||
                            readText[i].Trim().ToLower().Contains("TO STOP LOADING TDL FILES".ToLower()) ||
                            readText[i].Trim().ToLower().Contains("TDL=".ToLower()) ||
                            readText[i].Trim().ToLower().Contains("tdl =".ToLower()) ||
                            readText[i].Trim().ToLower().Contains("User TDL".ToLower()))
                        {
                            tdlLneItms = tdlLneItms + readText[i] + "~";

                        }
                        else
                        {
                            initext = initext + readText[i] + Environment.NewLine;
                        }
                    }

                    string[] arrtdlLneItms = tdlLneItms.Split('~');
                    bool UsrTdlexist = false;
                    bool tdlexist = false;
                    // A User TDL line other than a bare "User TDL=" sets UsrTdlexist. The add-on
                    // counts as listed when any collected line contains "TDL=" plus its file name,
                    // compared without case.
                    for (i = 0; i < arrtdlLneItms.Length; i++)
                    {
                        if (arrtdlLneItms[i].Trim().ToLower().Contains("User TDL".ToLower()) && arrtdlLneItms[i].Trim().ToLower() != "User TDL=".ToLower())
                        {
                            UsrTdlexist = true;
                            arrtdlLneItms[i] = "User TDL=Yes";
                        }
                        if (arrtdlLneItms[i].Trim().ToLower().Contains(("TDL=" + tdlfilename).ToLower()))
                        {
                            tdlexist = true;
                        }
                    }
                    // With no User TDL line, or only a bare one, the switch goes first and the
                    // collected TDL lines are kept after it, with this add-on unless listed.
                    if (UsrTdlexist == false)
                    {
                        tdlLneItms = "User TDL=Yes~" + string.Join("~", arrtdlLneItms.Where(l => l.Trim().ToLower() != "User TDL=".ToLower()));
                    }
                    if (tdlexist == false)
                    {
                        tdlLneItms = tdlLneItms.Replace("~", "\r\n");
                        tdlLneItms = tdlLneItms + "\r\nTDL=" + tdlfilename + "\r\n";
                    }
                    tdlLneItms = tdlLneItms.Replace("User TDL=No", "User TDL=Yes");
                    tdlLneItms = tdlLneItms.Replace("~", "\r\n");
                    // The TDL block always ends up after every other line, set off by a blank
                    // line, whatever its place in the original file.
                    initext = initext + "\r\n" + tdlLneItms + "\r\n";

                    // The file is deleted and then recreated by appending, so the result holds
                    // only initext. If the write fails, tally.ini is left missing.
                    if (System.IO.File.Exists(tallyiniFileName))
                    {
                        System.IO.File.Delete(tallyiniFileName);
                    }
                    StreamWriter sw = File.AppendText(tallyiniFileName);
                    sw.Write(initext);
                    sw.Close();

                    // An unrecognised argument leaves xlsop false but matches neither branch. The
                    // ini is still updated but no message is shown.
                    if (xlsop == false)
                    {
                        if (args.Length == 0 || args[0].Trim().ToLower() == "ewaybill".ToLower())
                        {
                            MessageBox.Show("RenlarelEWay bill option is enabled in Tally." + Environment.NewLine + " Please Restart Tally."
                            , "CalriMex Online", MessageBoxButtons.OK
                            , MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        }
                        else if (args[0].Trim().ToLower() == "EInv".ToLower())
                        {
                            MessageBox.Show("E-Invoice option is enabled in Tally." + Environment.NewLine + " Please Restart Tally."
                            , "CalriMex Online", MessageBoxButtons.OK
                            , MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Export to Excel is enabled in Tally." + Environment.NewLine + " Please Restart Tally."
                        , "CalriMex Online", MessageBoxButtons.OK
                        , MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    }
                }
                else
                {
                    // Shown when the selected folder lacks tally.ini or tally.exe. Nothing is
                    // copied or changed in that case.
                    MessageBox.Show("Please Enter Valid Tally folder path.", "RenlarelGST",
                                                  MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }

            Application.Exit();
        }
    }

    /// <summary>
    /// Returns the fixed .tcp name used for the XLS option. Main copies it from the startup folder
    /// and lists it in tally.ini.
    /// </summary>
    public static class getTdlfilenameXLS
    {
        public static string getTdlfilenameXLSop()
        {
            return "RenlarelGST_XLS.tcp";
        }
    }

    /// <summary>
    /// Supplies the e-way bill and the default e-invoice .tcp names. Main can replace the e-invoice
    /// name after checking the tally.exe version.
    /// </summary>
    public static class getTdlfilename
    {
        public static string getTdlfilenameEwayBill()
        {
            return "ewaybill.tcp";
        }
        public static string getTdlfilenameEInvoice()
        {
            return "eInvoice_Tdl.tcp";
        }
    }

    /// <summary>
    /// Supplies the helper exe names, the e-way one and co_einv.exe for e-invoice. They are copied
    /// under these same names into the Tally folder.
    /// </summary>
    public static class getOnlineExepath
    {
        public static string getOnlineExepathEway()
        {
            return "RenlarelGST_Online.exe";
        }
        public static string getQRCodeExePath()
        {
            return "co_einv.exe";
        }
    }
}
