/*
 * Defines the common shape of a settings store that keeps rows in a DataTable keyed by a string
 * ID. Each virtual member does nothing, or returns null or false, until a subclass overrides it.
 */
using System.Data;

namespace AutoUpload
{
    public class AutoBase
    {
        public virtual DataRow RowById(string sID)
        {
            return null;
        }

        public virtual DataTable GetData()
        {
            return null;
        }

        public virtual void SaveData() { }

        public virtual void Clear() { }

        public virtual bool Delete(string sID)
        {
            return false;
        }

        public virtual bool Update(string sID, string fsfolder, string server, string site, string spfolder, string list, string spdisplay, string del)
        {
            return false;
        }

        public virtual void Add(string fsfolder, string server, string site, string spfolder, string list, string spdisplay, string del) { }
    }
}
