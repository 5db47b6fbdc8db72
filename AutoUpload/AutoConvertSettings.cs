/*
 * Keeps rows of folder and list settings in a DataTable that is loaded from and saved to an XML
 * file beside the running assembly. GetData must run first, since it creates the table that
 * RowById, Delete, Update and Add edit in memory. SaveData then writes the file under a static
 * lock and stamps a change-flag file with the current time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;

namespace AutoUpload
{
    public class AutoConvertSettings:AutoBase
    {
        /// <summary>
        /// Static, so every instance in the process takes the same lock around file reads and
        /// writes.
        /// </summary>
        public static readonly object _autoconvert = new object();
        private string dataPath;
        private string flagPath;

        private DataTable mDataTable;

        public AutoConvertSettings()
        {
            string source = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            source = Path.GetDirectoryName(new Uri(source).LocalPath);

            // The flag file name is the same one AutoSettings writes, so saving either store
            // updates it.
            dataPath = Path.Combine(source, "Settings", "autoconvert.xml");
            flagPath = Path.Combine(source, "Settings", "autochanged.txt");
        }

        public override DataRow RowById(string sID)
        {
            DataRow row = null;
            // Matches column 0 as text, so a stored ID 5 matches "5"; returns null if no row
            // matches.
            for (int i = 0; i < mDataTable.Rows.Count; i++)
            {
                if (mDataTable.Rows[i][0].ToString() == sID)
                {
                    row = mDataTable.Rows[i];
                    break;
                }
            }
            return row;
        }

        public override DataTable GetData()
        {
            mDataTable = new DataTable();
            mDataTable.TableName = "autoupload";
            if (!File.Exists(dataPath))
            {
                // With no file yet, an empty table with these columns is built so that Add has
                // something to fill.
                mDataTable.Columns.Add("ID");
                mDataTable.Columns.Add("Site");
                mDataTable.Columns.Add("Server");
                mDataTable.Columns.Add("Folder");
                mDataTable.Columns.Add("List");
                mDataTable.Columns.Add("File System");
                mDataTable.Columns.Add("SharePoint");
                mDataTable.Columns.Add("Delete source");
            }
            else
            {
                try
                {
                    lock (_autoconvert)
                    {
                        mDataTable.ReadXml(dataPath);
                    }
                }
                catch (Exception)
                {
                    // If the locked read throws, this waits one second and reads once more; a
                    // second failure reaches the caller.
                    Thread.Sleep(1000);
                    mDataTable.ReadXml(dataPath);
                }
            }
            return mDataTable;
        }

        public override void SaveData()
        {
            lock(_autoconvert)
            {
                mDataTable.WriteXml(dataPath, XmlWriteMode.WriteSchema);
                try
                {
                    StreamWriter sw = new StreamWriter(flagPath);

                    sw.WriteLine(System.DateTime.Now.ToString());
                    sw.Flush();
                    sw.Close();
                }
                catch { }
            }
        }

        public override void Clear()
        {
            // Reloads from disk first, so unsaved edits in memory are dropped before the emptied
            // table is written.
            DataTable data = GetData();
            data.Rows.Clear();
            SaveData();
        }

        public override bool Delete(string sID)
        {
            DataRow row = RowById(sID);
            if (row == null)
                return false;

            // Removes the row only from memory; the file changes when SaveData runs.
            mDataTable.Rows.Remove(row);
            return true;
        }

        public override bool Update(string sID, string fsfolder, string server, string site, string spfolder, string list, string spdisplay, string del)
        {
            DataRow row = RowById(sID);
            if (row == null)
                return false;
            row["File System"] = fsfolder;
            row["Site"] = site;
            row["Server"] = server;
            row["Folder"] = spfolder;
            row["List"] = list;
            row["SharePoint"] = spdisplay;
            row["Delete source"] = del;

            return true;
        }

        public override void Add(string fsfolder, string server, string site, string spfolder, string list, string spdisplay, string del)
        {
            int id = 0;
            for (int i = 0; i < mDataTable.Rows.Count; i++)
            {
                // The new ID is one more than the largest existing one: IDs 1, 4 and 2 give 5, and
                // an empty table gives 1.
                int t = Convert.ToInt32(mDataTable.Rows[i][0]);

                if (t > id)
                    id = t;
            }
            id++;

            DataRow row = mDataTable.NewRow();
            row[0] = id;
            row["File System"] = fsfolder;
            row["Site"] = site;
            row["Server"] = server;
            row["Folder"] = spfolder;
            row["List"] = list;
            row["SharePoint"] = spdisplay;
            row["Delete source"] = del;

            mDataTable.Rows.Add(row);
        }
    }
}
