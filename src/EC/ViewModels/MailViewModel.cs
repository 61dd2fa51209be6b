/*
 * Carries the sender, recipient, subject and message of a mail, plus a page URL and title.
 */
#region Using Directives


#endregion

namespace EC.ViewModels {
    public class MailViewModel {
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public string PageUrl { get; set; }
        public string PageTitle { get; set; }
    }
}
