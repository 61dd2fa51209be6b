using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Web.Security;
using EC.Resources;

namespace EC.Models.Validations
{
    /// <summary>
    /// The length of the password
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited=true)]
    public sealed class ValidatePasswordLengthAttribute : ValidationAttribute, IClientValidatable
    {
        /// <summary>
        /// Read from the membership provider when the attribute instance is created, so the
        /// provider must already be configured.
        /// </summary>
        private readonly int minCharacters = Membership.Provider.MinRequiredPasswordLength;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidatePasswordLengthAttribute" /> class.
        /// </summary>
        public ValidatePasswordLengthAttribute()
            : base(EditorLocalization.ValidatePasswordLengthAttribute_must_be_at_least_characters_long_)
        {
        }

        /// <summary>
        /// Applies formatting to a specified error message.
        /// </summary>
        /// <param name="name">The name to include in the formatted message.</param>
        /// <returns>
        /// A formatted error message.
        /// </returns>
        public override string FormatErrorMessage(string name)
        {
            // Placeholder {0} receives the field name and {1} the minimum length, for example
            // "Password", 6.
            return String.Format(CultureInfo.CurrentCulture, ErrorMessageString,
                                 new object[] { name, minCharacters });
        }

        /// <summary>
        /// Determines whether a specified object is valid.
        /// </summary>
        /// <param name="value">The object to validate.</param>
        /// <returns>
        /// true if the specified object is valid; otherwise, false.
        /// </returns>
        public override bool IsValid(object value)
        {
            var valueAsString = value as string;
            // Null or non-string values fail. A minimum of 0 accepts an empty string.
            return (valueAsString != null && valueAsString.Length >= minCharacters);
        }

        /// <summary>
        /// When implemented in a class, returns client validation rules for that class.
        /// </summary>
        /// <param name="metadata">The model <see cref="T:System.Web.Mvc.ModelMetadata"/>.</param>
        /// <param name="context">The controller context.</param>
        /// <returns>
        /// The client validation rules for this validator.
        /// </returns>
        public IEnumerable<ModelClientValidationRule> GetClientValidationRules(ModelMetadata metadata, ControllerContext context)
        {
            // The browser applies a length rule from the minimum up to int.MaxValue, which gives
            // the same check as IsValid for strings.
            return new[] {new ModelClientValidationStringLengthRule(FormatErrorMessage(metadata.GetDisplayName()), minCharacters, int.MaxValue)};
        }
    }
}
