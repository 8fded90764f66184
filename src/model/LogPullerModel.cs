namespace SyncDB.model
{
    /// <summary>
    /// One log entry that is forwarded by the log puller.
    /// </summary>
    public class LogPullerModel
    {
        // Attributes
        /// <summary>
        /// Id of element object
        /// </summary>
        public int ElementObjID { get; set; }
        /// <summary>
        /// Name of the module
        /// </summary>
        public string ModuleName { get; set; }
        /// <summary>
        /// Text of the bin
        /// </summary>
        public string BinContent { get; set; }
    }
}
