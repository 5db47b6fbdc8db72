/*
 * Gets CRM sign-in data for a caller and reads the per-entity field list from an XML settings
 * file. FillCRMCredentials fills the caller's CRMAuthData object in place. It uses stored
 * credentials silently when the caller allows it and some exist. Otherwise it shows a dialog and
 * can store what the user enters. GetOCRFields returns its result, or an error text, inside a new
 * XML document, and uses XPathLiteral to quote the entity name for its XPath query.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;
using System.Windows.Forms;

using CRMSPSHelper.Properties;

namespace CRMSPSHelper
{
    public class CRMHelper
    {        
        /// <summary>
        /// Results go back through udata rather than a return value. When stored credentials are
        /// allowed and present, the dialog is skipped and requestCanceledByUser is cleared.
        /// Otherwise the dialog decides: Cancel only sets requestCanceledByUser to true, and OK
        /// copies the entered values.
        /// </summary>
        public void FillCRMCredentials(CRMAnnotationBase.CRMAuthData udata)
        {
            UserCredentialsManager uManager = new UserCredentialsManager("CRMData");
            UserCredentials uData = uManager.LoadUserCredentials();
            if (udata.savedCredentialsAllowed && uData != null)
            {
                udata.requestCanceledByUser = false;
                udata.userDomain = uData.Domain;
                udata.userName = uData.UserName;
                udata.userPass = uData.Password;
                return;
            }

            using var frmCred = new frmCredentials();
            frmCred.SiteName = "CRM";
            frmCred.HideDomain = !udata.domainRequired;
            // Only user name and password are prefilled from storage; the domain field starts
            // empty.
            if (uData != null)
            {
                frmCred.UserName = uData.UserName;
                frmCred.Password = uData.Password;
            }
            

            if (frmCred.ShowDialog() != DialogResult.OK)
            {
                udata.requestCanceledByUser = true;
                return;
            }

            udata.requestCanceledByUser = false;
            udata.userDomain = frmCred.Domain;
            udata.userName = frmCred.UserName;
            udata.userPass = frmCred.Password;

            uData = new UserCredentials();
            uData.Domain = frmCred.Domain;
            uData.UserName = frmCred.UserName;
            uData.Password = frmCred.Password;

            // Credentials are written back only when the user ticks RememberMe; udata is filled
            // either way.
            if (frmCred.RememberMe)
                uManager.SaveUserCredentails(uData);
        }

        /// <summary>
        /// The result is always a FIELDS root whose first child is ERROR. It is empty on success
        /// and holds a message when the settings file is missing. One FIELD child follows for each
        /// FIELDS/FIELD of the matching ENTITY. Each FIELD copies TITLE, renames CRMATTRIBUTE to
        /// INNERNAME and CRMTYPE to TYPE.
        /// </summary>
        public XmlDocument GetOCRFields(string entity, string settingsPath)
        {
            XmlDocument XMLDoc = new XmlDocument();

            XmlElement xmlEl = XMLDoc.CreateElement("FIELDS");
            XMLDoc.AppendChild(xmlEl);
            
            XmlElement xmlEr = XMLDoc.CreateElement("ERROR");                
            xmlEl.AppendChild(xmlEr);

            string settingsFile = System.IO.Path.Combine(settingsPath, "crmextensions.xml");
            if (!File.Exists(settingsFile))
            {
                xmlEr.InnerText = "File crmextensions.xml does not exist";
                return XMLDoc;
            }
          
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(settingsFile);
            
            // The entity name is turned into an XPath string literal so quotes in it cannot break
            // the predicate.
            XmlNode xNE = xDoc.SelectSingleNode("CRM/OCRFIELDS/ENTITY[NAME=" + XPathLiteral(entity) + "]");
            XmlNodeList xNL = xNE.SelectNodes("FIELDS/FIELD");
            foreach (XmlNode xN in xNL)
            {
                XmlNode xNF = XMLDoc.CreateElement("FIELD");                
                xmlEl.AppendChild(xNF);

                XmlNode xNFF = XMLDoc.CreateElement("TITLE");
                xNF.AppendChild(xNFF);
                xNFF.InnerText = xN.SelectSingleNode("TITLE").InnerText;

                xNFF = XMLDoc.CreateElement("INNERNAME");
                xNF.AppendChild(xNFF);
                xNFF.InnerText = xN.SelectSingleNode("CRMATTRIBUTE").InnerText;
                
                xNFF = XMLDoc.CreateElement("TYPE");
                xNF.AppendChild(xNFF);
                xNFF.InnerText = xN.SelectSingleNode("CRMTYPE").InnerText;
            }

            return XMLDoc;
        }

        /// <summary>
        /// A literal without double quotes is wrapped in them, and one without single quotes in
        /// those. A literal with both is split into concat pieces. For example, He said "hi" it's
        /// becomes concat("He said ", '"', "hi", '"', " it's"). Null is treated as empty and yields
        /// "".
        /// </summary>
        private static string XPathLiteral(string value)
        {
            if (value == null)
                value = "";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            if (!value.Contains("'"))
                return "'" + value + "'";
            return "concat(\"" + value.Replace("\"", "\", '\"', \"") + "\")";
        }
    }
}
