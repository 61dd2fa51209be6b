using System.Collections.Generic;
using EC.Models;

namespace EC.ViewModels
{
    public class DynamicPagesViewModel
    {
        public List<Page> Pages { get; set; }

        public Layout Layout { get; set; }

        public bool ShowPrevious { get; set; }

        public bool ShowNext { get; set; }

        public int TotalPage { get; set; }

        public int CurrentPage { get; set; }

        /// <summary>
        /// The address the page number is appended to, e.g. "page" or "category/bloging".
        /// </summary>
        public string Paging { get; set; }

        public string FilterDescription { get; set; }
    }
}
