namespace Lorvitor.Datastore.Interface {
    /// <summary>
    /// Data transfer object used for data to/from the DDX preset file
    /// </summary>
    internal interface IPresetExport {
        /// <summary>
        /// Name and Data are carried as strings.
        /// </summary>
        string Name { get; set; }
        string Data { get; set; }
    }
}
