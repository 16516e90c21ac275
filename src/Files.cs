/*
 * Maps paths from the running web request, downloads documents into per-customer folders under
 * JobDocuments, and appends tab-separated logs under JobRequests. A download runs through
 * DownloadItemDoc, GetDownloadtoPath and TargetDir, which creates the folder, then DownloadFile
 * picks a name and GetUniqueFullPathToSave keeps it from overwriting an existing file. Most file
 * methods print exceptions to the console and report failure as "" or false instead of throwing.
 * ItmSerRow pairs an item row with its service row and derives sizes, colour and sides from the
 * item note.
 */
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Net;
using System.Data;
using System.Web.UI;
using Newtonsoft.Json;

/// <summary>
/// Holds one item row with one service row plus quantities, times, costs and size strings. The
/// string fields start empty so ParsePaperNote can compare them with "" to choose fallbacks.
/// </summary>
public class ItmSerRow
{
    public DataSets.ItemsRow itm;
    public DataSets.ServicesRow ser;
    public int m_nSerQty;
    public int m_nRunQty;
    public int m_nSetTime;
    public int m_nRunTime;
    public int m_nSetCost;
    public int m_nSetPrice;
    public int m_nRunCost;
    public int m_nRunPrice;
    public int m_nLift;               // from Samples for Packing List
    public double m_dUnitsHr;         // from Samples for Packing List
    public string m_sSerSz = "";
    public string m_sRunSz = "";
    public string m_sFinSz = "";
    public string m_sColor = "";
    public string m_sSide1 = "";
    public string m_sSide2 = "";

    /// <summary>
    /// Splits the item note at " • " into a details half and a sides half, splits those at " · "
    /// and reads the parts by position, then fills empty sizes from the service size.
    /// </summary>
    public void ParsePaperNote()
    {
        string SPACE_SEP1 = " · ";
        string SPACE_SEP2 = " • ";
        // The array lengths set how many parts are read: two halves, three details and two sides,
        // each starting as "".
        string[] aSides = { "", "" };
        string[] aDetails = { "", "", "" };
        string[] aMultiSideDetails = { "", "" };

        // Without a note, colour, run, finish and side fields keep their current values, which are
        // empty on a new object.
        if (!itm.IsNoteNull())
        {
            // Extract item user note
            Functions.ToArray(itm.Note, SPACE_SEP2, aSides);
            Functions.ToArray(aSides[0], SPACE_SEP1, aDetails);
            m_sColor = aDetails[0];
            m_sRunSz = aDetails[1];
            m_sFinSz = aDetails[2];
            // trim each
            m_sRunSz = m_sRunSz.Trim();
            m_sFinSz = m_sFinSz.Trim();

            // Multi Side Details
            Functions.ToArray(aSides[1], SPACE_SEP1, aMultiSideDetails);
            m_sSide1 = aMultiSideDetails[0];
            m_sSide2 = aMultiSideDetails[1];
        }

        if (!ser.IsSizeNull())
        {
            // Extract job size (in some cases this is all that's needed)
            m_sSerSz = ser.Size;
            m_sSerSz = m_sSerSz.Trim();
        }

        // Use only job size for all cases of Qty Type
        if (m_sSerSz == "")
        {
            m_sSerSz = m_sRunSz;
        }
        // Envelopes ignore the note's run and finish sizes: all three sizes become the job size
        // and the fallbacks below are skipped.
        if (ItemPrice.IsEnvelope(ser.CatNo))
        {
            m_sRunSz = m_sFinSz = m_sSerSz;
            return;
        }

        //apply to (all colors = same size) unless user entered specific sizes
        if (m_sRunSz == "")
        {
            m_sRunSz = m_sSerSz;
        }
        if (m_sFinSz == "")
        {
            m_sFinSz = m_sRunSz;
        }
    }

