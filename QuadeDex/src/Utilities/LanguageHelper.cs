using System;
using System.Globalization;
using System.Windows;

namespace QuadeDex.Utilities
{
    public sealed class LanguageHelper
    {
        private const string LANGUAGE_URI = "/QuadeDex;component/src/Resources/Language/en.xaml";
        private const string RESOURCE_URI = "/QuadeDex;component/src/Resources/Resource.xaml";

        private static readonly LanguageHelper mInstance = new LanguageHelper();
        public static LanguageHelper Instance { get { return mInstance; } }

        private LanguageHelper()
        {
        }

        public string TwoLetterISOLanguageName
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; }
        }

        public void MergeLanguage(ResourceDictionary resources)
        {
            Merge(resources, LANGUAGE_URI);
        }

        public void MergeResource(ResourceDictionary resources)
        {
            Merge(resources, RESOURCE_URI);
        }

        private void Merge(ResourceDictionary resources, string uri)
        {
            try
            {
                resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri(uri, UriKind.Relative)));
            }
            catch (Exception ex)
            {
                Logger.LogHelper.Instance.LogError("Merge resource " + uri + " error = " + ex.ToString());
            }
        }
    }
}
