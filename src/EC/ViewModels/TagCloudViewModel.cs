namespace EC.ViewModels
{
    public class TagCloudViewModel
    {
        public string Slug { get; set; }

        public string TagName { get; set; }

        /// <summary>
        /// The tag's share of all pages, from 0 to 20.
        /// </summary>
        public int Weight { get; set; }
    }
}
