using System.Resources;

namespace CE_AppRes
{
    /// <summary>The texts of Strings.resx, shared by the agent and the content provider.</summary>
    internal static class Strings
    {
        /// <summary>
        /// The base name must match the embedded Strings.resx manifest name, or the getters throw
        /// MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager Resources = new ResourceManager("CE_AppRes.Strings", typeof(Strings).Assembly);

        /// <summary>The module's description.</summary>
        internal static string PropDescriptionValue => Resources.GetString(nameof(PropDescriptionValue));

        /// <summary>Shown for a value that the module can't give, such as its firmware version.</summary>
        internal static string DefaultUnavailableValue => Resources.GetString(nameof(DefaultUnavailableValue));

        /// <summary>Shown for a value not known yet, such as the radio's port.</summary>
        internal static string DefaultUnknownValue => Resources.GetString(nameof(DefaultUnknownValue));

        /// <summary>The radio's entry in the serial port list; {0} is its port.</summary>
        internal static string CE_RadioPortValue => Resources.GetString(nameof(CE_RadioPortValue));
    }
}
