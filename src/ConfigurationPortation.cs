/*
 * Holds a configuration's header fields and its settings as an ordered list of id and value pairs.
 * The example and the tests fill it in, then write it out and read it back as XML, JSON and a
 * semicolon-separated export.
 */
using System.Collections.Generic;

namespace NORBETRA.Portation
{
    /// <summary>
    /// A configuration as exported and imported by FileStore.SemiColonSeparated.
    /// </summary>
    public class ConfigurationPortation
    {
        public string Version { get; set; }

        public string HwVersion { get; set; }

        public string Title { get; set; }

        public string FmType { get; set; }

        public int SpecId { get; set; }

        public List<ConfigurationPortationItem> ConfigurationPortationItems { get; set; } = new List<ConfigurationPortationItem>();
    }
}
