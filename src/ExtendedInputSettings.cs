/*
 * Holds the numeric-string and card-slider input flags plus the numeric-string tab title.
 */
namespace Resto.Front.Api.SyveTor
{
    // Property bag
    internal class ExtendedInputSettings
    {
        public bool EnableNumericString { get; set; }
        public bool EnableCardSlider { get; set; }
        public string TabTitleNumericString { get; set; }
    }
}
