/*
 * Limits the Telerik editor's file browser to a single Content/UserFiles folder, creating that
 * folder on disk if it is missing. ContentPaths rebuilds and checks the folder each time it is
 * read.
 */
using System.IO;
using Telerik.Web.Mvc.UI;

namespace EC.Areas.Admin.Controllers
{
    public class PictureBrowserController : EditorFileBrowserController
    {
        private const string ContentFolderRoot = "~/Content/";

        public override string[] ContentPaths
        {
            get
            {
                return new[] { CreateUserFolder()};
            }
        }

        private string CreateUserFolder()
        {
            var folderName = Path.Combine(ContentFolderRoot, "UserFiles");
            var pathToCreate = Server.MapPath(folderName);
            if (!Directory.Exists(pathToCreate))
            {
                Directory.CreateDirectory(pathToCreate);
            }

            return folderName;
        }
    }
}
