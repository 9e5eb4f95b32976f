namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile
{
    /// <summary>
    /// A file of the update package that is uploaded to the device.
    /// </summary>
    public class AssociatedFile
    {
        /// <summary>
        /// Gets the name of the file inside the update package.
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the absolute path on the device the file is uploaded to.
        /// </summary>
        public string TargetPath { get; internal set; }
    }
}
