using IDComponent.AppResource;

namespace IDComponent.Localization
{
    /// <summary>
    /// English message texts, read from Data/Messages.txt (key=text).
    /// </summary>
    public static class LocalizationResourceManager
    {
        private static readonly ResourceDictionary messages = new ResourceDictionary("Messages.txt");

        /// <summary>The message for the key; an unknown key gives the key itself.</summary>
        public static string GetLocalizedMessage(string key)
        {
            string text = messages.GetResource(key);
            return text.Length > 0 ? text : key;
        }
    }
}
