/*
 * Holds a tag's id, edited through the GridForeignKey template.
 */
using System.ComponentModel.DataAnnotations;

namespace EC.Areas.Admin.Models
{
    public class PageTag
    {
        [UIHint("GridForeignKey")]
        public long TagId { get; set; }
    }
}
