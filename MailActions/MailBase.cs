namespace MailActionsBase
{
    public class MailBase
    {
        /// <summary>
        /// Base version does nothing; mail plug-ins override it.
        /// </summary>
        public virtual void CreateMail(string action, string urls)
        {
        }
    }
}
