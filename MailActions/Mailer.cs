/*
 * Creates an Outlook mail item through COM late binding from a semicolon-separated list of paths,
 * then shows it. The action "attach" adds each path as an attachment; any other action fills an
 * HTML body with one link per path.
 */
using System;
using System.IO;
using MailActionsBase;

namespace MailActions
{
    public class Mailer : MailBase
    {
        private const int olMailItem = 0;
        private const int olFormatHTML = 2;

        public override void CreateMail(string action, string urls)
        {
            string[] files;
            // An empty string still yields one empty entry, which is attached or linked like any
            // other.
            files = urls.Split(';');

            dynamic app = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
            dynamic eMail = app.CreateItem(olMailItem);

          
            if (action == "attach")
            {
                dynamic attachments = eMail.Attachments;
                foreach(string file in files)
                {
                    // The position argument puts each attachment just past the current body text.
                    attachments.Add(file, Type.Missing, eMail.Body.Length + 1, file);
                }

            }
            else
            {
                eMail.BodyFormat = olFormatHTML;
                string attachments = "";


                foreach (string file in files)
                {
                    attachments += string.Format("<a href='{0}'>{1}</a><br/>", file, Path.GetFileName(file));
                }

                eMail.HTMLBody = attachments;
            }

        
            // Passing 0 shows the window non-modally, so the call returns while the mail stays
            // open.
            eMail.display(0);

        }


        public void AddAttachment ()
        {
        }
        
    }
}
