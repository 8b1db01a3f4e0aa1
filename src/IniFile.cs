using System;
using System.IO;

namespace Ini
{
    /// <summary>
    /// Odczyt pliku INI tak, jak czyta go Windows: wiersze [Sekcja] i klucz=wartość, nazwy
    /// porównywane bez względu na wielkość liter, wartości bez spacji na końcach. Brak pliku,
    /// sekcji lub klucza daje "".
    /// </summary>
    public class IniFile
    {
        private string cPath;

        public IniFile(string INIPath)
        {
            cPath = INIPath;
        }

        public string IniReadValue(string Section, string Key)
        {
            bool lSekcja = false;
            if (!File.Exists(cPath))
            {
                return "";
            }
            foreach (string cLinia in File.ReadAllLines(cPath))
            {
                string cTekst = cLinia.Trim();
                int nPoz = cTekst.IndexOf('=');
                if (cTekst.StartsWith("[") && cTekst.EndsWith("]"))
                {
                    lSekcja = string.Equals(cTekst.Substring(1, cTekst.Length - 2), Section, StringComparison.OrdinalIgnoreCase);
                }
                else if (lSekcja && nPoz > 0 && string.Equals(cTekst.Substring(0, nPoz).Trim(), Key, StringComparison.OrdinalIgnoreCase))
                {
                    return cTekst.Substring(nPoz + 1).Trim();
                }
            }
            return "";
        }
    }
}
