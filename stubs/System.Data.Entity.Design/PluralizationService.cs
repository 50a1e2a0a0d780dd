/* Stand-in for the PluralizationService of the .NET Framework's System.Data.Entity.Design, which
   Mono does not ship: only the members that Effinator calls, handing the work to Pluralize.NET. */
using System.Globalization;
using Pluralize.NET;

namespace System.Data.Entity.Design.PluralizationServices
{
    public class PluralizationService
    {
        private readonly Pluralizer _pluralizer = new Pluralizer();

        private PluralizationService()
        {
        }

        /// <summary>
        /// Like the framework's service, only English is supported.
        /// </summary>
        public static PluralizationService CreateService(CultureInfo culture)
        {
            // A null culture throws NullReferenceException here, where the framework throws
            // ArgumentNullException.
            if (culture.TwoLetterISOLanguageName != "en")
                throw new NotImplementedException("Pluralization is supported for English only.");

            return new PluralizationService();
        }

        public bool IsPlural(string word)
        {
            return _pluralizer.IsPlural(word);
        }

        public bool IsSingular(string word)
        {
            return _pluralizer.IsSingular(word);
        }

        public string Pluralize(string word)
        {
            return _pluralizer.Pluralize(word);
        }

        public string Singularize(string word)
        {
            return _pluralizer.Singularize(word);
        }
    }
}
