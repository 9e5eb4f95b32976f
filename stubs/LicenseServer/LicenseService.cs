// Stands in for the online DRM licence service: the ILicenseService contract of DaltaRen.Shared, answered from
// plain text files in a state folder. It always refuses licence checks: CheckAnonymousLicense2 never answers 0,
// and no answer reports a licence Valid or activated. Every answer is computed from the files and the request.
//
// Files in the state folder (UTF-8 text; blank lines and lines starting with '#' are ignored):
//   articles.txt  the article catalogue, one article per line: the 19-digit article number, a tab, an English
//                 description. The catalogue's update time is the file's last write time (UTC).
//   blocked.txt   the blocked licences, one licence key per line (formatted or raw). They are blocked since the
//                 file's last write time (UTC).
//   tracks.txt    written by the service: each status transition it accepted, one per line, tab-separated:
//                 raw licence key, customer name, hardware id, previous status, new status, change date (ISO 8601),
//                 version, expiration date (ISO 8601). Statuses are names of DaltaRen.Shared's LicenseStatus.
//                 A hand-written line needs the first five columns.
// The files are read on every request, so they may be changed while the service runs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text.RegularExpressions;
using DaltaRen.Shared.Infrastructure.License;
using DaltaRen.Shared.Infrastructure.LicenseCrypto;
using DaltaRen.Shared.Infrastructure.ServiceContract;

