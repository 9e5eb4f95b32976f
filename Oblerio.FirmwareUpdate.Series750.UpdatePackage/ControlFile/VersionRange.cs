using System.IO;

namespace Oblerio.FirmwareUpdate.Series750.UpdatePackage.ControlFile
{
    /// <summary>
    /// An inclusive range of release indexes, written "from-to"; an open end stands for the smallest or largest index,
    /// a single number for itself.
    /// </summary>
    public class VersionRange
    {
        public uint From { get; private set; }

        public uint To { get; private set; }

        public bool Contains(uint releaseIndex)
        {
            return releaseIndex >= From && releaseIndex <= To;
        }

        internal static VersionRange Parse(string text)
        {
            var parts = text.Trim().Split(Constants.VERSION_RANGE_SEPARATOR);
            var range = new VersionRange
            {
                From = parts[0].Trim().Length == 0 ? Constants.MIN_RELEASE_INDEX : uint.Parse(parts[0]),
                To = parts.Length == 1 ? uint.Parse(parts[0]) : parts[1].Trim().Length == 0 ? Constants.MAX_RELEASE_INDEX : uint.Parse(parts[1])
            };
            if (parts.Length > 2 || range.To > Constants.MAX_RELEASE_INDEX || range.From > range.To)
            {
                throw new InvalidDataException(string.Format("Invalid version range '{0}'.", text));
            }
            return range;
        }
    }
}
