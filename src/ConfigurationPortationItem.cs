namespace NORBETRA.Portation
{
    /// <summary>
    /// One exported setting: its id and its value as text.
    /// </summary>
    public class ConfigurationPortationItem
    {
        public int Id { get; set; }

        public string Value { get; set; }
    }
}
