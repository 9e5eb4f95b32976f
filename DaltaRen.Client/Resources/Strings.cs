namespace DaltaRen.Client.Contract.Resources
{
    internal static class Strings
    {
        public const string CultureNotFound = "The culture of a licence article description was not found.";
        public const string InternalError_HardwareId_Not_Known = "The hardware id of the licence storage {0} is not known.";
        public const string InternalError_Reading_Device_License_Info = "The licence information of the device could not be read.";
        public const string InternalError_Reading_Device_License_Info_Corrupt_Data = "The licence information of the device is corrupt.";
    }
}