namespace Stubs.LicenseServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true)]
    public class LicenseService : ILicenseService
    {
        public const string ArticlesFileName = "articles.txt";
        public const string BlockedFileName = "blocked.txt";
        public const string TracksFileName = "tracks.txt";

        // Result codes as the client reads them.
        public const int TransitionRefused = 1;
        public const int LicenseNotOnService = 3;
        public const int LicenseRefused = 10001;
        public const int LicenseUsedByAnotherCustomer = 10004;
        public const int LicenseUnknown = 30001;
        public const int LicenseBlocked = 30004;

        // Statuses a status query never reports: it reports them as Invalid.
        private static readonly LicenseStatus[] ValidOrActivated =
        {
            LicenseStatus.Valid, LicenseStatus.Valid_Expired, LicenseStatus.Valid_TimespanCountdownStarted, LicenseStatus.UnbindableValid,
            LicenseStatus.Activated, LicenseStatus.ActivatedOnline, LicenseStatus.ActivatedOnlineForBoard, LicenseStatus.Reactivated
        };

        // Statuses after which another customer may claim the licence.
        private static readonly LicenseStatus[] Released =
        {
            LicenseStatus.Uninstalled, LicenseStatus.Transferred, LicenseStatus.Unbound, LicenseStatus.Deletion_Pending
        };

        private readonly object _lock = new object();
        private readonly LicenseCryptoHelper _cryptoHelper = new LicenseCryptoHelper();
        private readonly TextWriter _log;

        public LicenseService(string folder, TextWriter log = null)
        {
            Folder = folder;
            _log = log == null ? null : TextWriter.Synchronized(log);
        }

        public string Folder { get; }

        public OperationResult CheckAnonymousLicense2(ClientLicenseInfo clientLicenseInfo)
        {
            lock (_lock)
            {
                var key = clientLicenseInfo?.LicenseKey;
                var result = new OperationResult { ResultCode = LicenseRefused, ResultMessage = "The licence is refused." };
                if (IsBlocked(ReadBlockedHashes(), key))
                {
                    result = new OperationResult { ResultCode = LicenseBlocked, ResultMessage = "The licence is blocked." };
                }
                else if (TracksOf(ReadTracks(), key).Any(track => !IsSameCustomer(track.CustomerName, clientLicenseInfo.CustomerName)))
                {
                    result = new OperationResult { ResultCode = LicenseUsedByAnotherCustomer, ResultMessage = "The licence is used by another customer." };
                }

                Log("CheckAnonymousLicense2 {0}: {1}", LicenseFormatter.GetMaskedLicenseKey(key), result.ResultCode);
                return result;
            }
        }

        public GetLicenseArticleCatalogueResponse GetLicenseArticleCatalogue2(GetLicenseArticleCatalogueRequest request)
        {
            lock (_lock)
            {
                var path = PathOf(ArticlesFileName);
                var updateTime = LastWriteTime(path);
                var response = new GetLicenseArticleCatalogueResponse { Data = new List<LicenseArticleEntry>(), LastUpdateTime = updateTime };
                if (ToUtc(request?.LastUpdateDateTime ?? DateTime.MinValue) >= updateTime)
                {
                    response.ResultCode = OperationResultCode.NoChanges;
                    response.ResultMessage = "The catalogue has not changed.";
                }
                else
                {
                    response.ResultCode = OperationResultCode.Ok;
                    response.Data = ReadLines(path).Select(CreateArticleEntry).Where(entry => entry != null).ToList();
                    response.ResultMessage = response.Data.Count + " article(s).";
                }

                Log("GetLicenseArticleCatalogue2: {0}", response.ResultMessage);
                return response;
            }
        }

        public GetBlockedLicensesResponse GetBlockedLicenses(GetBlockedLicensesRequest request)
        {
            lock (_lock)
            {
                var path = PathOf(BlockedFileName);
                var blockedTime = LastWriteTime(path);
                var since = ToUtc(request?.LastUpdateDateTime ?? DateTime.MinValue);
                var data = blockedTime > since
                    ? ReadLines(path).Select(key => new BlockedLicenseInfo { LicenseHash = _cryptoHelper.GetLicenseKeyHash(key), SerialNumber = string.Empty, BlockedDateTime = blockedTime }).ToList()
                    : new List<BlockedLicenseInfo>();

                Log("GetBlockedLicenses: {0} blocked licence(s)", data.Count);
                return new GetBlockedLicensesResponse
                {
                    ResultCode = 0,
                    ResultMessage = data.Count + " blocked licence(s).",
                    Data = data,
                    LastUpdateTime = data.Count > 0 ? blockedTime : since
                };
            }
        }

        public GetLicenseStatusDescriptionResponse GetLicenseStatusDescription()
        {
            var data = Enum.GetValues(typeof(LicenseStatus)).Cast<LicenseStatus>().Distinct()
                .Select(status => new LicenseStatusEntry
                {
                    Code = (byte)status,
                    Descriptions = English("The licence is in the status \"" + StatusText(status) + "\"."),
                    Values = English(StatusText(status))
                })
                .ToList();

            Log("GetLicenseStatusDescription: {0} status(es)", data.Count);
            return new GetLicenseStatusDescriptionResponse { ResultCode = 0, ResultMessage = data.Count + " status(es).", Data = data };
        }

        public GetLicenseStatusResponse GetLicenseStatus(GetLicenseStatusRequest request)
        {
            lock (_lock)
            {
                var blockedHashes = ReadBlockedHashes();
                var tracks = ReadTracks();
                var results = (request?.ClientLicenses ?? new ClientLicenseInfo[0])
                    .Select(license => GetLicenseStatus(license?.LicenseKey, blockedHashes, tracks))
                    .ToArray();

                Log("GetLicenseStatus: {0}", string.Join(", ", results.Select(result => LicenseFormatter.GetMaskedLicenseKey(result.LicenseKey) + " " + (result.ResultCode == 0 ? result.LicenseStatus.ToString() : result.ResultCode.ToString(CultureInfo.InvariantCulture)))));
                return new GetLicenseStatusResponse { ResultCode = 0, ResultMessage = results.Length + " licence(s).", Results = results };
            }
        }

        public SynchronizeLicenseStatusResponse SynchronizeLicenseStatus(SynchronizeLicenseStatusRequest request)
        {
            lock (_lock)
            {
                var tracks = ReadTracks();
                var results = (request?.LicenseStatusTransitions ?? Enumerable.Empty<LicenseStatusTransition>())
                    .Select(transition => new SynchronizeLicenseStatusResult { StatusTransition = transition, ResultCode = Record(transition, tracks) })
                    .ToList();

                Log("SynchronizeLicenseStatus: {0}", string.Join(", ", results.Select(result => LicenseFormatter.GetMaskedLicenseKey(result.StatusTransition?.LicenseKey) + " " + result.StatusTransition?.PreviousStatus + "->" + result.StatusTransition?.NewStatus + " " + result.ResultCode)));
                return new SynchronizeLicenseStatusResponse
                {
                    // a refused transition makes the whole answer report its code, so the client keeps the refused tracks
                    ResultCode = results.Select(result => result.ResultCode).FirstOrDefault(code => code != 0),
                    ResultMessage = results.Count(result => result.ResultCode == 0) + " of " + results.Count + " transition(s) accepted.",
                    Results = results
                };
            }
        }

        private GetLicenseStatusResult GetLicenseStatus(string licenseKey, ICollection<string> blockedHashes, List<Track> tracks)
        {
            var ownTracks = TracksOf(tracks, licenseKey).ToList();
            var lastTrack = ownTracks.LastOrDefault();
            var result = new GetLicenseStatusResult
            {
                LicenseKey = licenseKey,
                HardwareId = lastTrack?.HardwareId,
                ExpirationDate = ownTracks.Select(track => track.ExpirationDate).LastOrDefault(date => date != DateTime.MinValue),
                LicenseMisuses = new LicenseMisuse[0]
            };

            if (IsBlocked(blockedHashes, licenseKey))
            {
                result.LicenseStatus = LicenseStatus.Blocked;
            }
            else if (lastTrack == null)
            {
                result.ResultCode = LicenseUnknown;
                result.LicenseStatus = LicenseStatus.NotFound;
            }
            else if (lastTrack.NewStatus == LicenseStatus.Uninstalled)
            {
                result.LicenseStatus = LicenseStatus.Transferred;
            }
            else if (lastTrack.NewStatus == LicenseStatus.Deletion_Pending)
            {
                result.LicenseStatus = LicenseStatus.Unbound;
            }
            else
            {
                result.LicenseStatus = ValidOrActivated.Contains(lastTrack.NewStatus) ? LicenseStatus.Invalid : lastTrack.NewStatus;
            }

            return result;
        }

        // Decides on one transition; an accepted one is appended to the tracks and to tracks.txt.
        private int Record(LicenseStatusTransition transition, List<Track> tracks)
        {
            if (transition == null || NormalizeKey(transition.LicenseKey).Length == 0)
            {
                return LicenseNotOnService;
            }

            if (transition.NewStatus == LicenseStatus.ActivatedOnline || transition.NewStatus == LicenseStatus.ActivatedOnlineForBoard)
            {
                return TransitionRefused;
            }

            var track = Track.FromTransition(transition);
            var ownTracks = TracksOf(tracks, transition.LicenseKey).ToList();
            if (ownTracks.Any(track.IsRetryOf))
            {
                return 0;
            }

            var owner = ownTracks.LastOrDefault(own => own.NewStatus == LicenseStatus.Claimed) ?? ownTracks.FirstOrDefault();
            int resultCode;
            if (transition.NewStatus == LicenseStatus.Claimed)
            {
                var claimable = owner == null || Released.Contains(ownTracks.Last().NewStatus) || IsSameCustomer(owner.CustomerName, track.CustomerName);
                resultCode = claimable ? 0 : TransitionRefused;
            }
            else if (owner == null)
            {
                resultCode = LicenseNotOnService;
            }
            else if ((transition.NewStatus == LicenseStatus.Uninstalled || transition.NewStatus == LicenseStatus.Deletion_Pending) && !IsSameCustomer(owner.CustomerName, track.CustomerName))
            {
                resultCode = DrmServiceErrorCode.ClientTrackAccessDenied;
            }
            else
            {
                resultCode = 0;
            }

            if (resultCode == 0)
            {
                tracks.Add(track);
                File.AppendAllText(PathOf(TracksFileName), track.ToLine() + Environment.NewLine);
            }

            return resultCode;
        }

        private static LicenseArticleEntry CreateArticleEntry(string line)
        {
            var parts = line.Split(new[] { '\t', ' ' }, 2);
            if (!LicenseArticleHelper.IsLegalArticleFormat(parts[0]))
            {
                return null;
            }

            var article = LicenseArticleMetaData.Parse(parts[0]);
            var description = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            return new LicenseArticleEntry
            {
                ArticleNumber = article.ArticleNumber,
                IsFlexible = article.IsFlexible,
                TypeCode = article.TypeCode,
                IsAnonymous = article.IsAnonymous,
                ValueCode = article.ValueCode,
                Display = article.Display,
                IsTimeLimited = article.IsTimeLimited,
                ValidTime = article.ValidTime,
                Transferable = article.Transferable,
                AmountOfLicenseKeys = article.AmountOfLicenseKeys,
                MultiplicityCode = article.MultiplicityCode,
                Points = article.Points,
                LicenseTypeId = article.TypeCode,
                ProductCode = article.ProductCode,
                ProductMultiLanguages = description.Length > 0 ? English(description) : new CultureSpecificString[0],
                LicenseTypeDescriptionMultiLanguages = new CultureSpecificString[0],
                MultiplicityMultiLanguages = new CultureSpecificString[0],
                ManufacturerMultiLanguages = new CultureSpecificString[0]
            };
        }

        // "ActivatedOnlineForBoard" -> "Activated online for board", "NON_TRANSFERABLE_ASSIGNED" -> "Non transferable assigned".
        private static string StatusText(LicenseStatus status)
        {
            var words = Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ").Replace('_', ' ').ToLowerInvariant();
            return char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        private static CultureSpecificString[] English(string text)
        {
            return new[] { new CultureSpecificString { CultureCode = "en", CultureName = "English", Value = text } };
        }

        private static string NormalizeKey(string licenseKey)
        {
            return LicenseFormatter.ReplaceAndDeleteSpecialCharacters(licenseKey) ?? string.Empty;
        }

        private static bool IsSameCustomer(string customerName1, string customerName2)
        {
            return string.Equals(LicenseFormatter.StandardizeCustomerName(customerName1) ?? string.Empty, LicenseFormatter.StandardizeCustomerName(customerName2) ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<Track> TracksOf(IEnumerable<Track> tracks, string licenseKey)
        {
            var key = NormalizeKey(licenseKey);
            return tracks.Where(track => key.Length > 0 && track.LicenseKey == key);
        }

        private static DateTime ToUtc(DateTime dateTime)
        {
            return dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
        }

        private static DateTime LastWriteTime(string path)
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
        }

        private static IEnumerable<string> ReadLines(string path)
        {
            return (File.Exists(path) ? File.ReadAllLines(path) : new string[0])
                .Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal));
        }

        private HashSet<string> ReadBlockedHashes()
        {
            return new HashSet<string>(ReadLines(PathOf(BlockedFileName)).Select(_cryptoHelper.GetLicenseKeyHash));
        }

        private bool IsBlocked(ICollection<string> blockedHashes, string licenseKey)
        {
            return NormalizeKey(licenseKey).Length > 0 && blockedHashes.Contains(_cryptoHelper.GetLicenseKeyHash(licenseKey));
        }

        private List<Track> ReadTracks()
        {
            return ReadLines(PathOf(TracksFileName)).Select(Track.Parse).Where(track => track != null).ToList();
        }

        private string PathOf(string fileName)
        {
            return Path.Combine(Folder, fileName);
        }

        private void Log(string format, params object[] args)
        {
            _log?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + string.Format(CultureInfo.InvariantCulture, format, args));
        }

        // One line of tracks.txt.
        private sealed class Track
        {
            public string LicenseKey { get; private set; }

            public string CustomerName { get; private set; }

            public string HardwareId { get; private set; }

            public LicenseStatus? PreviousStatus { get; private set; }

            public LicenseStatus NewStatus { get; private set; }

            public DateTime ChangeDate { get; private set; }

            public uint Version { get; private set; }

            public DateTime ExpirationDate { get; private set; }

            public static Track FromTransition(LicenseStatusTransition transition)
            {
                return new Track
                {
                    LicenseKey = NormalizeKey(transition.LicenseKey),
                    CustomerName = transition.CustomerName,
                    HardwareId = transition.HardwareId,
                    PreviousStatus = transition.PreviousStatus,
                    NewStatus = transition.NewStatus,
                    ChangeDate = ToUtc(transition.ChangeDate),
                    Version = transition.Version,
                    ExpirationDate = transition.ExpirationDate == DateTime.MinValue ? DateTime.MinValue : ToUtc(transition.ExpirationDate)
                };
            }

            // Null for a line that is not a track.
            public static Track Parse(string line)
            {
                var columns = line.Split('\t').Select(column => column.Trim()).ToArray();
                LicenseStatus newStatus;
                if (columns.Length < 5 || !Enum.TryParse(columns[4], out newStatus))
                {
                    return null;
                }

                LicenseStatus previousStatus;
                DateTime changeDate;
                DateTime expirationDate;
                uint version;
                return new Track
                {
                    LicenseKey = NormalizeKey(columns[0]),
                    CustomerName = columns[1],
                    HardwareId = columns[2],
                    PreviousStatus = Enum.TryParse(columns[3], out previousStatus) ? previousStatus : (LicenseStatus?)null,
                    NewStatus = newStatus,
                    ChangeDate = columns.Length > 5 && DateTime.TryParse(columns[5], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out changeDate) ? ToUtc(changeDate) : DateTime.MinValue,
                    Version = columns.Length > 6 && uint.TryParse(columns[6], NumberStyles.None, CultureInfo.InvariantCulture, out version) ? version : 0,
                    ExpirationDate = columns.Length > 7 && DateTime.TryParse(columns[7], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expirationDate) && expirationDate != DateTime.MinValue ? ToUtc(expirationDate) : DateTime.MinValue
                };
            }

            public bool IsRetryOf(Track other)
            {
                return other.LicenseKey == LicenseKey && other.NewStatus == NewStatus && other.ChangeDate == ChangeDate && other.Version == Version;
            }

            public string ToLine()
            {
                return string.Join("\t", LicenseKey, Clean(CustomerName), Clean(HardwareId), PreviousStatus?.ToString() ?? string.Empty, NewStatus,
                    ChangeDate.ToString("o", CultureInfo.InvariantCulture), Version.ToString(CultureInfo.InvariantCulture), ExpirationDate.ToString("o", CultureInfo.InvariantCulture));
            }

            private static string Clean(string text)
            {
                return Regex.Replace(text ?? string.Empty, "[\t\r\n]", " ").Trim();
            }
        }
    }
}
