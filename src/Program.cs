/*
 * Converts an input document into one HTML page by reading it with LibRiView.DocumentReader into a
 * DataSet. It parses the command-line switches, then empties or creates an "objects" folder beside
 * the output file and passes that folder to the reader. It renders the dtDocInfo rows as a summary
 * table, then one table per table named in dtSpecObjectTableList, taking headers from
 * dtSpecTypeValues. The page is written to disk, can be opened, and reader counts are printed.
 * Failures print a message and set exit code 1.
 */
using System;

namespace RIF2HTML
{
    class Program
    {
        static void Main(string[] args)
        {

            String strMessageHelp = "\nUSAGE: RIF2HTML -IF=InputFile -OF=OutputFile or Folder\\ [-info] [-open] \n\n";

            String strMessage = "\n\nRIF2HTML Version 0.91 (c) 2011 A. Sample\n" +
                                    "Licensed under the GPL version 3 or later.\n\n";

            // These are filled by the argument loop below, and a later switch of the same kind
            // overrides an earlier one.
            bool info = false;
            bool open = false;
            string strIf = null;
            string strOf = null;

            try
            {
                foreach (String s in args)
                {

                    // Switches match case-insensitively by prefix, and arguments matching none are
                    // ignored.
                    if (s.ToUpper().StartsWith("-IF="))
                    {
                        strIf = s.Substring(4);
                        // Only a leading ".\" is expanded against the current directory, so
                        // ".\a.rif" run from C:\w becomes C:\w\a.rif; other relative paths are
                        // left as given.
                        if (strIf.StartsWith(@".\"))
                        {
                            strIf = Environment.CurrentDirectory + @"\" + strIf.Substring(2);
                        }
                        continue;
                    }

                    if (s.ToUpper().StartsWith("-OF="))
                    {
                        try
                        {
                            strOf = s.Substring(4);
                            // Each ##DATE## token becomes the local time in yyyyMMdd_HHmmss form,
                            // giving a distinct output name per run.
                            strOf = strOf.Replace("##DATE##", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                            // A path ending in a separator has an empty file name, so "out\"
                            // becomes "out\index.html".
                            if (String.IsNullOrEmpty(System.IO.Path.GetFileName(strOf)))
                            {
                                strOf = System.IO.Path.Combine(strOf, "index.html");
                            }
                        }
                        catch
                        {
                            // Any exception here leaves the output unset, which leads to the usage
                            // text below.
                            strOf = null;
                        }
                        continue;
                    }

                    if (s.ToUpper().StartsWith("-INFO"))
                    {
                        info = true;
                        continue;
                    }

                    if (s.ToUpper().StartsWith("-OPEN"))
                    {
                        open = true;
                        continue;
                    }

                }

                // -info wins over missing paths: the banner is printed and no conversion runs.
                if (info)
                {
                    Console.Write(strMessage);
                    return;
                }
                if (String.IsNullOrEmpty(strIf) || String.IsNullOrEmpty(strOf))
                {
                    Console.Write(strMessageHelp);
                    return;
                }

                else
                {
                    LibRiView.DocumentReader reader = new LibRiView.DocumentReader();

                    // The folder sits beside the output file. Existing files in it are deleted,
                    // with the read-only flag cleared first because File.Delete refuses read-only
                    // files; subfolders are left alone.
                    string strPathDownload = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(strOf), "objects");
                    if (!System.IO.Directory.Exists(strPathDownload))
                    {
                        System.IO.Directory.CreateDirectory(strPathDownload);
                    }
                    else
                    {
                        foreach (string s in System.IO.Directory.GetFiles(strPathDownload))
                        {
                            System.IO.FileInfo fi = new System.IO.FileInfo(s);
                            if (fi.IsReadOnly)
                            {
                                fi.IsReadOnly = false;
                            }
                            System.IO.File.Delete(s);
                        }
                    }

                    System.Data.DataSet ds = reader.readDocument(strIf, strPathDownload, true, true, true, false);

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();

                    sb.Append("<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\"></head><body>");


                    // A null DataSet marks a failed read, so nothing is written and the reader's
                    // transaction details are shown.
                    if (ds == null)
                    {
                        Console.WriteLine("Error processing document\n" + reader.getTransactionDetails());
                        Environment.ExitCode = 1;
                        return;
                    }

                    
                    // The info table is optional and shows one Title/Value pair per row.
                    if ( ds != null && ds.Tables["dtDocInfo"] != null && ds.Tables["dtDocInfo"].Rows.Count > 0 )
                    {
                        sb.Append("<TABLE border=\"1\">");
                        foreach ( System.Data.DataRow dr in ds.Tables["dtDocInfo"].Rows )
                        {
                            sb.Append("<TR><TH>" + dr["Title"].ToString() + "</TH><TD>" + dr["Value"].ToString() + "</TD></TR>");
                        }
                        sb.Append("</TABLE><BR>");
                    }


                    // Each row names another table in the same DataSet, and each such table
                    // becomes one HTML table.
                    foreach (System.Data.DataRow dr in ds.Tables["dtSpecObjectTableList"].Rows)
                    {
                        string tablename = dr["TableName"].ToString();

                        System.Collections.ArrayList columnlist = new System.Collections.ArrayList();
                        System.Collections.ArrayList headerlist = new System.Collections.ArrayList();

                        int colcnt = 0;
                        foreach (System.Data.DataColumn dc in ds.Tables[tablename].Columns)
                        {
                            // Columns ending in _IDENTIFIER or _TYPE are skipped, so columnlist
                            // and headerlist stay aligned by index and colcnt equals their length.
                            if (!dc.ColumnName.ToUpper().EndsWith("_IDENTIFIER") && !dc.ColumnName.ToUpper().EndsWith("_TYPE"))
                            {
                                colcnt++;
                                columnlist.Add(dc.ColumnName);
                                // Single quotes are doubled for the Select filter syntax. The
                                // first matching row's attribLongName is the header, otherwise the
                                // raw column name is used.
                                System.Data.DataRow[] darow = ds.Tables["dtSpecTypeValues"].Select("attribIdentifier = '" + dc.ColumnName.Replace("'", "''") + "'");
                                if ( darow.Length > 0 )
                                {
                                    headerlist.Add(darow[0]["attribLongName"].ToString());
                                }
                                else
                                {
                                    headerlist.Add(dc.ColumnName);
                                }
                            }
                        }


                        sb.Append("<table border=\"1\" width=\"100%\"><tr>");
                        foreach (string s in headerlist)
                        {
                            sb.Append("<th>" + s + "</th>");
                        }
                        sb.Append("</tr>" + Environment.NewLine);

                        foreach (System.Data.DataRow r in ds.Tables[tablename].Rows)
                        {
                            sb.Append("<tr>");
                            foreach (string s in columnlist)
                            {
                                // Empty values become &nbsp; so the cell still draws with its
                                // border.
                                sb.Append("<td>" + ((r[s].ToString().Length > 0) ? r[s].ToString() : "&nbsp;" ) + "</td>");
                            }
                            sb.Append("</tr>");
                        }
                        // The footer row spans colcnt cells to match the kept columns.
                        sb.Append("<tr><td COLSPAN=" + colcnt.ToString() + "><small><b>Converted using RIF2HTML.</b><small></td></tr>");

                        sb.Append("</table><BR>");

                    }

                    sb.Append("</body>");

                    // Any existing file at this path is overwritten.
                    System.IO.File.WriteAllText(strOf, sb.ToString());

                    if (open)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(strOf) { UseShellExecute = true });

                    // Counts come from the reader after readDocument has run.
                    Console.WriteLine("Stats (success/error):" + reader.requirementSuccessCount + "/" + reader.requirementErrorCount);
                }

            }
            catch (Exception ex)
            {
                // Any exception not caught above shows only its message and sets exit code 1.
                Console.WriteLine("Error: " + ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
