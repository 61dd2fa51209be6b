/*
 * Keeps a PortalRole as its member name; the implicit conversions let User.PortalRole be assigned
 * and read as the enum.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EC.Models
{
    /// <summary>
    /// Stores a PortalRole by its name in the column PortalRole_Value.
    /// </summary>
    [ComplexType]
    public class PortalRoleWrapper
    {
        [StringLength(10)]
        public string Value { get; set; }

        public static implicit operator PortalRoleWrapper(PortalRole role)
        {
            // A role value without a name stores a null Value, which the reverse conversion cannot
            // parse.
            return new PortalRoleWrapper { Value = Enum.GetName(typeof(PortalRole), role) };
        }

        public static implicit operator PortalRole(PortalRoleWrapper wrapper)
        {
            return (PortalRole)Enum.Parse(typeof(PortalRole), wrapper.Value);
        }
    }
}
