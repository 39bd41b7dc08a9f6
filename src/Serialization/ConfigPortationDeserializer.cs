/*
 * Parses the text written by FileStore.SemiColonSeparated back into a ConfigurationPortation: four
 * header fields by position, a SpecId field, then Id:Value items.
 */
using System;
using System.IO;
using Configurator.Shared.Functional;

namespace NORBETRA.Portation.Serialization
{
    public class ConfigPortationDeserializer
    {
        private const char Separator = ':';

        public Result<ConfigurationPortation> Deserialize(byte[] bytes)
        {
            using (var memoryStream = new MemoryStream(bytes))
            {
                using (var streamReader = new StreamReader(memoryStream))
                {
                    return Deserialize(streamReader);
                }
            }
        }

        /// <summary>
        /// Header values are the text after the first ':', with '_' turned back into ':'. Too few
        /// fields, or a header field without ':', throws instead of returning a failure.
        /// </summary>
        public Result<ConfigurationPortation> Deserialize(StreamReader reader)
        {
            var elements = reader.ReadToEnd().Split(';');
            var portation = new ConfigurationPortation
            {
                Version = elements[0].Split(Separator)[1].Replace("_", ":"),
                HwVersion = elements[1].Split(Separator)[1].Replace("_", ":"),
                Title = elements[2].Split(Separator)[1].Replace("_", ":"),
                FmType = elements[3].Split(Separator)[1].Replace("_", ":"),
            };

            portation.SpecId = 1;
            // SpecId stays 1 when the fifth field is not named SpecId (any case) or its value is
            // not an integer.
            if (elements[4].StartsWith("specid", StringComparison.OrdinalIgnoreCase) && int.TryParse(elements[4].Split(Separator)[1].Replace("_", ":"), out int specid))
            {
                portation.SpecId = specid;
            }

            // The last element is skipped because the trailing ';' leaves an empty string after
            // Split. Items split on the first ':' only, so 7:a:b gives Id 7 and value a:b; 7 alone
            // gives a null value, and a non-integer Id fails the whole result.
            for (var i = 5; i < elements.Length - 1; i++)
            {
                var pair = elements[i].Split(Separator, 2);
                string valueText = null;
                if (int.TryParse(pair[0], out int id))
                {
                    if (pair.Length > 1)
                    {
                        valueText = pair[1];
                    }
                }
                else
                {
                    return Result.Fail<ConfigurationPortation>("Failed to deserialize");
                }

                var item = new ConfigurationPortationItem
                {
                    Id = id,
                    Value = valueText
                };
                portation.ConfigurationPortationItems.Add(item);
            }

            return Result.Ok(portation);
        }
    }
}
