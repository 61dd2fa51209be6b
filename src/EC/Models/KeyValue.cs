/*
 * Entity mapping a string key, its primary key, to a string value.
 */
using System.ComponentModel.DataAnnotations;

namespace EC.Models
{
    public class KeyValue
    {
        [Key]
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
