namespace EC.Resources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class EditorLocalization {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal EditorLocalization() {
        }
        
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("EC.Resources.EditorLocalization", typeof(EditorLocalization).Assembly);
                }
                return resourceMan;
            }
        }
        
        public static string ValidatePasswordLengthAttribute_must_be_at_least_characters_long_ {
            get {
                return ResourceManager.GetString("ValidatePasswordLengthAttribute_must_be_at_least_characters_long_", resourceCulture);
            }
        }
    }
}
