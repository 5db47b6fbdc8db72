/*
 * Connects to a Microsoft Dynamics CRM organization and carries out document tasks for a host
 * program: attaching a file to a record as a note, finding a record's SharePoint folder, writing
 * document properties onto a record, and running an XML tree of FIND, CREATE, ATTACH and SAVESP
 * actions. Each public operation builds a CRMAuth connector, gives it the log settings and a
 * credentials callback, opens an organization proxy inside a using block, and hands the
 * IOrganizationService to private helpers. In the action tree each ACTION node receives the entity
 * produced by its enclosing node, so nested actions attach to, or link to, the record found or
 * created above them. Failures inside the connection blocks come back as message strings or
 * CustomActionResult values, and file logging is switched on once, in the constructor.
 */
using System;
using System.ServiceModel;
using System.Xml;


namespace CRMAnnotationCreator
{
    public class AnnotationCreator : CRMAnnotationBase.AnnotationBase
    {
        /// <summary>
        /// True only when SetLogStatus found the marker file; every WriteToLog call returns at once
        /// while it is false.
        /// </summary>
        private bool mLog = false;
        /// <summary>
        /// Log folder path with a trailing backslash, so WriteToLog can append the file name
        /// directly; it stays empty when logging is off.
        /// </summary>
        private string mLogPath = "";
        public AnnotationCreator()
        {
            SetLogStatus();
        }					
        /// <summary>
        /// Opens, appends and closes the day's log file on every call, so nothing is held open
        /// between calls. FileShare.ReadWrite lets other writers and readers reach the same file at
        /// the same time, and the empty catch keeps a logging failure from interrupting the
        /// operation being logged.
        /// </summary>
        private void WriteToLog(string info)
        {
			if(!mLog) return;
            try
            {
                DateTime dtNow = DateTime.Now;
                // Year, month and day are concatenated without separators or zero padding to form
                // one file per day.
                string logFileName = mLogPath + dtNow.Year.ToString() + dtNow.Month.ToString() + dtNow.Day.ToString() + ".log";
                System.IO.FileStream fs = new System.IO.FileStream(logFileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                System.IO.StreamWriter sw = new System.IO.StreamWriter(fs);
                sw.WriteLine(DateTime.Now.ToString() + ":  AnnotationCreator: " + info);
                sw.Flush();
                sw.Close();
                fs.Close();
            }
            catch { }
        }
        /// <summary>
        /// Chooses the note's MIME type from the file extension, compared after lowercasing, so
        /// "scan.TIF" gives "image/tiff". Any extension not listed, including none at all, falls
        /// through to "image/jpeg".
        /// </summary>
        private string FileMimeType(string sFile)
        {
			string ext = System.IO.Path.GetExtension(sFile).ToLower();
			switch(ext)
			{
				case ".tif":
				case ".tiff":return "image/tiff";
				case ".pdf":return "application/pdf";
				case ".gif":return "image/gif";
				case ".bmp":return "image/bmp";
				case ".png":return "image/png";
			}
			return "image/jpeg";
        }	

		/// <summary>
		/// Turns logging on only if a file named log.txt sits in the same folder as this assembly,
		/// and then creates a "log" subfolder there if needed. Any exception while working out the
		/// folder leaves logging off.
		/// </summary>
		private void SetLogStatus()
		{
		  try
		  {
			string locDir=System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
			locDir=locDir.Substring(8).Replace("/","\\");
			// Cuts at the last backslash to keep only the folder, e.g. C:\App.
			locDir=locDir.Substring(0,locDir.LastIndexOf("\\"));
			if(System.IO.File.Exists(locDir + "\\log.txt"))
			{
				mLog = true;
				locDir+="\\log\\";
				if(!System.IO.Directory.Exists(locDir))  System.IO.Directory.CreateDirectory(locDir);
				mLogPath=locDir;
			}
		  }
		  catch
		  {
			mLog = false;
		  }
		}	

		/// <summary>
		/// Looks up the SharePoint site and folder linked to a record. The first URL is completed
		/// to the discovery endpoint only if it does not already name discovery.svc (in any case),
		/// while the second always gets the endpoint appended after a trailing slash is ensured.
		/// Connection errors and lookup errors both come back in the result's ErrorMessage, which
		/// callers test for emptiness.
		/// </summary>
		public override CRMAnnotationBase.CRMSharePointLocation GetSharePointLocation(string srvURL1,string  srvURL2,string  orgName,Guid entityID)
		{
			CRMAnnotationBase.CRMSharePointLocation res = new CRMAnnotationBase.CRMSharePointLocation();
			if(!srvURL2.EndsWith("/")) srvURL2 += "/";
			if(!srvURL1.ToLower().Contains("discovery.svc"))
			{
				if(!srvURL1.EndsWith("/")) srvURL1 += "/";
				srvURL1 += "XRMServices/2011/Discovery.svc";
			}			
			srvURL2 += "XRMServices/2011/Discovery.svc";
			// A fresh connector is made per call and given this object's log settings, so
			// connector and creator write to the same log folder.
			CRMAuth crmconnector=new CRMAuth();
            crmconnector.SetLogStatus(mLog,mLogPath);			
			// Lets the connector ask the host for user credentials through
			// crmconnector_OnGetCredentials when it needs them.
			crmconnector.OnGetCredentials += this.crmconnector_OnGetCredentials;
			try
			{
				using (Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy organizationProxy = crmconnector.GetOrganizationService(srvURL1,srvURL2,orgName))
				{
					// A null proxy is how the connector reports that no authenticated connection
					// could be made.
					if (organizationProxy == null)
					{
						res.ErrorMessage = "Authentication failed";
						return res;
					}
					// Enables early-bound entity classes on the proxy, such as the Annotation
					// class that ExecCRMAnnotation creates.
					organizationProxy.EnableProxyTypes();
					Microsoft.Xrm.Sdk.IOrganizationService service = organizationProxy;
					res = ExecCRMSharePointLocation(service,entityID);
				}
			}
			catch(Exception err)
			{
				res.ErrorMessage = err.Message;
			}
			return res;
			
		}
		/// <summary>
		/// Finds the first sharepointdocumentlocation whose regardingobjectid is the given record
		/// and asks CRM for its absolute URL and site collection URL. An empty ColumnSet is enough
		/// because only the location's Id is used. With no match, ErrorMessage is set to
		/// "NOLOCATION"; any service exception is caught and its message stored instead.
		/// </summary>
		private CRMAnnotationBase.CRMSharePointLocation ExecCRMSharePointLocation(Microsoft.Xrm.Sdk.IOrganizationService srvc, Guid entityID)
		{
			CRMAnnotationBase.CRMSharePointLocation res = new CRMAnnotationBase.CRMSharePointLocation();
            WriteToLog("AnnotationCreator.ExecExecCRMSharePointLocation Start");
			try
			{
				Microsoft.Xrm.Sdk.Query.QueryByAttribute queryByAttribute;
				queryByAttribute = new Microsoft.Xrm.Sdk.Query.QueryByAttribute("sharepointdocumentlocation");
				queryByAttribute.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet();
				queryByAttribute.Attributes.AddRange(new string[]{"regardingobjectid"});
				queryByAttribute.Values.AddRange(new object[]{entityID});
				Microsoft.Xrm.Sdk.EntityCollection spLocationCollection = srvc.RetrieveMultiple(queryByAttribute);
				if (spLocationCollection.Entities.Count == 0)
				{
					WriteToLog("AnnotationCreator.ExecExecCRMSharePointLocation location not found");
					res.ErrorMessage = "NOLOCATION";
				} else {
					WriteToLog("AnnotationCreator.ExecExecCRMSharePointLocation location enity found. Quering SiteCollectionUrl");
					Guid spLocationId = spLocationCollection.Entities[0].Id;
					
					Microsoft.Crm.Sdk.Messages.RetrieveAbsoluteAndSiteCollectionUrlRequest req = new Microsoft.Crm.Sdk.Messages.RetrieveAbsoluteAndSiteCollectionUrlRequest() { Target = new Microsoft.Xrm.Sdk.EntityReference("sharepointdocumentlocation", spLocationId) };

				    Microsoft.Crm.Sdk.Messages.RetrieveAbsoluteAndSiteCollectionUrlResponse resp = (Microsoft.Crm.Sdk.Messages.RetrieveAbsoluteAndSiteCollectionUrlResponse)srvc.Execute(req);

					res.WebURL = resp.SiteCollectionUrl;
					// The folder part is whatever follows the site collection prefix: if
					// SiteCollectionUrl is 20 characters long, FolderURL is AbsoluteUrl from its
					// 21st character on, such as "/Documents/Acct".
					res.FolderURL = resp.AbsoluteUrl.Substring(resp.SiteCollectionUrl.Length);
					WriteToLog("AnnotationCreator.ExecExecCRMSharePointLocation location. Web URL = " + res.WebURL + "; Folder URL = " + res.FolderURL);
				}
			}
			catch(Exception err)
			{
				res.ErrorMessage = err.Message;
				WriteToLog("AnnotationCreator.ExecExecCRMSharePointLocation Error: " + res.ErrorMessage);
			}
            WriteToLog("AnnotationCreator.ExecExecCRMSharePointLocation End");
			return res;
		}
		
		/// <summary>
		/// Creates a note on the given record and attaches the file to it in two service calls,
		/// Create then Update. Subject is the file name without extension, FileName keeps the
		/// extension, and DocumentBody holds the whole file as Base64. Any exception, whether
		/// reading the file or calling the service, turns the result to Error with the exception
		/// message; Success is returned otherwise.
		/// </summary>
		private eDocDefinitions.CustomActionResult ExecCRMAnnotation(Microsoft.Xrm.Sdk.IOrganizationService srvc,string filePath,string entityName,Guid entityID)
		{
		    eDocDefinitions.CustomActionResult res=new eDocDefinitions.CustomActionResult();
			res.Result=eDocDefinitions.CustomActionResType.Success;
            WriteToLog("AnnotationCreator.ExecCRMAnnotation Start");
		try
		   {
            Annotation ann = new Annotation();
            ann.Subject = System.IO.Path.GetFileNameWithoutExtension(filePath);
            ann.ObjectId = new Microsoft.Xrm.Sdk.EntityReference(entityName, entityID);
            ann.ObjectTypeCode = entityName;
			string fileContentString="";
     
            // The whole file is read into memory before encoding; FileShare.ReadWrite allows
            // reading a file that another process still has open for writing.
            using (System.IO.FileStream fs = new System.IO.FileStream(
                           filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                           {
					        using (System.IO.MemoryStream sourceStream = new System.IO.MemoryStream())
					        {
					               fs.CopyTo(sourceStream);                
					               byte[] fileContent = sourceStream.ToArray();
					               fileContentString = Convert.ToBase64String(fileContent);
					        }
					    }
					    WriteToLog("AnnotationCreator.ExecCRMAnnotation File opened"); 
            // The file is read before the note is created, so a file that cannot be read leaves no
            // empty note. The note is created without a body; the returned id is put on the same
            // object so the Update attaches the file to that record.
            Guid attachmentId = srvc.Create(ann);
            WriteToLog("AnnotationCreator.ExecCRMAnnotation Annotation record created");
            ann.Id = attachmentId;
            ann.FileName = System.IO.Path.GetFileName(filePath);
            ann.MimeType = FileMimeType(filePath); 
            ann.DocumentBody = fileContentString;
            srvc.Update(ann);
            WriteToLog("AnnotationCreator.ExecCRMAnnotation File attached"); 			
		   }
		   catch (System.Exception error)
		   {
				 res.Result=eDocDefinitions.CustomActionResType.Error;
				 res.ErrorMessage=error.Message;
				 // The log line records the result code; the message itself goes back to the
				 // caller in ErrorMessage.
				 WriteToLog("AnnotationCreator.ExecCRMAnnotation Error: " + res.Result);			 
		   }
		   WriteToLog("AnnotationCreator.ExecCRMAnnotation End"); 
		   return res;
		}
		/// <summary>
		/// Attaches a file to a record and returns "OK" on success, "Authentication failed" when no
		/// proxy could be made, the note's error message when ExecCRMAnnotation reports a failure,
		/// or "Error n: message" for an exception. The URLs are completed to the discovery endpoint
		/// in the same way as in GetSharePointLocation.
		/// </summary>
		public override string CreateAnnotation(string srvURL1,string  srvURL2,string orgName,string filePath,string entityName,Guid entityID)
        {
			if(!srvURL2.EndsWith("/")) srvURL2 += "/";
			if(!srvURL1.ToLower().Contains("discovery.svc"))
			{
				if(!srvURL1.EndsWith("/")) srvURL1 += "/";
				srvURL1 += "XRMServices/2011/Discovery.svc";
			}			
			srvURL2 += "XRMServices/2011/Discovery.svc";
            // Marks progress for the error text: 1 until the proxy is ready, 2 afterwards, so
            // "Error 1: ..." means the failure came while connecting and "Error 2: ..." after it.
            int opdone = 1;
			CRMAuth crmconnector=new CRMAuth();
            crmconnector.SetLogStatus(mLog, mLogPath); 
			crmconnector.OnGetCredentials += this.crmconnector_OnGetCredentials;
			try
			{
				using (Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy organizationProxy = crmconnector.GetOrganizationService(srvURL1,srvURL2,orgName))
				{
					if (organizationProxy == null)
					{
                        WriteToLog("CreateAnnotation. organizationProxy = null.Authentication failed");
			            return "Authentication failed";
					}
                    organizationProxy.EnableProxyTypes();
                    opdone = 2; 
					Microsoft.Xrm.Sdk.IOrganizationService service = organizationProxy;
					eDocDefinitions.CustomActionResult retVal = ExecCRMAnnotation(service, filePath, entityName, entityID);
					if(retVal.Result!=eDocDefinitions.CustomActionResType.Success)
						return retVal.ErrorMessage;
				
				 }
			   }
			   catch (System.Exception error)
			   {
			        string retStr="Error " + opdone.ToString() + ": " +  error.Message;
			        WriteToLog("CreateAnnotation error: " + retStr);
					return retStr;		   
			   }
			   return "OK";
        }
		
		/// <summary>
		/// Returns the value of the first property whose name matches propName ignoring case, so
		/// with duplicate names the earlier one wins; an empty string means no match.
		/// </summary>
		private string GetDocPropertyValue(string propName, eDocDefinitions.ExternalPropertiesCollection docProperties)
		{
			for (int i=0;i<docProperties.Properties.Count;i++)
			{
				eDocDefinitions.ExternalProperty prop = docProperties.Properties[i];
				if(string.Compare(prop.Name,propName,true)==0)
				{					
					return prop.Value;
				}
			}
			return "";
		}
		/// <summary>
		/// Turns one ATTRIBUTE node into a value ready to store on a CRM entity, according to its
		/// CRMTYPE element. A blank source value returns null, which callers take as "leave this
		/// attribute unset", and this check comes before the type switch, so even an unsupported
		/// CRMTYPE passes when its value is blank. OPTIONSET parses the text as an integer and
		/// throws on non-numeric text. LOOKUP returns the Guid of the first LOOKUPENTITY record
		/// whose LOOKUPSEARCHFIELD equals the value, or null when none matches; the caller wraps
		/// that Guid in an EntityReference.
		/// </summary>
		private object GetCRMReadyValue(Microsoft.Xrm.Sdk.IOrganizationService srvc,XmlNode ndAttribute,eDocDefinitions.ExternalPropertiesCollection docProperties,string filePath)
		{
			string dataType = ndAttribute.SelectSingleNode("CRMTYPE").InnerText.Trim().ToUpper();
			string attrValue = GetAttributeValue(ndAttribute,docProperties,filePath);
			if(attrValue.Trim()=="") return null;
			switch(dataType)
			{
				case "STRING": WriteToLog("AnnotationCreator.GetCRMReadyValue. String value = " + attrValue);return attrValue;
				// DATE stores the current UTC time; the configured text only has to be non-blank.
				case "DATE": return DateTime.UtcNow;
				case "OPTIONSET":
				    Microsoft.Xrm.Sdk.OptionSetValue optionSetValue = new Microsoft.Xrm.Sdk.OptionSetValue();
				    optionSetValue.Value = int.Parse(attrValue);	
				    WriteToLog("AnnotationCreator.GetCRMReadyValue. Optionset value = " + attrValue);			
				    return optionSetValue;
				case "LOOKUP":
					string lookUpEntityName = ndAttribute.SelectSingleNode("LOOKUPENTITY").InnerText.Trim();
					string lookUpSearchField = ndAttribute.SelectSingleNode("LOOKUPSEARCHFIELD").InnerText.Trim();
					WriteToLog("AnnotationCreator.GetCRMReadyValue. Find Lookup Value Start");
					Microsoft.Xrm.Sdk.Query.QueryByAttribute queryByAttribute = new Microsoft.Xrm.Sdk.Query.QueryByAttribute(lookUpEntityName);
					queryByAttribute.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet();
					queryByAttribute.Attributes.AddRange(new string[]{lookUpSearchField});
					queryByAttribute.Values.AddRange(new object[]{attrValue});
					WriteToLog("AnnotationCreator.GetCRMReadyValue. Before RetrieveMultiple");
					Microsoft.Xrm.Sdk.EntityCollection retCollection = srvc.RetrieveMultiple(queryByAttribute);
					if(retCollection.Entities.Count==0)
					{
						WriteToLog("AnnotationCreator.GetCRMReadyValue. Lookup item not found");
						return null;
					}
					WriteToLog("AnnotationCreator.GetCRMReadyValue. Lookup Item found");
					return retCollection.Entities[0].Id;
			}
			WriteToLog("AnnotationCreator.GetCRMReadyValue. Unsupported CRM Type " + dataType);
			throw new ApplicationException("Unsupported CRM Type " + dataType);
		}	
		/// <summary>
		/// Resolves the text of an ATTRIBUTE node from its TYPE element: CONST returns the VALUE
		/// text itself, DOCPROPERTY treats VALUE as a property name looked up in docProperties, and
		/// DOCNAME returns the file name without extension. VALUE is read for every type, so the
		/// element must exist even for DOCNAME; any other TYPE throws.
		/// </summary>
		private string GetAttributeValue(XmlNode ndAttribute,eDocDefinitions.ExternalPropertiesCollection docProperties,string filePath)
		{
			string attributeType = ndAttribute.SelectSingleNode("TYPE").InnerText.Trim().ToUpper(); 
			string attributeValue = ndAttribute.SelectSingleNode("VALUE").InnerText.Trim(); 
			switch(attributeType)
			{
				case "CONST":
					return attributeValue;				
				case "DOCPROPERTY":
					return GetDocPropertyValue(attributeValue,docProperties);
				case "DOCNAME":
					return System.IO.Path.GetFileNameWithoutExtension(filePath);
			}
			throw new ApplicationException("GetAttributeValue. Unknow property type: " + attributeType);
		}
		/// <summary>
		/// Creates a record of the type named in ENTITY and returns it. REQUIRED attributes are set
		/// before Create, then the new record is fetched back with all columns, linked to the
		/// parent through PARENTIDFIELD, given its optional ATTRIBUTES values, and saved with
		/// Update. Attributes whose value resolves to null are skipped in both groups.
		/// </summary>
		private Microsoft.Xrm.Sdk.Entity ExecCRMCreate(Microsoft.Xrm.Sdk.IOrganizationService srvc,XmlNode actionNode,eDocDefinitions.ExternalPropertiesCollection docProperties,Microsoft.Xrm.Sdk.Entity parentEntity,string filePath)
		{
			string entityName = actionNode.SelectSingleNode("ENTITY").InnerText.Trim();
			string parentEntityIdField=actionNode.SelectSingleNode("PARENTIDFIELD").InnerText.Trim();
			WriteToLog("AnnotationCreator.ExecCRMCreate Start. Entity = " + entityName);
			Microsoft.Xrm.Sdk.Entity newEntity = new Microsoft.Xrm.Sdk.Entity(entityName);
			XmlNodeList ndattributes= actionNode.SelectNodes("REQUIRED/ATTRIBUTE");
			foreach(XmlNode ndAttribute in ndattributes)
			{
				object crmReadyValue = GetCRMReadyValue(srvc,ndAttribute,docProperties,filePath);
				if(crmReadyValue!=null)
				{
					// LOOKUP values come back from GetCRMReadyValue as a bare Guid, so they are
					// wrapped in a reference to LOOKUPENTITY; every other type is stored as
					// returned.
					if(ndAttribute.SelectSingleNode("CRMTYPE").InnerText.Trim().ToUpper()=="LOOKUP")
					{
						newEntity[ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim()] = new Microsoft.Xrm.Sdk.EntityReference(ndAttribute.SelectSingleNode("LOOKUPENTITY").InnerText.Trim(),(Guid)crmReadyValue);
					} else newEntity[ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim()] = crmReadyValue;	
					WriteToLog("AnnotationCreator.ExecCRMCreate. Set required attribute " + ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim());
				}
			}
			if(parentEntity==null) throw new ApplicationException("Parent entity is undefined");
			Guid retId = srvc.Create(newEntity);
			WriteToLog("AnnotationCreator.ExecCRMCreate. Item created");
			Microsoft.Xrm.Sdk.Query.ColumnSet retCols = new Microsoft.Xrm.Sdk.Query.ColumnSet(true); 
			// Create only returns the new Id; fetching the record gives an entity that carries its
			// Id and LogicalName, which the Update below and any nested actions that use this
			// record as their parent both depend on.
			newEntity = srvc.Retrieve(entityName, retId, retCols);
			// The link to the parent is set after Create; a null parent is refused before Create, and
			// CREATE reports it as an error.
			newEntity[parentEntityIdField] = new Microsoft.Xrm.Sdk.EntityReference(parentEntity.LogicalName, parentEntity.Id);
			XmlNodeList ndOptattributes= actionNode.SelectNodes("ATTRIBUTES/ATTRIBUTE");
			foreach(XmlNode ndAttribute in ndOptattributes)
			{
				object crmReadyValue = GetCRMReadyValue(srvc,ndAttribute,docProperties,filePath);
				if(crmReadyValue!=null)
				{
					if(ndAttribute.SelectSingleNode("CRMTYPE").InnerText.Trim().ToUpper()=="LOOKUP")
					{
						newEntity[ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim()] = new Microsoft.Xrm.Sdk.EntityReference(ndAttribute.SelectSingleNode("LOOKUPENTITY").InnerText.Trim(),(Guid)crmReadyValue);
					} else newEntity[ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim()] = crmReadyValue;	
					WriteToLog("AnnotationCreator.ExecCRMCreate. Set optional attribute " + ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim());
				} 
			}
			// Sends back the retrieved columns together with the parent link and the optional
			// attributes in one Update.
			srvc.Update(newEntity);
			WriteToLog("AnnotationCreator.ExecCRMCreate. End. Item updated");
			return newEntity;
		}
		
		/// <summary>
		/// Writes document properties onto an existing record and returns "OK", "Authentication
		/// failed" or an error message. The URLs are completed to the discovery endpoint in the
		/// same way as in GetSharePointLocation.
		/// </summary>
		public override string SetEntityProperties(string srvURL1, string srvURL2, string orgName, string entityName, Guid entityID, eDocDefinitions.ExternalPropertiesCollection docProperties) 
		{
			if (!srvURL2.EndsWith("/")) srvURL2 += "/";
			if(!srvURL1.ToLower().Contains("discovery.svc"))
			{
				if(!srvURL1.EndsWith("/")) srvURL1 += "/";
				srvURL1 += "XRMServices/2011/Discovery.svc";
			}			
			srvURL2 += "XRMServices/2011/Discovery.svc";
			CRMAuth crmconnector=new CRMAuth();
            crmconnector.SetLogStatus(mLog,mLogPath);
			crmconnector.OnGetCredentials += this.crmconnector_OnGetCredentials;
			try
			{
				using (Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy organizationProxy = crmconnector.GetOrganizationService(srvURL1,srvURL2,orgName))
				{
					if (organizationProxy == null)
					{
						return "Authentication failed";
					}
					organizationProxy.EnableProxyTypes();
					Microsoft.Xrm.Sdk.IOrganizationService service = organizationProxy;
					return AssignEntityProperties(service, entityName, entityID, docProperties);
				}
			}
			catch(Exception err)
			{
				return err.Message;
			}
			
		}
        /// <summary>
        /// Retrieves the record with an empty ColumnSet so that only changed attributes are sent
        /// back. Each property with a non-empty Value is written to the attribute named by its
        /// InnerName as a string; empty values are skipped. Update runs only when at least one
        /// attribute was set, so a collection of empty values causes no service call and still
        /// returns "OK".
        /// </summary>
        private string AssignEntityProperties(Microsoft.Xrm.Sdk.IOrganizationService srvc, string entityName, Guid entityID, eDocDefinitions.ExternalPropertiesCollection docProperties)
        {
 			try
 			{	       
                Microsoft.Xrm.Sdk.Query.ColumnSet cols = new Microsoft.Xrm.Sdk.Query.ColumnSet();
                Microsoft.Xrm.Sdk.Entity entity = srvc.Retrieve(entityName, entityID, cols); 
                if (entity == null) return "Entity not found";
                bool doUpdate = false;
                foreach (eDocDefinitions.ExternalProperty prop in docProperties.Properties)
                {
                     if(string.IsNullOrEmpty(prop.Value)) continue;
                     entity[prop.InnerName] = prop.Value;
                     doUpdate = true;
                }
                if(doUpdate)srvc.Update(entity);
                return "OK";
			}
 		   catch (System.Exception error)
 		   {
		        return error.Message;		   
 		   }
         }	

		/// <summary>
		/// Looks up the first record of type ENTITY whose CRMATTRIBUTE equals the value resolved
		/// from the ATTRIBUTE node, returning null when there is none. A blank value throws, and
		/// the message quotes the node's VALUE text. The returned entity has no columns loaded,
		/// only its Id and LogicalName, which is all the nested actions read from a parent.
		/// </summary>
		private Microsoft.Xrm.Sdk.Entity ExecCRMFind(Microsoft.Xrm.Sdk.IOrganizationService srvc,XmlNode actionNode,eDocDefinitions.ExternalPropertiesCollection docProperties,Microsoft.Xrm.Sdk.Entity parentEntity,string filePath)
		{
			XmlNode ndAttribute = actionNode.SelectSingleNode("ATTRIBUTE");
			string attrName = ndAttribute.SelectSingleNode("CRMATTRIBUTE").InnerText.Trim();
			string attrValue = GetAttributeValue(ndAttribute,docProperties,filePath);
			string enityName = actionNode.SelectSingleNode("ENTITY").InnerText.Trim();
			WriteToLog("AnnotationCreator.ExecCRMFind. Entity name = " + enityName + "; Attribute name = " + attrName + "; value = " + attrValue);
			if(attrValue.Trim()=="")
			{
				WriteToLog("AnnotationCreator.ExecCRMFind. Error. Attribute value is empty ");
				throw new ApplicationException("Document property " + ndAttribute.SelectSingleNode("VALUE").InnerText + " is empty.");
			}
			Microsoft.Xrm.Sdk.Query.QueryByAttribute queryByAttribute = new Microsoft.Xrm.Sdk.Query.QueryByAttribute(enityName);
			queryByAttribute.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet();
			queryByAttribute.Attributes.AddRange(new string[]{attrName});
			queryByAttribute.Values.AddRange(new object[]{attrValue});
			WriteToLog("AnnotationCreator.ExecCRMFind. Before RetrieveMultiple");
			Microsoft.Xrm.Sdk.EntityCollection retCollection = srvc.RetrieveMultiple(queryByAttribute); 
			WriteToLog("AnnotationCreator.ExecCRMFind. After RetrieveMultiple");
			if(retCollection.Entities.Count==0)
			{
				WriteToLog("AnnotationCreator.ExecCRMFind. Item not found");
				return null;
			}
			else
			{
				WriteToLog("AnnotationCreator.ExecCRMFind. Item found");
				return retCollection.Entities[0];
			}
			
		}
		
		/// <summary>
		/// Runs one ACTION node and then, recursively, its child ACTION nodes. ACTIONTYPE is
		/// matched exactly, so "find" in lower case is rejected as unknown. FIND and CREATE replace
		/// the entity passed down to the children with the record they found or created, while
		/// ATTACH and SAVESP pass their own parent on unchanged. Children run in document order and
		/// stop at the first failure; the result returned is the last child's, or this node's own
		/// when it has no children.
		/// </summary>
		private eDocDefinitions.CustomActionResult ExecCRMAction(Microsoft.Xrm.Sdk.IOrganizationService srvc,XmlNode actionNode,string filePath,eDocDefinitions.ExternalPropertiesCollection docProperties,Microsoft.Xrm.Sdk.Entity parentEntity)
		{
			eDocDefinitions.CustomActionResult res = new eDocDefinitions.CustomActionResult();
			res.Result=eDocDefinitions.CustomActionResType.Success;
			string actionType = actionNode.SelectSingleNode("ACTIONTYPE").InnerText.Trim();
			WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " Start");
			Microsoft.Xrm.Sdk.Entity newEntity = parentEntity;
			switch(actionType)
			{
				case "FIND":
				    newEntity = ExecCRMFind(srvc,actionNode,docProperties,parentEntity,filePath);
				    // When a FIND misses and VITAL is not exactly "TRUE", processing goes on with
				    // a null entity, so child ATTACH, SAVESP or CREATE actions then fail with
				    // "Parent entity is undefined".
				    if(newEntity==null)
				    {
				    	bool bVital = actionNode.SelectSingleNode("VITAL").InnerText.Trim()=="TRUE";
				    	if(bVital)
				    	{
				    		res.Result=eDocDefinitions.CustomActionResType.Error;
				    		res.ErrorMessage="Action FIND; entity: " + actionNode.SelectSingleNode("ENTITY").InnerText.Trim() + " not found";
						 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: " + res.ErrorMessage);
				    		return res;
				    	}
				    }
					WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + ". Entity found.");
				    break;
				case "ATTACH":
				    if(parentEntity==null)
				    {
				    	res.Result=eDocDefinitions.CustomActionResType.Error;
				    	res.ErrorMessage="Action ATTACH. Parent entity is undefined";
					 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: " + res.ErrorMessage);
				     	return res;
				    }
					// ExecCRMAnnotation's result replaces this node's result, so its error message
					// reaches the caller as is.
					res = ExecCRMAnnotation(srvc,filePath,parentEntity.LogicalName,parentEntity.Id);
					if(res.Result!=eDocDefinitions.CustomActionResType.Success)
					{
					 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: " + res.ErrorMessage);
						return res;
					}
					 WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " completed");
				    break;
				case "SAVESP":
				    if (parentEntity == null)
				    {
				    	res.Result=eDocDefinitions.CustomActionResType.Error;
				    	res.ErrorMessage="Action SAVESP. Parent entity is undefined";
					 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: " + res.ErrorMessage);
				     	return res;
				    }
				    // Resolves the parent's SharePoint folder first; a record with no document
				    // location fails here with "Action SAVESP. NOLOCATION".
				    CRMAnnotationBase.CRMSharePointLocation spLocation = ExecCRMSharePointLocation(srvc,parentEntity.Id);
				    if (!string.IsNullOrEmpty(spLocation.ErrorMessage))
				    {
				    	res.Result=eDocDefinitions.CustomActionResType.Error;
				    	res.ErrorMessage = "Action SAVESP. " + spLocation.ErrorMessage;
					 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: cannot find SP location. " + res.ErrorMessage);
				    	return res;
				    }
					 WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " location found. ");
				    spLocation.FilePath = filePath;
				    // Whether the save worked is judged only by ErrorMessage still being empty
				    // afterwards.
				    this.SaveToSharePoint(spLocation);
				    if (!string.IsNullOrEmpty(spLocation.ErrorMessage))
				    {
				    	res.Result=eDocDefinitions.CustomActionResType.Error;
				    	res.ErrorMessage = "Action SAVESP. " + spLocation.ErrorMessage;
					 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: actual save to SP location. " + res.ErrorMessage);
				    	return res;
				    }
					 WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " actual save to SP location completed. " + res.ErrorMessage);
				    break;

