/*
 * Builds one sample configuration and passes it through the shared FileStore singleton: an XML
 * file written gzip-compressed and read back, a JSON file, an HTML status page, a
 * semicolon-separated export read back, and raw byte and text files in a data subfolder. It ends
 * by zipping that subfolder behind a password. Most steps print only their success flag; the HTML
 * step also prints its error text. The order matters at the end: the two Save calls must fill the
 * data folder before CompressFolder zips it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NORBETRA.Portation;

namespace NORBETRA.Portation.Example
{
    /// <summary>
    /// Does a configurator's part: saves and loads its files through FileStore.Instance in the
    /// folder given as the first argument, and prints each result.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one argument is accepted; otherwise the usage line is printed and the exit
            // code is 1, before any folder is created.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: NORBETRA.Portation.Example <output folder>");
                return 1;
            }

            // CreateDirectory also succeeds when the folder already exists, and FullName makes a
            // relative argument absolute for every later Path.Combine.
            var folder = Directory.CreateDirectory(args[0]).FullName;
            var store = FileStore.Instance;

            var portation = new ConfigurationPortation { Version = "2.1", HwVersion = "B", Title = "Pump station", FmType = "FM3", SpecId = 4 };
            portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem { Id = 1, Value = "on" });
            portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem { Id = 2, Value = "42" });

            var settingsPath = Path.Combine(folder, "settings.xml.gz");
            Console.WriteLine($"XmlSerialize (gzip): {store.XmlSerialize(portation, settingsPath, true).IsSuccess}");
            // The gzip flag must match the write; the tests expect a compressed file read without
            // it to fail.
            var settings = store.XmlDeserialize<ConfigurationPortation>(settingsPath, true);
            // A failed load carries default(T) as its value, so the null-conditional operator
            // avoids a NullReferenceException here.
            Console.WriteLine($"XmlDeserialize (gzip): {settings.IsSuccess}, title {settings.Value?.Title}");

            Console.WriteLine($"JsonSerialize: {store.JsonSerialize(portation, Path.Combine(folder, "settings.json")).IsSuccess}");

            var statuses = new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("Mode", 3),
                new KeyValuePair<string, object>("State", "Ok"),
                new KeyValuePair<string, object>("Pressure", 1.5),
            };
            var html = store.HtmlSerialize(statuses, Path.Combine(folder, "statuses.html"));
            Console.WriteLine($"HtmlSerialize: {html.IsSuccess} {html.Error}");

            var exportPath = Path.Combine(folder, "export.cfg");
            Console.WriteLine($"SemiColonSeparated: {store.SemiColonSeparated(portation, exportPath).IsSuccess}");
            var imported = store.SemiColonSeparatedDeserialize(exportPath);
            Console.WriteLine($"SemiColonSeparatedDeserialize: {imported.IsSuccess}, {imported.Value?.ConfigurationPortationItems.Count} items");

            // The data subfolder is not created beforehand; the tests expect Save to create
            // missing folders.
            Console.WriteLine($"Save bytes: {store.Save(Path.Combine(folder, "data", "raw.bin"), new byte[] { 1, 2, 3 })}");
            Console.WriteLine($"Save text: {store.Save(Path.Combine(folder, "data", "note.txt"), new StringBuilder("saved by the example"))}");

            // This zips the folder filled by the two Save calls above, so it has to come after
            // them.
            Console.WriteLine($"CompressFolder: {store.CompressFolder(Path.Combine(folder, "data.zip"), "secret", Path.Combine(folder, "data"))}");
            return 0;
        }
    }
}
