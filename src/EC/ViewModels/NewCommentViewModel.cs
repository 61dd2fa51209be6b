/*
 * Pairs a comment with a page id and a message for a view.
 */
using EC.Models;

namespace EC.ViewModels
{
    public class NewCommentViewModel
    {
        public Comment Comment { get; set; }

        public long PageId { get; set; }

        public string Message { get; set; }
    }
}
