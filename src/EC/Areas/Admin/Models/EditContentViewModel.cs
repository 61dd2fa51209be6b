/*
 * Carries one piece of editable content text for the admin area.
 */
using System.ComponentModel.DataAnnotations;

namespace EC.Areas.Admin.Models
{
    public class EditContentViewModel
    {
        public string Content {get;set;}
    }
}
