using System;
using System.ComponentModel.DataAnnotations;

namespace EC.Models.Validations
{
    /// <summary>
    /// Determine whether page slug is valid
    /// </summary>
    public class AdminAreaValidation : ValidationAttribute
    {
        /// <summary>
        /// Determines whether the specified value of the object is valid.
        /// </summary>
        /// <returns>
        /// true if the specified value is valid; otherwise, false.
        /// </returns>
        /// <param name="value">The value of the specified validation object on which the <see cref="T:System.ComponentModel.DataAnnotations.ValidationAttribute"/> is declared. </param>
        public override bool IsValid(object value)
        {
            // Check lowercase content for a leading "admin"
            bool validSlug = (value ?? String.Empty).ToString().ToLower().IndexOf("admin", StringComparison.Ordinal) != 0;

            // Get and return result (fail if it starts with "admin")
            return validSlug;
        }
    }
}
