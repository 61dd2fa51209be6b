/*
 * Describes one server file or directory by its name and its full path.
 */
using System.Web;

namespace EC.Areas.Admin.Models {
    public class ServerFile {
        public string Name { get; set; }
        public string FullPath { get; set; }
        public bool IsDirectory { get; set; }
    }
}