    /// <summary>
    ///  Get item weight
    /// </summary>
    /// <param name="nItemID"></param>
    /// <returns></returns>
    public double GetItemWeight(int nItemID)
    {
        // Returns 0.0 when no item row is found. Otherwise it reads every Items and Services join
        // row with the same job, item and sub number and, for catalogue numbers strictly between
        // 100 and 200, derives a pound figure and a per-ream figure by table index.
        DataBase DB = new DataBase();
        double dWeight = 0.0;

        DataSets.ItemsRow item = DB.GetItemRow(nItemID);
        if (item == null)
        {
            return dWeight;
        }
        string sql = string.Format(@"SELECT Items.SerNo, Services.CatNo, Services.Name, Services.[Size], Services.Colors, Items.Note, Items.Out, Items.Up, Items.ChargeQty, Items.Width, Items.Height, Items.Sheets FROM Items INNER JOIN Services ON Items.SerNo = Services.SerNo WHERE Items.JobID={0} AND Items.ItemNo={1} AND Items.SubNo={2} ORDER BY Items.SerNo", item.JobID, item.ItemNo, item.SubNo);
        DataTable dt = DB.GetDataTable(sql, "dataset");
        for (int i = 0; i < dt.Rows.Count; i++)
        {
            DataRow row = dt.Rows[i];
            int nSerNo = Functions.GetCellI(row, "SerNo");
            int nCatNo = Functions.GetCellI(row, "CatNo");
            int nQty = Functions.GetCellI(row, "ChargeQty");
            if (nSerNo != 0 && nCatNo > 100 && nCatNo < 200)
            {
                string sName = Functions.GetCellT(row, "Name");
                string sPaperSz = Functions.GetCellT(row, "Size");
                string sNote = Functions.GetCellT(row, "Note");
                // Clamped so that a zero or negative colour count counts as one.
                int nColors = Math.Max(1, Functions.GetCellI(row, "Colors"));

                Functions.ToArrayList(Functions.GetLeft(sNote, " • ", false), " · ", 3);
                Functions.ToArrayList(Functions.GetRight(sNote, " • ", false), " • ", 2);

                int nLbs = 0;
                // Catalogue numbers 101 to 112 map to indexes 0 to 11 of the two tables below.
                // Example: CatNo 104 gives index 3.
                int nPaper = nCatNo - 101;
                int[] aCost = { 20, 60, 67, 110, 20, 20, 60, 60, 60, 65, 60, 65 };                   //  /m sheets
                int[] aLbs = { 374, 950, 641, 778, 374, 374, 500, 500, 950, 950, 520, 520 };          //  /Ream
                                                                                                     //  { 20NCR, 30, 32NCR, 60, 17Glossy, 20Glossy, 24, 28, 40, 47, 60, 65 }
                                                                                                     //  { 20NCR, 20, 20, 30, 17, 17, 20, 32, 32, 47, 30, 34 } // Sappi
                if (ItemPrice.IsNCR(nCatNo))
                {
                    nLbs = 20;
                }
                else if (ItemPrice.IsEnvelope(nCatNo))
                {
                    nLbs = 40;
                    nPaper = 0;
                }
                else
                {
                    // The name is tried first and the note second. For CatNo 112 a result under 30
                    // is scaled by 8.8 and truncated, so 20 becomes 176.
                    nLbs = Functions.ToIntFromTo(sName, 0, 5); // parse first (3-character after ' ')
                    if (nLbs < 1)
                    {
                        nLbs = Functions.ToIntFromTo(sNote, 0, 5); // Try extract weight from Note info.if none in name?
                    }
                    if (nCatNo == 112 && nLbs < 30) // if kraft grams, convert to lbs
                    {
                        nLbs = (int)(nLbs * 8.8);
                    }
                }

                // Keeps the table lookups in range: catalogue number 113 or above gives an index
                // of 12 or more, which falls back to index 1.
                if (nPaper < 0 || nPaper >= aCost.Length)
                {
                    nPaper = 1;
                }

                // When neither the name nor the note yields a value, the entry at the same index
                // of aCost is used instead.
                if (nLbs < 1)
                {
                    nLbs = aCost[nPaper];
                }
                int nLbsRm = aLbs[nPaper];
            }
        }
        return dWeight;
    } //GetItemWeight
} // class ItmSerRow

public class Files
{
    public static string MappedPath(string sPath)
    {
        // Both helpers read HttpContext.Current, so they only work while a request is running.
        // JobRequestPath, JobDocumentPath, TargetDir and the log writers depend on them and need
        // the same context.
        HttpContext context = HttpContext.Current;
        return context.Server.MapPath(sPath);
    }

