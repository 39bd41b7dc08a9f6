/*
 * Checks FileStore.Instance against real files in a fresh temporary folder. xUnit builds a new
 * instance of the class for each test and disposes it afterwards, so every test gets its own
 * folder, and the recursive delete removes whatever it wrote. That isolation is why several tests
 * can reuse the name export.cfg or settings.xml. Each test serializes the sample from Portation()
 * and then either reads it back and compares fields, or inspects the raw text, the zip entries or
 * the failed result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace NORBETRA.Portation.Tests
{
    public class FileStoreTests : IDisposable
    {
        /// <summary>
        /// CreateTempSubdirectory gives a uniquely named folder with the prefix "portation".
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory("portation").FullName;

        private FileStore Store => FileStore.Instance;

        public void Dispose()
        {
            // The delete must be recursive because tests create nested folders such as cfg/sub and
            // other/deep.
            Directory.Delete(_folder, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_folder, name);
        }

        /// <summary>
        /// The ids are listed as 10 and then 4 so that the round trips prove the order is kept
        /// rather than sorted, and the null Value exercises null handling in every format.
        /// </summary>
        private static ConfigurationPortation Portation()
        {
            var portation = new ConfigurationPortation { Version = "1.2", HwVersion = "hw3", Title = "Pump", FmType = "FM", SpecId = 7 };
            portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem { Id = 10, Value = "12:30" });
            portation.ConfigurationPortationItems.Add(new ConfigurationPortationItem { Id = 4, Value = null });
            return portation;
        }

        private static MemoryStream Utf8(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Only Title and SpecId are set, with element names matching the property names, so the
        /// other properties stay at their defaults.
        /// </summary>
        private const string PortationXml = "<ConfigurationPortation><Title>Pump</Title><SpecId>7</SpecId></ConfigurationPortation>";

        [Fact]
        public void XmlFromStream_ReadsObject_FailsOrThrowsOnMalformedXml()
        {
            var result = Store.XmlDeserialize<ConfigurationPortation>(Utf8(PortationXml));
            Assert.True(result.IsSuccess);
            Assert.Equal("Pump", result.Value.Title);
            Assert.Equal(7, Store.XmlDeserializeUnsafe<ConfigurationPortation>(Utf8(PortationXml)).SpecId);

            // On malformed XML the Result overload returns a failure, while the Unsafe overload
            // throws; ThrowsAny also accepts exceptions derived from InvalidOperationException.
            Assert.False(Store.XmlDeserialize<ConfigurationPortation>(Utf8("<Configuration")).IsSuccess);
            Assert.ThrowsAny<InvalidOperationException>(() => Store.XmlDeserializeUnsafe<ConfigurationPortation>(Utf8("<Configuration")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void XmlFile_RoundTrips(bool gzip)
        {
            var path = PathOf("settings.xml");
            Assert.True(Store.XmlSerialize(Portation(), path, gzip).IsSuccess);

            var loaded = Store.XmlDeserialize<ConfigurationPortation>(path, gzip);

            Assert.True(loaded.IsSuccess);
            Assert.Equal("Pump", loaded.Value.Title);
            Assert.Equal(new[] { 10, 4 }, loaded.Value.ConfigurationPortationItems.Select(i => i.Id));
        }

        [Fact]
        public void XmlFile_GzipReadWithoutFlag_Fails()
        {
            var path = PathOf("settings.xml.gz");
            Store.XmlSerialize(Portation(), path, true);

            // Reading gzip data without the flag must come back as a failure rather than as a
            // garbled object.
            Assert.False(Store.XmlDeserialize<ConfigurationPortation>(path).IsSuccess);
        }

        [Fact]
        public void XmlBytes_ReadsGzipOnly()
        {
            var path = PathOf("settings.xml.gz");
            Store.XmlSerialize(Portation(), path, true);

            // The byte-array overload reports success as a bool and accepts gzip data only: plain
            // XML bytes give false and leave the out value null.
            Assert.True(Store.XmlDeserialize(File.ReadAllBytes(path), out ConfigurationPortation fromGzip));
            Assert.Equal("Pump", fromGzip.Title);
            Assert.False(Store.XmlDeserialize(Encoding.UTF8.GetBytes(PortationXml), out ConfigurationPortation fromPlain));
            Assert.Null(fromPlain);
        }

        [Fact]
        public void Json_IsIndentedWithoutNulls()
        {
            var path = PathOf("portation.json");
            var portation = Portation();
            portation.Title = null;

            Assert.True(Store.JsonSerialize(portation, path).IsSuccess);

            var json = File.ReadAllText(path);
            // Matching "\n" plus two spaces checks the indentation whether lines end in LF or
            // CRLF; the null Title and the item's null Value must both be left out.
            Assert.Contains("\n  \"Version\": \"1.2\",", json);
            Assert.DoesNotContain("Title", json);
            Assert.DoesNotContain("\"Value\": null", json);
        }

        [Fact]
        public void Html_PutsStatusesIntoTemplate()
        {
            var path = PathOf("statuses.html");
            var statuses = new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("Mode", 3),
                new KeyValuePair<string, object>("State", "Ok"),
            };

            Assert.True(Store.HtmlSerialize(statuses, path).IsSuccess);

            var html = File.ReadAllText(path);
            Assert.Contains("<title>Statuses</title>", html);
            Assert.DoesNotContain("__#JsonReplacement", html);
            // 15 is the length of "var statuses = ". Each pair becomes its own single-property
            // object in list order, and CRLF is normalised so the comparison does not depend on
            // the platform.
            var json = html.Substring(html.IndexOf("var statuses = ") + 15);
            Assert.StartsWith("[\n  {\n    \"Mode\": 3\n  },\n  {\n    \"State\": \"Ok\"\n  }\n];", json.Replace("\r\n", "\n"));
        }

        [Fact]
        public void CompressFolder_ZipsRelativeEntriesBehindPassword()
        {
            var folder = Directory.CreateDirectory(PathOf("cfg")).FullName;
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "beta");
            var zipPath = PathOf("cfg.zip");

            Assert.True(Store.CompressFolder(zipPath, "secret", folder));

            using (var zip = new ZipFile(zipPath))
            {
                var entry = zip.GetEntry("sub/b.txt");
                // Entry names are relative to the zipped folder and use "/" separators; they are
                // sorted because the zip's entry order is not asserted.
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, zip.Cast<ZipEntry>().Select(e => e.Name).OrderBy(n => n));
                // Without the password, opening the encrypted entry throws a ZipException; once
                // the password is set, the same entry decrypts to "beta".
                Assert.Throws<ZipException>(() => { zip.GetInputStream(entry); });
                zip.Password = "secret";
                using (var reader = new StreamReader(zip.GetInputStream(entry)))
                {
                    Assert.Equal("beta", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void Save_WritesBytesAndTextIntoNewFolders()
        {
            // None of these parent folders exist, so Save has to create them.
            var bytesPath = PathOf(Path.Combine("new", "data.bin"));
            var textPath = PathOf(Path.Combine("other", "deep", "note.txt"));

            Assert.True(Store.Save(bytesPath, new byte[] { 1, 2, 3 }));

            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(bytesPath));
            Assert.True(Store.Save(textPath, new StringBuilder("hello")));
            Assert.Equal("hello", File.ReadAllText(textPath));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SemiColonExport_RoundTrips(bool gzip)
        {
            var path = PathOf("export.cfg");
            var exported = Portation();
            // The "ü" checks that non-ASCII text survives the export encoding, with and without
            // gzip.
            exported.Title = "Pümpe";
            Assert.True(Store.SemiColonSeparated(exported, path, gzip).IsSuccess);

            var imported = Store.SemiColonSeparatedDeserialize(path, gzip);

            Assert.True(imported.IsSuccess);
            var portation = imported.Value;
            Assert.Equal(new[] { "1.2", "hw3", "Pümpe", "FM" }, new[] { portation.Version, portation.HwVersion, portation.Title, portation.FmType });
            Assert.Equal(7, portation.SpecId);
            // The null Value prints as "4=" whether it comes back as null or as an empty string.
            Assert.Equal(new[] { "10=12:30", "4=" }, portation.ConfigurationPortationItems.Select(i => i.Id + "=" + i.Value));
        }

        [Fact]
        public void SemiColonExport_EscapesHeaderSeparators()
        {
            var path = PathOf("export.cfg");
            var portation = Portation();
            portation.Version = "1:2;3";
            portation.Title = "a;b";

            Store.SemiColonSeparated(portation, path);

            // ':' and ';' inside header values are written as '_', and on import '_' is read as
            // ':', so "1:2;3" comes back as "1:2:3" and the semicolon is lost.
            Assert.StartsWith("ConfigurationVersion:1_2_3;HwVersion:hw3;Title:a_b;", File.ReadAllText(path));
            var imported = Store.SemiColonSeparatedDeserialize(path).Value;
            Assert.Equal("1:2:3", imported.Version);
            Assert.Equal("a:b", imported.Title);
        }

        [Fact]
        public void SemiColonImport_DefaultsSpecIdWithoutSpecIdField()
        {
            var path = PathOf("export.cfg");
            // The header names "Spec" instead of "SpecId", so the import falls back to SpecId 1,
            // and "6:y" is read as a setting.
            File.WriteAllText(path, "ConfigurationVersion:1;HwVersion:2;Title:T;FmType:F;Spec:9;6:y;");

            var imported = Store.SemiColonSeparatedDeserialize(path);

            Assert.True(imported.IsSuccess);
            Assert.Equal(1, imported.Value.SpecId);
        }

        [Fact]
        public void SemiColonImport_FailsOnBadIdOrGzipWithoutFlag()
        {
            var path = PathOf("export.cfg");
            // "abc" is not an integer id, so the whole import fails.
            File.WriteAllText(path, "ConfigurationVersion:1;HwVersion:2;Title:T;FmType:F;SpecId:3;abc:x;");
            Assert.False(Store.SemiColonSeparatedDeserialize(path).IsSuccess);

            // This overwrites the file with gzip data; reading it without the flag must fail as
            // well.
            Store.SemiColonSeparated(Portation(), path, true);
            Assert.False(Store.SemiColonSeparatedDeserialize(path).IsSuccess);
        }
    }
}
