/*
 * Holds a page plus flags for showing its comments and comment form.
 */
using EC.Models;

namespace EC.ViewModels
{
    public class PostFooterViewModel
    {
        public Page Page { get; set; }

        public bool ShowComments { get; set; }

        public bool ShowAddNewCommentPanel { get; set; }
    }
}