    public static string EncodeUrl(string sPath)
    {
        HttpContext context = HttpContext.Current;
        return context.Server.UrlEncode(sPath);
    }

    public static string JobRequestPath()
    {
        return MappedPath("~/JobRequests");
    }

    public static string JobDocumentPath()
    {
        return MappedPath("~/JobDocuments");
    }

    // Return: Directory to save specified in Path.SpecialFolder, if none - default directory to save without folder and Auto create
    public static string TargetDir(string sSpecialFolderName)
    {
        // Creates the subfolder under JobDocuments when it is missing and returns "" only when
        // that creation fails. An empty name gives the JobDocuments folder itself.
        string sDownloadToPath = Path.Combine(JobDocumentPath(), sSpecialFolderName);
        if (!DirectoryExists(ref sDownloadToPath))
            return "";
        return sDownloadToPath;
    }

    // Return: Unique File Name in TargetDir(sSpecialFolderName)
    public static string GetUniqueFullPath(string sSpecialFolderName, string sFileName)
    {
        string sTargetDir = TargetDir(sSpecialFolderName);
        if (sTargetDir == "" || sFileName == "")
            return "";
        // The extension is lowercased. The first candidate has no number and later ones start at
        // 2, appended directly to the name. Example: report.JDF, with report.jdf and report2.jdf
        // already present, yields report3.jdf.
        string sFileNameNoExt = Path.GetFileNameWithoutExtension(sFileName);
        string sFileExt = Path.GetExtension(sFileName).ToLower(); // jdf, jmf
        string sUniquePath = string.Format("{0}\\{1}{2}", sTargetDir, sFileNameNoExt, sFileExt);
        int nIndex = 1;
        while (File.Exists(sUniquePath))
        {
            ++nIndex;
            sUniquePath = string.Format("{0}\\{1}{2}{3}", sTargetDir, sFileNameNoExt, nIndex, sFileExt);
        }
        return sUniquePath;
    }

