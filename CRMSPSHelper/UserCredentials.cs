using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CRMSPSHelper
{
    public class UserCredentials
    {
        public string UserName = "";
        public string Password = "";
        public string Domain = "";
    }

    /// <summary>
    /// Credentials saved per name for the current user, protected with ProtectedData in the
    /// user's application data folder.
    /// </summary>
    public class UserCredentialsManager
    {
        /// <summary>
        /// The last credentials entered in the dialog, kept for the session.
        /// </summary>
        public static UserCredentials ucred;

        private readonly string filePath;

        public UserCredentialsManager(string name)
        {
            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "eDocStation", name + ".cred");
        }

        /// <summary>
        /// Null when nothing is saved or the saved data cannot be read.
        /// </summary>
        public UserCredentials LoadUserCredentials()
        {
            try
            {
                if (!File.Exists(filePath))
                    return null;
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(filePath), null, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(data).Split('\n');
                return new UserCredentials { UserName = parts[0], Password = parts[1], Domain = parts[2] };
            }
            catch
            {
                return null;
            }
        }

        public void SaveUserCredentails(UserCredentials credentials)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            byte[] data = Encoding.UTF8.GetBytes(credentials.UserName + "\n" + credentials.Password + "\n" + credentials.Domain);
            File.WriteAllBytes(filePath, ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
        }

        public void ClearUserCredentials()
        {
            File.Delete(filePath);
        }
    }
}
