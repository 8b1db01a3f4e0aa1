// Zastępnik narzędzia aktualizacji (AutoFtp.Exe), który nie należy do tego projektu. Na czas
// pracy zakłada plik AutoFtp.Dat, kopiuje każdy plik z folderu podanego w zmiennej środowiska
// AutoFtpDir do bieżącego folderu z ostatnią literą nazwy zmienioną na "_" (Foo.Dll -> Foo.Dl_)
// i kończy pracę.
using System;
using System.IO;

static class AutoFtp
{
    static void Main()
    {
        File.WriteAllText("AutoFtp.Dat", "");
        foreach (string cPlik in Directory.GetFiles(Environment.GetEnvironmentVariable("AutoFtpDir")))
        {
            string cNazwa = Path.GetFileName(cPlik);
            File.Copy(cPlik, cNazwa.Substring(0, cNazwa.Length - 1) + "_", true);
        }
        File.Delete("AutoFtp.Dat");
    }
}
