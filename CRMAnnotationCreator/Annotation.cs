/*
 * Early-bound form of the CRM annotation (note) entity: each property reads or writes the
 * inherited attribute collection under the field's logical name, so a value set here is what the
 * SDK sends when the entity is created or updated. The assembly attribute lets an
 * OrganizationServiceProxy with proxy types enabled return this class for annotation records.
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

[assembly: ProxyTypesAssembly]

namespace CRMAnnotationCreator
{
    /// <summary>
    /// The CRM note (annotation) entity, early bound.
    /// </summary>
    [DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts")]
    [EntityLogicalName("annotation")]
    public class Annotation : Entity
    {
        public const string EntityLogicalName = "annotation";

        public Annotation() : base(EntityLogicalName)
        {
        }

        /// <summary>
        /// The setter writes the key both to the entity's Id and to the annotationid attribute, so
        /// it is sent whichever of the two the service reads; the getter uses Id only.
        /// </summary>
        [AttributeLogicalName("annotationid")]
        public override Guid Id
        {
            get { return base.Id; }
            set
            {
                base.Id = value;
                SetAttributeValue("annotationid", value);
            }
        }

        [AttributeLogicalName("subject")]
        public string Subject
        {
            // GetAttributeValue gives null when the attribute is absent, so an unset field reads
            // as null rather than throwing.
            get { return GetAttributeValue<string>("subject"); }
            set { SetAttributeValue("subject", value); }
        }

        [AttributeLogicalName("objectid")]
        public EntityReference ObjectId
        {
            get { return GetAttributeValue<EntityReference>("objectid"); }
            set { SetAttributeValue("objectid", value); }
        }

        [AttributeLogicalName("objecttypecode")]
        public string ObjectTypeCode
        {
            get { return GetAttributeValue<string>("objecttypecode"); }
            set { SetAttributeValue("objecttypecode", value); }
        }

        [AttributeLogicalName("filename")]
        public string FileName
        {
            get { return GetAttributeValue<string>("filename"); }
            set { SetAttributeValue("filename", value); }
        }

        [AttributeLogicalName("mimetype")]
        public string MimeType
        {
            get { return GetAttributeValue<string>("mimetype"); }
            set { SetAttributeValue("mimetype", value); }
        }

        /// <summary>
        /// Holds the attachment content as Base64 text, which goes with FileName and MimeType.
        /// </summary>
        [AttributeLogicalName("documentbody")]
        public string DocumentBody
        {
            get { return GetAttributeValue<string>("documentbody"); }
            set { SetAttributeValue("documentbody", value); }
        }
    }
}
