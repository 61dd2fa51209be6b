/*
 * Converts between CrudOperation and its member name, so an entity can hold this wrapper while
 * code assigns and reads the plain enum.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EC.Models
{
    /// <summary>
    /// Stores a CrudOperation by its name in the column Operation_Value.
    /// </summary>
    [ComplexType]
    public class CrudOperationWrapper
    {
        [StringLength(10)]
        public string Value { get; set; }

        public static implicit operator CrudOperationWrapper(CrudOperation operation)
        {
            return new CrudOperationWrapper { Value = Enum.GetName(typeof(CrudOperation), operation) };
        }

        public static implicit operator CrudOperation(CrudOperationWrapper wrapper)
        {
            // Parsing is case-sensitive, and a null or unknown Value makes Enum.Parse throw.
            return (CrudOperation)Enum.Parse(typeof(CrudOperation), wrapper.Value);
        }
    }
}
