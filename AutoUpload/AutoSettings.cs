/*
 * Keeps rows of folder and list settings in a DataTable that is loaded from and saved to its own
 * XML file in the Settings folder beside the running assembly. GetData creates the table that
 * RowById, Delete, Update and Add change in memory, so it must run before them. SaveData writes
 * the file and stamps the shared change-flag file. Reads and writes here take no lock and are not
 * retried.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace AutoUpload
{
    public class AutoSettings : AutoBase
    {
        private string dataPath;
        private string flagPath;

        private DataTable mDataTable;

        public AutoSettings()
        {
            string source = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            source = Path.GetDirectoryName(new Uri(source).LocalPath);

            // The XML file differs from the other store's, while the flag file is shared with it.
            dataPath = Path.Combine(source, "Settings", "autoupload.xml");
            flagPath = Path.Combine(source, "Settings", "autochanged.txt");
        }

        public override DataRow RowById(string sID)
        {
            DataRow row = null;
            // Compares column 0 as text and returns the first matching row, or null when none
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
            if(!File.Exists(dataPath)){
                mDataTable.Columns.Add("ID");
                mDataTable.Columns.Add("Site");
                mDataTable.Columns.Add("Server");
                mDataTable.Columns.Add("Folder");
                mDataTable.Columns.Add("List");
                mDataTable.Columns.Add("File System");
                mDataTable.Columns.Add("SharePoint");
                mDataTable.Columns.Add("Delete source");
            }else
            mDataTable.ReadXml(dataPath);
            return mDataTable;
        }

        public override void SaveData()
        {
            // There is nothing to write if GetData has not yet created the table.
            if (mDataTable == null)
                return;
            mDataTable.WriteXml(dataPath, XmlWriteMode.WriteSchema);
            try
            {
                // The flag records the save time; a failure writing it is ignored once the XML is
                // saved.
                StreamWriter sw = new StreamWriter(flagPath);

                sw.WriteLine(System.DateTime.Now.ToString());
                sw.Flush();
                sw.Close();
            }
            catch { }
        }

        public override void Clear()
        {
            // Reloads before clearing, so unsaved edits are lost and the emptied table replaces
            // the file.
            DataTable data = GetData();
            data.Rows.Clear();
            SaveData();
        }

        public override bool Delete(string sID)
        {
            DataRow row = RowById(sID);
            if (row == null)
                return false;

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
                // Convert.ToInt32 parses each stored ID; the new ID is the maximum plus one, so
                // IDs 3 and 7 give 8.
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