    /// <summary>
    /// Returns true if the directory exists or was just created. With bCreate false it only checks,
    /// and a creation error is printed and returns false.
    /// </summary>
    public static bool DirectoryExists(ref string sDir, bool bCreate = true)
    {
        if (Directory.Exists(sDir))
        {
            return true;
        }
        else if (bCreate)
        {
            try
            {
                Directory.CreateDirectory(sDir);
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        return false;
    }

    // Return: if file exists
    public static bool FileExists(string sPath, bool bRelPath = false)
    {
        // An app-relative path is mapped first, which needs a running request.
        if (bRelPath)
        {
            return File.Exists(MappedPath(sPath));
        }
        return File.Exists(sPath);
    }

    // Return: Download file full path for sSaveAs
    public static string GetUniqueFullPathToSave(string sSaveAs)
    {
        // A name that does not exist is returned unchanged. Otherwise " (n)" is inserted before
        // the extension, with n starting at 2. Example: a.pdf, with a.pdf and "a (2).pdf" present,
        // gives "a (3).pdf".
        if (File.Exists(sSaveAs))
        {
            string sDir = Path.GetDirectoryName(sSaveAs);
            string sFileName = Path.GetFileNameWithoutExtension(sSaveAs);
            string sExt = Path.GetExtension(sSaveAs).Replace(".", "");
            int nIndex = 1;
            while (File.Exists(sSaveAs))
            {
                ++nIndex;
                sSaveAs = string.Format("{0}\\{1} ({2}).{3}", sDir, sFileName, nIndex, sExt);
            }
        }
        return sSaveAs;
    }

    public static bool DeleteFile(string sFullPath)
    {
        // Returns true when the file is deleted or never existed, and false only when deletion
        // throws.
        if (File.Exists(sFullPath))
        {
            try
            {
                File.Delete(sFullPath);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }
        return true;
    }

    public static string GetDownloadtoPath(int nCusNo = 0)
    {
        // Builds the customer folder under JobDocuments. Example: nCusNo 42 gives JobDocuments\42,
        // and DownloadFile creates that folder if needed.
        string sDownloadtoPath = Files.TargetDir("");
        sDownloadtoPath = sDownloadtoPath + "\\" + nCusNo;
        return sDownloadtoPath;
    }

    /// <summary>
    /// Downloading the item from URL (JDF file) and put path in Samples.Misc field
    /// </summary>
    /// <param name="nItemID"></param>
    /// <param name="sDownloadFrom"></param>
    public static void DownloadItemDoc(int nItemID, string sDownloadFrom,int nCusNo)
    {
        DataBase DB = new DataBase();
        // Does nothing for item id 0. Otherwise it stores the returned path in Samples, and that
        // path is "" when the download failed.
        if (nItemID != 0)
        {
            string sDownloadtoPath = Files.GetDownloadtoPath(nCusNo);
            String sPath = DownloadFile(sDownloadFrom, sDownloadtoPath);
            DB.InsertToSamples(nItemID, sPath);
        }
    }

    /// <summary>
    /// Performs the same download without the database write. It returns the saved full path, or ""
    /// for a null or empty URL or a failed download.
    /// </summary>
    public static string DownloadItemDoc(string sDownloadFrom, int nCusNo)
    {
        if (!String.IsNullOrEmpty(sDownloadFrom))
        {
            string sDownloadtoPath = Files.GetDownloadtoPath(nCusNo);
            return DownloadFile(sDownloadFrom, sDownloadtoPath);
        }
        return "";
    }
 
    public static string DownloadFile(string sURL, string sDownloadtoPath)
    {
        // The URL is decoded before parsing, and a result that is not an absolute URI makes new
        // Uri throw before either try block.
        sURL = HttpUtility.UrlDecode(sURL);
        string sSaveAs = "";
        Uri UrlWebDownload = new Uri(sURL);
        string sPath = UrlWebDownload.AbsolutePath; // has /017/10-196-2.jdf
        sSaveAs = System.IO.Path.GetFileName(sPath); // 10-196-2.jdf
        if (sSaveAs != "")
        {
            try
            {
                // ServicePointManager is static, so this sets the protocols for the whole process
                // on each call.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // The name comes from the last path segment. A "file" query value replaces it, and
                // a CartItemID given without "file" gives CartItemID plus ".zip". Example:
                // ?CartItemID=77 saves as 77.zip.
                var query = HttpUtility.ParseQueryString(UrlWebDownload.Query);
                string fileName = query["file"];
                if (!string.IsNullOrEmpty(fileName))
                    sSaveAs = fileName;
                string CartItemID = query["CartItemID"];
                if (!string.IsNullOrEmpty(CartItemID) && string.IsNullOrEmpty(fileName))
                    sSaveAs = CartItemID + ".zip";

                if (Files.DirectoryExists(ref sDownloadtoPath))
                {
                    using WebClient webClient = new WebClient();
                    if (UrlWebDownload.Scheme == Uri.UriSchemeFtp)
                    {
                        webClient.Credentials = new NetworkCredential("anonymous", "janeDoe@contoso.com");
                    }
                    try
                    {
                        // Path.GetFileName strips folders from the chosen name. The comparison
                        // below, which ignores case, returns "" unless the resolved file's
                        // directory equals the download folder.
                        string sFullPath = Path.Combine(sDownloadtoPath, Path.GetFileName(sSaveAs)); // *.jdf, *.pdf, *.zip
                        string sTargetDir = Path.GetFullPath(sDownloadtoPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(sFullPath)), sTargetDir, StringComparison.OrdinalIgnoreCase))
                        {
                            return "";
                        }
                        // Picks a free name so an existing file is kept. A failed download is
                        // printed and the method returns "".
                        sFullPath = Files.GetUniqueFullPathToSave(sFullPath);      // check if exists
                        webClient.DownloadFile(UrlWebDownload, sFullPath);
                        return sFullPath;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        return "";
    }

    public static void DownloadFileFTP(string sURL, string sDownloadtoPath)
    {
        // Fetches the file over FTP with an anonymous login and prints its text and the server
        // status to the console.
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create(sURL);
        request.Method = WebRequestMethods.Ftp.DownloadFile;

        request.Credentials = new NetworkCredential("anonymous", "janeDoe@contoso.com");

        using FtpWebResponse response = (FtpWebResponse)request.GetResponse();
        Stream responseStream = response.GetResponseStream();
        using StreamReader reader = new StreamReader(responseStream);

        // Show content of file for test only
        Console.WriteLine(reader.ReadToEnd());

        Console.WriteLine("Download Complete, status {0}", response.StatusDescription);

        reader.Close();
        response.Close();
    }

    /// <summary>
    /// Caller can also send detail info to log such as submitted xml or something
    /// </summary>
    public static void WriteReqLog(string sLogInfo, HttpRequest request)
    {
        try
        {
            // Appends one tab-separated line to _requests2.log: timestamp, caller text, then the
            // referrer and path from GetRequestInfo. The header row is written only when the file
            // is first created, and errors are printed, not thrown.
            string sReferInfo = GetRequestInfo(request);
            string sFullPath = Path.Combine(JobRequestPath(), "_requests2.log");
            if (!File.Exists(sFullPath)) {
                using (StreamWriter sw = File.CreateText(sFullPath))
                {
                    sw.WriteLine("Time\tNew\tBuyerEmail\tSenderDomain\tSenderID\tFromDomain\tFromID\tToDomain\tToID\tFromURL\tToURL");
                }
            }
            using (StreamWriter sw = File.AppendText(sFullPath))
            {
                sw.WriteLine(string.Format("{0}\t{1}\t{2}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), sLogInfo, sReferInfo));
            }            
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
    }

    public static void WritePayPalLog(string sLogInfo)
    {
        try
        {
            // Writes the caller's line as is, so its fields must already be tab-separated in
            // header order.
            String sFullPath = Path.Combine(JobRequestPath(), "_PayPalRequests.log");
            if (!File.Exists(sFullPath))
            {
                using (StreamWriter sw = File.CreateText(sFullPath))
                {
                    sw.WriteLine("Time\tSenderID\tInvoiceID\tPaidAmount");
                }
            }
            using (StreamWriter sw = File.AppendText(sFullPath))
            {
                sw.WriteLine(sLogInfo);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
    }

    public static void WritePayPalLogJson(string sLogInfo)
    {
        try
        {
            // Appends raw text with no header row or timestamp.
            String sFullPath = Path.Combine(JobRequestPath(), "_PayPalRequestsDebug.log");
            using (StreamWriter sw = File.AppendText(sFullPath))
            {
                sw.WriteLine(sLogInfo);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
    }

    public static void WriteErrorLog(string sLogInfo, string logpath)
    {
        try
        {
            // Writes one file per day to Logs\<logpath>\<logpath>-yyyy-MM-dd.txt. Before
            // appending, files beyond the 30 most recently written are deleted, so a new day's
            // file is created only after pruning and the folder can briefly hold 31.
            string sFullPath = Path.Combine(JobRequestPath() + "\\Logs\\" + logpath, logpath + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            string sDir = JobRequestPath() + "\\Logs\\" + logpath;
            Directory.CreateDirectory(sDir);
            DirectoryInfo DirInfo = new DirectoryInfo(sDir);
            var files = DirInfo.GetFiles()   // Getting log files
                .OrderByDescending(x => x.LastWriteTime)  // Sorting
                .Skip(30);                                 // Keeping latest 30
            foreach (var file in files)
                file.Delete();

            using (StreamWriter sw = File.AppendText(sFullPath))
            {
                sw.WriteLine(sLogInfo);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.ToString());
        }
    }

    public static string GetRequestInfo(HttpRequest request)
    {
        // Returns the HTML-encoded referrer URL and request path separated by a tab, fixed text
        // when there is no referrer, or the exception text if reading the request fails.
        try
        {
            if (request.UrlReferrer != null)
            {
                Uri uri = request.UrlReferrer;
                return string.Format("{0}\t{1}", HttpUtility.HtmlEncode(uri.AbsoluteUri), HttpUtility.HtmlEncode(request.Path));
            }
            else
            {
                return "URL Refferal NULL";
            }
        }
        catch (Exception e)
        {
            return e.ToString();
        }
    }

    public static void ReadLog(StreamReader file)
    {
        // Prints every line of log.txt in JobRequests to the console.
        using (StreamReader logReader = File.OpenText(JobRequestPath() + "\\log.txt"))
        {
            string line;
            while ((line = logReader.ReadLine()) != null)
            {
                Console.WriteLine(line);
            }
            logReader.Close();
        }
    }
}
