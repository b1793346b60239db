/*
 * Provides fixed meeting-invitation texts in several languages, keyed by language code. Each entry
 * holds the same five phrases about joining by link and dialing in.
 */
using System.Collections.Generic;

namespace LorroRix
{
    public class LocalizedStrings
    {
        /// <summary>
        /// Has a public setter, so the whole table can be replaced after construction.
        /// </summary>
        public Dictionary<string, Strings> StringsByLanguageCode { get; set; }

        public LocalizedStrings()
        {
            // Seven entries. The keys are lowercase and the default dictionary comparer is
            // case-sensitive, so a lookup with "en-US" finds nothing unless the caller lowercases
            // the code first. The "en" and "en-us" entries hold identical texts.
            StringsByLanguageCode = new Dictionary<string, Strings>
            {
                { "en", new Strings { JoinByLink= "Please join the meeting at your scheduled time using the link", DialInNumberWithPin = "Dial-in number (for mobile phones only)", DialInNumber = "Dial-in number", MorePhoneNumbers = "Find a local number", ConferenceIdNumber= "Conference ID number"} },
                { "en-us", new Strings { JoinByLink= "Please join the meeting at your scheduled time using the link", DialInNumberWithPin = "Dial-in number (for mobile phones only)", DialInNumber = "Dial-in number", MorePhoneNumbers = "Find a local number", ConferenceIdNumber= "Conference ID number"} },
                { "it", new Strings { JoinByLink= "Per favore unisciti alla riunione all'orario previsto utilizzando il link", DialInNumberWithPin = "Digita numero (solo per dispositivi mobile)", DialInNumber = "Digita numero", MorePhoneNumbers = "Trova un numero locale", ConferenceIdNumber= "Numero ID della conferenza"} },
                { "fr", new Strings { JoinByLink= "Veuillez rejoindre la réunion à l'heure prévue en utilisant le lien", DialInNumberWithPin = "Numéro d'appel (uniquement pour les téléphones portables)", DialInNumber = "Numéro d'appel", MorePhoneNumbers = "Trouver un numéro local", ConferenceIdNumber= "Numéro ID de la conférence"} },
                { "de", new Strings { JoinByLink= "Bitte nehmen Sie an dem Meeting zu Ihrer geplanten Zeit teil, indem Sie den Link verwenden", DialInNumberWithPin = "Einwahlnummer (nur für Mobil-Telefone)", DialInNumber = "Einwahlnummer", MorePhoneNumbers = "Lokale Nummer finden", ConferenceIdNumber= "Konferenz ID-Nummer"} },
                { "es", new Strings { JoinByLink= "Por favor, únase a la reunión a su hora programada usando el enlace", DialInNumberWithPin = "Número de marcación (solo para teléfonos móviles)", DialInNumber = "Número de marcación", MorePhoneNumbers = "Encuentra el número local", ConferenceIdNumber= "Número ID conferencia"} },
                { "et", new Strings { JoinByLink= "Liituge koosolekuga määratud ajal, kasutades linki", DialInNumberWithPin = "Sissehelistamisnumber (ainult mobiiltelefonide jaoks)", DialInNumber = "Sissehelistamise number", MorePhoneNumbers = "Leidke kohalik number", ConferenceIdNumber= "Konverentsi ID number"} },
            };
        }

        /// <summary>
        /// One language's texts. Every entry above sets all five properties, so none of them is
        /// null in the built-in table.
        /// </summary>
        public class Strings
        {
            public string JoinByLink { get; set; }
            public string DialInNumberWithPin { get; set; }
            public string DialInNumber { get; set; }
            public string MorePhoneNumbers { get; set; }
            public string ConferenceIdNumber { get; set; }
        }
    }
}
