using System;

namespace Web.Core.VisualProvider {
    /// <summary>
    /// Names the provider that lets a user pick the value of a property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class VisualProviderAttribute : Attribute {
        public VisualProviderAttribute(Type providerType) {
            ProviderType = providerType;
        }

        public Type ProviderType { get; }
    }
}
