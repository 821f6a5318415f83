using System.Resources;

namespace TalbeNia.Shared
{
    /// <summary>
    /// The program's texts, from its string resources (LocalText.resx)
    /// </summary>
    public class LocalText
    {
        private static LocalText _instance;
        private ResourceManager _resources = new ResourceManager(typeof(LocalText));

        public static LocalText GetInstance()
        {
            if (_instance == null)
            {
                _instance = new LocalText();
            }

            return _instance;
        }

        /// <summary>
        /// The text of the key; the key itself where the resources have none.
        /// </summary>
        public string GetAppText(string key)
        {
            return _resources.GetString(key) ?? key;
        }

        public string GetDomainText(string resourceID)
        {
            return GetAppText(resourceID);
        }
    }
}
