/*
 * Which text of a web element to read; each member takes its display name from the localized
 * Resources strings.
 */
using System.ComponentModel.DataAnnotations;
using Web.Core.Properties;

namespace Web.Core.Enums {
    public enum WebTextType {
        [Display(ResourceType = typeof(Resources), Name = nameof(Resources.WebTextType_Text))]
        Text,
        [Display(ResourceType = typeof(Resources), Name = nameof(Resources.WebTextType_InnerText))]
        InnerText,
    }
}
