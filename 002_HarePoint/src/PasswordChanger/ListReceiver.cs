/*
 * Blocks adding, deleting or updating fields on any list this receiver is attached to: each
 * handler lets the base run, then cancels the event with a fixed error message shown to the user.
 */
using System.Collections.Generic;

namespace HarePoint.PasswordChanger
{
    /// <summary>
    /// List Event Receiver
    /// </summary>
    internal class ListReceiver : Microsoft.SharePoint.SPListEventReceiver
    {
        const string errorMessage = "You cannot delete/modify HarePoint Password Change's lists";

        /// <summary>
        /// Status CancelWithError together with ErrorMessage makes SharePoint stop the change and
        /// report the message.
        /// </summary>
        private void CancelEvent(Microsoft.SharePoint.SPListEventProperties properties)
        {
            properties.Cancel = true;
            properties.ErrorMessage = errorMessage;
            properties.Status = Microsoft.SharePoint.SPEventReceiverStatus.CancelWithError;
        }
        /// <summary>
        /// Only these three field events are overridden, so other list events on the list still go
        /// through.
        /// </summary>
        public override void FieldAdding(Microsoft.SharePoint.SPListEventProperties properties)
        {
            base.FieldAdding(properties);
            CancelEvent(properties);
        }
        public override void FieldDeleting(Microsoft.SharePoint.SPListEventProperties properties)
        {
            base.FieldDeleting(properties);
            CancelEvent(properties);
        }
        public override void FieldUpdating(Microsoft.SharePoint.SPListEventProperties properties)
        {
            base.FieldUpdating(properties);
            CancelEvent(properties);
        }
    }
}