				case "CREATE":
				    try
				    {
					    // Exceptions from ExecCRMCreate, including a missing parent or an
					    // unsupported attribute type, are caught here and returned as an Error
					    // result instead of being thrown.
					    newEntity =  ExecCRMCreate(srvc,actionNode,docProperties,newEntity,filePath);
				    }
					catch(Exception err)
				    {
				    	res.Result=eDocDefinitions.CustomActionResType.Error;
				    	res.ErrorMessage="Action CREATE. " + err.Message;
					 	WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: " + res.ErrorMessage);
				    	return res;
				    }
					 WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " completed. ");
				    break;
				default: 
			    	res.Result=eDocDefinitions.CustomActionResType.Error;
			    	res.ErrorMessage="Unknown action type: " + actionType;
					WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " ERROR: " + res.ErrorMessage);
			     	return res;
			}
			XmlNodeList ndaction= actionNode.SelectNodes("ACTION");
			foreach(XmlNode nd in ndaction)
			{
				res = ExecCRMAction(srvc,nd,filePath,docProperties,newEntity);	
				if(res.Result!=eDocDefinitions.CustomActionResType.Success)
				{
					break;
				}
			}
            WriteToLog("AnnotationCreator.ExecCRMAction " + actionType + " End. Result: " + res.ErrorMessage);			
			return res;
		}
		
		/// <summary>
		/// Entry point for a full action definition: reads DISCOVERY and ORGNAME, connects with the
		/// two-argument GetOrganizationService, and runs each top-level ACTION in order, stopping
		/// at the first failure. The discovery URL is passed on exactly as configured. Top-level
		/// actions receive a null parent, so only FIND can succeed at that level; ATTACH, SAVESP
		/// and CREATE there report an undefined parent. Exceptions such as a missing DISCOVERY
		/// element become an Error result.
		/// </summary>
		public override eDocDefinitions.CustomActionResult ExecCustomActions(XmlNode actionDefinition, string filePath, eDocDefinitions.ExternalPropertiesCollection docProperties )
		{
            WriteToLog("AnnotationCreator.ExecCustomActions Start");
			eDocDefinitions.CustomActionResult res = new eDocDefinitions.CustomActionResult();
			res.Result=eDocDefinitions.CustomActionResType.Success;
			try
			{
			  string discoveryUrl = actionDefinition.SelectSingleNode("DISCOVERY").InnerText.Trim();
			  string orgName = actionDefinition.SelectSingleNode("ORGNAME").InnerText.Trim();
			  CRMAuth crmconnector=new CRMAuth();
			  crmconnector.SetLogStatus(mLog,mLogPath);
			  crmconnector.OnGetCredentials += this.crmconnector_OnGetCredentials;
			  using (Microsoft.Xrm.Sdk.Client.OrganizationServiceProxy organizationProxy = crmconnector.GetOrganizationService(discoveryUrl,orgName))
			  {
				if (organizationProxy == null)
				{
					res.Result=eDocDefinitions.CustomActionResType.Error;
					res.ErrorMessage = "Authentication failed";
					return res;
				}
				organizationProxy.EnableProxyTypes();
				WriteToLog("AnnotationCreator.ExecCustomActions. Authentication completed");
				Microsoft.Xrm.Sdk.IOrganizationService service = organizationProxy;
				XmlNodeList ndactions= actionDefinition.SelectNodes("ACTION");
				foreach(XmlNode nd in ndactions)
				{
					res = ExecCRMAction(service,nd,filePath,docProperties,null);	
					if(res.Result!=eDocDefinitions.CustomActionResType.Success)
						return res;
				}
			  }
			}
		   catch (System.Exception error)
		   {
				WriteToLog("AnnotationCreator.ExecCustomActions ERROR: " + error.Message);
				 res.Result=eDocDefinitions.CustomActionResType.Error;
				 res.ErrorMessage=error.Message;
		   }
           WriteToLog("AnnotationCreator.ExecCustomActions End");
		   return res;	
        }
        /// <summary>
        /// Bridges the connector's credential request to the host's GetCRMCredentials: the request
        /// is copied into a CRMAuthData, answered, and the answers copied back into the same
        /// UserAuthData instance the connector passed in. domainRequired is only copied in, because
        /// it is an input for the host, not an answer.
        /// </summary>
        private void crmconnector_OnGetCredentials(UserAuthData udata)
        {
            CRMAnnotationBase.CRMAuthData authdata = new CRMAnnotationBase.CRMAuthData();
            authdata.domainRequired=udata.domainRequired;
            authdata.userDomain=udata.userDomain;
            authdata.userName=udata.userName;
            authdata.userPass=udata.userPass;
		    authdata.requestCanceledByUser=udata.requestCanceledByUser;
		    authdata.savedCredentialsAllowed=udata.savedCredentialsAllowed;
			GetCRMCredentials(authdata);
			WriteToLog("crmconnector_OnGetCredentials. Credentials received from user");
			udata.userDomain = authdata.userDomain;
			udata.userName = authdata.userName;
			udata.userPass = authdata.userPass;					
			udata.savedCredentialsAllowed = authdata.savedCredentialsAllowed;					
			udata.requestCanceledByUser= authdata.requestCanceledByUser;					
        }

	}
    /// <summary>
    /// Credentials request and answer passed to the OnGetCredentials handler. Because it is a
    /// class, the handler's changes land on the instance the connector holds, which is how the user
    /// name, password, domain and cancel flag get back to it.
    /// </summary>
    public class UserAuthData
    {
   	 public string userName;
     public string userDomain;
     public string userPass;
     public bool savedCredentialsAllowed;
     public bool requestCanceledByUser;
     public bool domainRequired;
    public UserAuthData()
    {
    }
    }
}
