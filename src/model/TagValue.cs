namespace SyncDB.model
{
    /// <summary>
    /// A single tag and value pair, with notes, attached to an Element.
    /// </summary>
    public class TagValue
    {
        /// <summary>
        /// Gets or sets the Tag value tag.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets the Tag value value.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the Tag value notes.
        /// </summary>
        public string Notes { get; set; }
    }
}
