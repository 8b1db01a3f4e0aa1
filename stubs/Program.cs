// Zastępnik głównego programu (Program.Exe), który nie należy do tego projektu. Dopisuje
// parametry, z którymi go uruchomiono, jako jeden wiersz do pliku o swojej nazwie z końcówką
// .Log (Program.Log) w bieżącym folderze i kończy pracę.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.ChangeExtension(AppDomain.CurrentDomain.FriendlyName, "Log"), string.Join(" ", args) + "\n");
    }
}
