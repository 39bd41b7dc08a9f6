/*
 * Reads and writes configuration data as XML, JSON, an HTML page with embedded JSON, or
 * semicolon-separated text, with optional gzip for the XML and text formats. It also zips whole
 * folders and saves raw bytes or text. Every public method except XmlDeserializeUnsafe catches its
 * own exceptions, logs them, and reports failure through a Result or a false return instead of
 * throwing. Gzip paths go through the private Compress and Decompress helpers, which hold the data
 * in memory streams. Instance hands out one lazily created object, though the class keeps no
 * per-instance state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Configurator.Shared.Functional;
using NORBETRA.Portation.Serialization;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using NLog;

namespace NORBETRA.Portation
{
    public class FileStore
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared instance, created on the first read of Instance under SyncObject.
        /// </summary>
        private static FileStore _instance;
        private static readonly object SyncObject = new object();
        private static readonly string StatusesHtmlResourceName = "NORBETRA.Configurator.Resources.StatusesHtml.html";

        /// <summary>
        /// Double-checked lock: the first null test skips locking once the instance exists, and the
        /// second test inside the lock stops two threads that both saw null from each creating an
        /// object.
        /// </summary>
        public static FileStore Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (SyncObject)
                {
                    if (_instance == null)
                    {
                        _instance = new FileStore();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Has no catch, so a malformed stream or a mismatched type throws to the caller, unlike
        /// the Result-returning overloads.
        /// </summary>
        public T XmlDeserializeUnsafe<T>(Stream stream)
        {
            var serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(stream);
        }

        /// <summary>
        /// Parses plain XML from the stream's current position; on failure it logs the message and
        /// inner exception and returns a failed Result with a fixed message.
        /// </summary>
        public Result<T> XmlDeserialize<T>(Stream stream)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                return Result.Ok((T)serializer.Deserialize(stream));
            }
            catch (Exception e)
            {
                Log.Error($"Failed deserialize {e.Message}");
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail<T>("Failed to deserialize");
            }
        }

        /// <summary>
        /// The bytes must be gzip-compressed XML: they are inflated in memory, then deserialized.
        /// Any failure, including data that is not gzip, gives false and default(T) with nothing
        /// logged.
        /// </summary>
        public bool XmlDeserialize<T>(byte[] data, out T result)
        {
            try
            {
                var bytes = Decompress(data);
                var serializer = new XmlSerializer(typeof(T));
                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    result = (T) serializer.Deserialize(ms);
                    return true;
                }
            }
            catch
            {
                result = default(T);
                return false;
            }
        }

        /// <summary>
        /// With gzip set, the whole file is inflated into memory before parsing; otherwise it is
        /// parsed straight from a reader over the file. A missing file or bad XML is logged with
        /// the path and returned as a failed Result.
        /// </summary>
        public Result<T> XmlDeserialize<T>(string settingsFilePath, bool gzip = false)
        {
            try
            {
                if (gzip)
                {
                    var data = Decompress(settingsFilePath);
                    var serializer = new XmlSerializer(typeof(T));
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        return Result.Ok((T)serializer.Deserialize(ms));
                    }
                }
                else
                {
                    var serializer = new XmlSerializer(typeof(T));
                    using (var reader = new StreamReader(settingsFilePath))
                    {
                        return Result.Ok((T)serializer.Deserialize(reader));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Deserialize {settingsFilePath} : {e.Message}");
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail<T>("Failed to deserialize");
            }
        }

        /// <summary>
        /// Writes the object as XML, replacing any existing file. With gzip set, the XML is built
        /// in memory before the old file is deleted, so a serialization failure leaves that file in
        /// place.
        /// </summary>
        public Result XmlSerialize<T>(T listOfItems, string settingsFilePath, bool gzip = false)
        {
            try
            {
                if (gzip)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        var serializer = new XmlSerializer(typeof(T));
                        serializer.Serialize(memoryStream, listOfItems);
                        if (File.Exists(settingsFilePath))
                        {
                            File.Delete(settingsFilePath);
                        }

                        Compress(memoryStream, settingsFilePath);
                    }
                }
                else
                {
                    using (var writer = new StreamWriter(settingsFilePath))
                    {
                        var serializer = new XmlSerializer(typeof(T));
                        serializer.Serialize(writer, listOfItems);
                        return Result.Ok();
                    }
                }

                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error($"Serialize {settingsFilePath} : {e.Message}");
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize");
            }
        }

        /// <summary>
        /// Fills the StatusesHtml template embedded as a resource with the object as indented JSON,
        /// where KeyValueStringPairConverter writes KeyValuePair&lt;string, object&gt; values as
        /// one-property objects and null properties are dropped.
        /// </summary>
        public Result HtmlSerialize<T>(T listOfItems, string settingsFilePath)
        {
            try
            {
                var serialized = JsonConvert.SerializeObject(listOfItems, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings
                {
                    Converters = new[]
                    {
                        new KeyValueStringPairConverter()
                    },
                    NullValueHandling = NullValueHandling.Ignore,
                });

                // GetCallingAssembly looks the resource up in the assembly of the code that called
                // HtmlSerialize, so the template must be embedded there under
                // StatusesHtmlResourceName; otherwise the stream is null and a failed Result is
                // returned.
                using (var stream = System.Reflection.Assembly.GetCallingAssembly().GetManifestResourceStream(StatusesHtmlResourceName))
                {
                    if (stream == null)
                    {
                        return Result.Fail("Failed to load status .html file");
                    }
                    using (var reader = new StreamReader(stream))
                    {
                        // The placeholder is replaced together with its quotes, so a template line
                        // x = "__#JsonReplacement"; becomes x = {...}; with bare JSON in place of
                        // the string literal.
                        string result = reader.ReadToEnd().Replace("\"__#JsonReplacement\"", serialized);
                        File.WriteAllText(settingsFilePath, result, Encoding.UTF8);
                        return Result.Ok();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Serialize {settingsFilePath} : {e.Message}");
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize json.");
            }
        }

        /// <summary>
        /// Uses no key-value converter, so KeyValuePair values keep Json.NET's default Key and
        /// Value properties; null properties are omitted and an existing file is overwritten.
        /// </summary>
        public Result JsonSerialize<T>(T listOfItems, string settingsFilePath)
        {
            try
            {
                var serialized = JsonConvert.SerializeObject(listOfItems, Newtonsoft.Json.Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                    });
                File.WriteAllText(settingsFilePath, serialized);
                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error($"Serialize {settingsFilePath} : {e.Message}");
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize json.");
            }
        }

        /// <summary>
        /// Gzips the whole memory stream into targetFile, creating or truncating it. It rewinds
        /// first because callers pass the stream positioned at the end of what they wrote.
        /// </summary>
        private static void Compress(MemoryStream memoryStream, string targetFile)
        {
            using (FileStream fileStreamOut = File.Create(targetFile))
            {
                // The GZipStream is disposed before the FileStream, so the gzip trailer reaches
                // the file before it closes.
                using (var compressionStream = new GZipStream(fileStreamOut, CompressionMode.Compress))
                {
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    memoryStream.CopyTo(compressionStream);
                }
            }
        }

        /// <summary>
        /// Inflates a gzip file fully into memory, then rewinds and copies the memory stream into
        /// an exactly sized array.
        /// </summary>
        private byte[] Decompress(string fileToDecompress)
        {
            using (FileStream originalFileStream = File.OpenRead(fileToDecompress))
            using (Stream ms = new MemoryStream())
            using (GZipStream decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
            {
                decompressionStream.CopyTo(ms);

                byte[] returnbuffer = new byte[ms.Length];
                ms.Seek(0, SeekOrigin.Begin);
                ms.Read(returnbuffer, 0, returnbuffer.Length);
                return returnbuffer;
            }
        }

        /// <summary>
        /// In-memory counterpart of the file overload; input that is not gzip makes CopyTo throw,
        /// and the caller catches that.
        /// </summary>
        private byte[] Decompress(byte[] data)
        {
            using (var memoryStream = new MemoryStream(data))
            using (var decompressor = new GZipStream(memoryStream, CompressionMode.Decompress))
            using (var resultStream = new MemoryStream())
            {
                decompressor.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }

        /// <summary>
        /// Writes the format that ConfigPortationDeserializer reads: five header fields in fixed
        /// order, then one Id:Value field per item, each ending in ';', e.g.
        /// ConfigurationVersion:1.0;HwVersion:2;Title:T;FmType:A;SpecId:3;10:on;11:5;
        /// </summary>
        public Result SemiColonSeparated(ConfigurationPortation portation, string fileName, bool gzip = false)
        {
            try
            {
                var sb = new StringBuilder();

                // In header values ':' and ';' become '_' so they cannot be taken for separators;
                // the reader turns '_' back into ':', so 1.0:b is written as 1.0_b and read back
                // as 1.0:b.
                sb.AppendFormat("ConfigurationVersion:{0};", portation.Version.Replace(":", "_").Replace(";", "_"));
                sb.AppendFormat("HwVersion:{0};", portation.HwVersion.Replace(":", "_").Replace(";", "_"));
                sb.AppendFormat("Title:{0};", portation.Title.Replace(":", "_").Replace(";", "_"));
                sb.AppendFormat("FmType:{0};", portation.FmType.Replace(":", "_").Replace(";", "_"));
                sb.AppendFormat("SpecId:{0};", portation.SpecId);

                foreach (var item in portation.ConfigurationPortationItems)
                {
                    // Item values are not escaped, so a value containing ';' will be split
                    // differently when read back.
                    sb.AppendFormat("{0}:{1};", item.Id, item.Value);
                }

                if (gzip)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // Compress runs inside the writer's using block because disposing the
                        // StreamWriter also closes the memory stream. Flush pushes the buffered
                        // text, led by the UTF-8 byte order mark this encoding emits, into the
                        // stream first.
                        using (var writer = new StreamWriter(memoryStream, Encoding.UTF8))
                        {
                            writer.Write(sb.ToString());
                            writer.Flush();
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            if (File.Exists(fileName))
                            {
                                File.Delete(fileName);
                            }

                            Compress(memoryStream, fileName);
                        }
                    }
                }
                else
                {
                    // File.CreateText writes UTF-8 without a byte order mark and overwrites an
                    // existing file.
                    using (StreamWriter file = File.CreateText(fileName))
                    {
                        file.Write(sb.ToString());
                    }
                }


                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail("Failed to serialize");
            }
        }

        /// <summary>
        /// Reads the semicolon format, inflating the file first when gzip is set. Parser
        /// exceptions, such as from a file with fewer than five header fields, are caught here and
        /// returned as a failed Result.
        /// </summary>
        public Result<ConfigurationPortation> SemiColonSeparatedDeserialize(string settingsFilePath, bool gzip = false)
        {
            try
            {
                var deserializer = new ConfigPortationDeserializer();
                if (gzip)
                {
                    var data = Decompress(settingsFilePath);
                    return deserializer.Deserialize(data);
                }
                else
                {
                    using (StreamReader reader = new StreamReader(settingsFilePath))
                    {
                        return deserializer.Deserialize(reader);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"Deserialize {settingsFilePath} : {e.Message}");
                Log.Error($"Inner : {e.InnerException}");
                return Result.Fail<ConfigurationPortation>("Failed to deserialize");
            }
        }

        /// <summary>
        /// Zips every file under folderName, recursively, into outPathname with the given password,
        /// keeping paths relative to folderName; logs and returns false on any error.
        /// </summary>
        public bool CompressFolder(string outPathname, string password, string folderName)
        {
            try
            {
                // SetLevel(3) picks a low compression level on the 0 to 9 scale, and setting
                // Password encrypts the entries.
                using var zipStream = new ZipOutputStream(File.Create(outPathname));
                zipStream.SetLevel(3);
                zipStream.Password = password;

                // Index just past the root folder and its separator: for C:\data (7 characters) it
                // is 8, so C:\data\sub\a.txt becomes sub\a.txt; a root already ending in a
                // backslash adds nothing.
                int folderOffset = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);

                CompressFolder(folderName, zipStream, folderOffset);

                // IsStreamOwner makes Close also close the FileStream from File.Create; Close
                // writes the zip's central directory.
                zipStream.IsStreamOwner = true;
                zipStream.Close();

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Failed to compress", e);
                return false;
            }
        }

        /// <summary>
        /// Adds one folder's files, then recurses into each subfolder with the same offset, so
        /// nested entries keep their subfolder path.
        /// </summary>
        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset)
        {
            var files = Directory.GetFiles(path);
            foreach (var filename in files)
            {
                var fi = new FileInfo(filename);
                string entryName = filename.Substring(folderOffset);
                // CleanName turns the relative path into a zip entry name, e.g. backslashes into
                // forward slashes.
                entryName = ZipEntry.CleanName(entryName);
                var newEntry = new ZipEntry(entryName);

                newEntry.DateTime = fi.LastWriteTime;

                // Time and size are set before PutNextEntry, which writes the entry header.
                newEntry.Size = fi.Length;
                zipStream.PutNextEntry(newEntry);
                var buffer = new byte[4096];

                using (FileStream fileStream = File.OpenRead(filename))
                {
                    StreamUtils.Copy(fileStream, zipStream, buffer);
                }

                zipStream.CloseEntry();
            }
            string[] folders = Directory.GetDirectories(path);
            foreach (var folder in folders)
            {
                CompressFolder(folder, zipStream, folderOffset);
            }
        }

        /// <summary>
        /// Writes the bytes to filePath, creating missing parent folders and overwriting an
        /// existing file; errors are logged and give false.
        /// </summary>
        public bool Save(string filePath, byte[] fileBytes)
        {
            try
            {
                string directoryName = Path.GetDirectoryName(filePath);
                // A bare file name gives an empty directory name, which is the current folder.
                if (directoryName != "" && !Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                using (var writer = File.Create(filePath))
                {
                    writer.Write(fileBytes, 0, fileBytes.Length);
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Failed to save bytes", e);
                return false;
            }
        }

        /// <summary>
        /// Text counterpart of the byte overload; File.WriteAllText writes UTF-8 without a byte
        /// order mark.
        /// </summary>
        public bool Save(string filePath, StringBuilder stringBuilder)
        {
            try
            {
                string directoryName = Path.GetDirectoryName(filePath);
                if (directoryName != "" && !Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                File.WriteAllText(filePath, stringBuilder.ToString());
                return true;
            }
            catch (Exception e)
            {
                Log.Error("Failed to save text", e);
                return false;
            }
        }
    }
}
